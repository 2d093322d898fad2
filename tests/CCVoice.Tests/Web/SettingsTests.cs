/*
 * Renders the password dialog and the settings page in a bUnit context and checks the files they
 * write. The constructor sets Global.IsAuthed and Dispose clears it, since the static flag
 * outlives each test. The config test saves the config file and the globals it overwrites, and
 * puts them back in finally.
 */
using Bunit;
using CCVoice.Server.Components.Childs;
using CCVoice.Server.Components.Pages;
using CCVoice.Server.Tools;
using Microsoft.AspNetCore.Components;
using Newtonsoft.Json.Linq;

namespace CCVoice.Tests.Web;

/// <summary>
/// The password dialog and the settings page write their files under /etc/ccvoice.
/// </summary>
public class SettingsTests : IDisposable
{
    readonly BunitContext ctx = Bb.NewContext();

    public SettingsTests()
    {
        Global.IsAuthed = true;
    }

    public void Dispose()
    {
        ctx.Dispose();
        Global.IsAuthed = false;
    }

    [Fact]
    public void ChangePassword_WritesTheNewPasswordToTheAccountFile()
    {
        using var Account = new AccountFile("old-pass");
        bool Closed = false;
        Func<Task> Close = () => { Closed = true; return Task.CompletedTask; };
        // The dialog gets its close callback as a cascading Func<Task>, and the wrapper supplies
        // one that only records the call.
        var Dialog = ctx.RenderInRoot<ChangePassword>(page => b =>
        {
            b.OpenComponent<CascadingValue<Func<Task>>>(0);
            b.AddAttribute(1, "Value", Close);
            b.AddAttribute(2, "ChildContent", page);
            b.CloseComponent();
        });

        Dialog.FindAll("input[type=password]")[0].Change("old-pass");
        Dialog.FindAll("input[type=password]")[1].Change("new-pass");
        Dialog.FindAll("input[type=password]")[2].Change("new-pass");
        Dialog.Find("form").Submit();

        // Submit is handled asynchronously, so the assertion is retried until the dialog has
        // called its close callback.
        Dialog.WaitForAssertion(() => Assert.True(Closed));
        // The account file holds the MD5 code of the new password computed with
        // Global.PasswordPrefix, not the plain text.
        Assert.Equal(CommTools.EncryptTools.GetMD5Code("new-pass", Global.PasswordPrefix), File.ReadAllText(AccountFile.Path));
    }

    [Fact]
    public void SettingsPage_SavesConfigJson()
    {
        var Old = File.Exists(Global.ConfigPath) ? File.ReadAllText(Global.ConfigPath) : null;
        var OldSC = Global.UIM.SC;
        var OldRange = Global.MainCore.RtpPortRange;
        try
        {
            Directory.CreateDirectory(Global.LoadConfPath);
            // Removing the file first means that its existence afterwards proves the page wrote
            // it.
            File.Delete(Global.ConfigPath);
            // No cron entry: saving starts no reboot timer in the test process.
            Global.UIM.SC = new() { RinningType = 2, AutoRebootCron1 = null };
            // The RTP range Engine.Init gives the SIP core.
            Global.MainCore.RtpPortRange = new(Global.UIM.SC.RtpStartPort, Global.UIM.SC.RtpEndPort);
            var Page = ctx.RenderInRoot<SystemOption>();

            Page.FindAll("button").First(B => B.TextContent.Contains("保存")).Click();

            Page.WaitForAssertion(() => Assert.True(File.Exists(Global.ConfigPath)));
            // The value 2 set on the in-memory settings above must reach the saved JSON.
            Assert.Equal(2, (int)JObject.Parse(File.ReadAllText(Global.ConfigPath))["RinningType"]);
        }
        finally
        {
            Global.UIM.SC = OldSC;
            Global.MainCore.RtpPortRange = OldRange;
            if (Old == null) File.Delete(Global.ConfigPath); else File.WriteAllText(Global.ConfigPath, Old);
        }
    }
}
