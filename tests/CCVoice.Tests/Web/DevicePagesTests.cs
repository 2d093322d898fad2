/*
 * Renders the Home and InBox pages with bUnit over static engine state. Devices go into
 * Engine.CallDeviceDIC, messages into Engine.SL, and the database points at a temporary file per
 * test instance. The tests check three things: Home lists a device added after it opened; a sheet
 * Home exports can be imported back to restore SIP settings, store them and flag the account for
 * update; and InBox shows received messages only. Dispose clears the shared collections and
 * restores the licence flag and connection string, so no test leaves state for the next.
 */
using BootstrapBlazor.Components;
using Bunit;
using CCVoice.Server.Components.Pages;
using CCVoice.Server.Engines;
using CCVoice.Server.Entitys;
using CCVoice.Server.Enums;
using CCVoice.Server.Tools;
using LiteDB;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MiniExcelLibs;

namespace CCVoice.Tests.Web;

// CCVoice.Tests.Engine (the engine tests) would otherwise take the name.
using Engine = CCVoice.Server.Engines.Engine;

/// <summary>
/// The device list and the inbox behind the licence check.
/// </summary>
public class DevicePagesTests : IDisposable
{
    readonly BunitContext ctx = Bb.NewContext();
    /// <summary>
    /// Each test instance gets its own database file, and Dispose deletes it.
    /// </summary>
    readonly string DbFile = Path.Combine(Path.GetTempPath(), $"ccvoice-web-{Guid.NewGuid():N}.db");
    readonly string OldDb = DbHelper.AppDBConnectString;

    public DevicePagesTests()
    {
        // The pages sit behind the licence check, so the flag is set here and cleared in Dispose.
        Global.IsAuthed = true;
        DbHelper.AppDBConnectString = DbFile;
    }

    public void Dispose()
    {
        ctx.Dispose();
        // These collections are static and shared by every test, so they are emptied after each
        // one.
        Engine.CallDeviceDIC.Clear();
        Engine.SL.Clear();
        Global.IsAuthed = false;
        DbHelper.AppDBConnectString = OldDb;
        File.Delete(DbFile);
    }

    static CallDevice AddDevice(string IMEI)
    {
        var CD = new CallDevice() { Device = new CCVoiceDevice() { IMEI = IMEI, Status = "Idle" } };
        Engine.CallDeviceDIC[IMEI] = CD;
        return CD;
    }

    [Fact]
    public void DeviceList_ShowsTheDevices_AndPicksUpNewOnesWhileOpen()
    {
        AddDevice("860000000000001");
        var Page = ctx.RenderInRoot<Home>();
        Page.WaitForAssertion(() => Assert.Contains("860000000000001", Page.Markup));

        AddDevice("860000000000002");
        // The longer wait gives the open page time to show a device added after it rendered.
        Page.WaitForAssertion(() => Assert.Contains("860000000000002", Page.Markup), TimeSpan.FromSeconds(8));
    }

    [Fact]
    public void ExportedSheet_ImportedBack_RestoresTheSipSettings_SavesThem_AndAsksForANewAccount()
    {
        var CD = AddDevice("860000000000003");
        CD.Device.ServerHost = "127.0.0.1";
        CD.Device.SipAccount = "1003";
        CD.Device.SipPass = "pw1003";
        CD.Device.RegInterval = 300;
        var Page = ctx.RenderInRoot<Home>();

        Page.FindAll("button").First(B => B.TextContent.Contains("导出")).Click();
        // Loose JS interop records the download call; its second argument wraps a MemoryStream
        // holding the exported sheet's bytes.
        var Sent = ctx.JSInterop.Invocations.Single(I => I.Identifier == "downloadFileFromStream");
        var Sheet = ((MemoryStream)((DotNetStreamReference)Sent.Arguments[1]).Stream).ToArray();

        // These lines clear the settings the import must restore and the flag it must set, so each
        // assertion below proves the import did it.
        CD.Device.SipAccount = null;
        CD.Device.SipPass = null;
        CD.Device.RegInterval = 120;
        CD.NeedUpdateAccount = false;
        Page.FindComponent<Microsoft.AspNetCore.Components.Forms.InputFile>().UploadFiles(InputFileContent.CreateFromBinary(Sheet, "devices.xlsx"));

        Page.WaitForAssertion(() => Assert.True(CD.NeedUpdateAccount));
        Assert.Equal(("1003", "pw1003", 300), (CD.Device.SipAccount, CD.Device.SipPass, CD.Device.RegInterval));
        // The stored row is checked too, so the import must have saved to the database and not
        // just changed the device in memory.
        Assert.True(DbHelper.IsExistData(BsonExpression.Create("_id=@0", "860000000000003"), out CCVoiceDevice Stored));
        Assert.Equal(("127.0.0.1", "1003"), (Stored.ServerHost, Stored.SipAccount));
    }

    [Fact]
    public void InBox_ShowsTheReceivedMessages_NotTheSentOnes()
    {
        Engine.SL.Insert(0, new SMS() { Id = ObjectId.NewObjectId(), SmsType = SmsCmd.接收, Phone = "10086", Msg = "hello from the network", IMEI = "860000000000001", Time = DateTimeOffset.Now });
        // Both messages share an IMEI and a time, so only their type separates what InBox shows.
        Engine.SL.Insert(0, new SMS() { Id = ObjectId.NewObjectId(), SmsType = SmsCmd.发送, Phone = "10010", Msg = "a sent one", IMEI = "860000000000001", Time = DateTimeOffset.Now });

        var Page = ctx.RenderInRoot<InBox>();

        Page.WaitForAssertion(() => Assert.Contains("hello from the network", Page.Markup));
        // The sent message must not appear, even though it sits first in the list.
        Assert.DoesNotContain("a sent one", Page.Markup);
    }
}
