using BootstrapBlazor.Components;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace CCVoice.Tests.Web;

/// <summary>
/// bUnit with BootstrapBlazor's services; JS calls all answer (loose mode).
/// </summary>
static class Bb
{
    public static BunitContext NewContext()
    {
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddBootstrapBlazor();
        ctx.Services.AddHttpContextAccessor();
        return ctx;
    }

    /// <summary>
    /// Renders the page under BootstrapBlazorRoot, which the message and download services need.
    /// </summary>
    public static IRenderedComponent<T> RenderInRoot<T>(this BunitContext ctx, RenderFragment<RenderFragment> wrap = null) where T : IComponent
    {
        RenderFragment page = b => { b.OpenComponent<T>(0); b.CloseComponent(); };
        var root = ctx.Render<BootstrapBlazorRoot>(p => p.AddChildContent(wrap == null ? page : wrap(page)));
        return root.FindComponent<T>();
    }
}

/// <summary>
/// Puts a password into /etc/ccvoice/account.db as ChangePassword writes it, and puts back what
/// was there on dispose.
/// </summary>
sealed class AccountFile : IDisposable
{
    public const string Path = "/etc/ccvoice/account.db";
    readonly string Old = File.Exists(Path) ? File.ReadAllText(Path) : null;

    public AccountFile(string password)
    {
        Directory.CreateDirectory("/etc/ccvoice");
        File.WriteAllText(Path, CommTools.EncryptTools.GetMD5Code(password, CCVoice.Server.Tools.Global.PasswordPrefix));
    }

    public void Dispose()
    {
        if (Old == null) File.Delete(Path); else File.WriteAllText(Path, Old);
    }
}
