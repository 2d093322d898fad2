/*
 * Starts a real web host on a free loopback port with the cookie scheme, controllers and Razor
 * components, then drives it over HTTP and renders the Login page in a bUnit context. xUnit builds
 * a new class instance for each test, so each test gets its own host. Global's static fields are
 * shared between tests, so InitializeAsync clears the login key store and DisposeAsync resets the
 * flags the tests change. The password test joins both halves: the key URL the rendered page
 * navigates to is replayed over HTTP to check the cookie, single use and logout.
 */
using System.Net;
using BootstrapBlazor.Components;
using Bunit;
using CCVoice.Server.Components;
using CCVoice.Server.Components.Pages;
using CCVoice.Server.Tools;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CCVoice.Tests.Web;

/// <summary>
/// The web side on 127.0.0.1 as Program sets it up (cookie scheme, the app's controllers, the
/// components), without the engine and the licence check that Program.Main runs around it.
/// </summary>
public class LoginTests : IAsyncLifetime
{
    WebApplication Web;
    HttpClient HC;

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ApplicationName = typeof(CCVoice.Server.Program).Assembly.GetName().Name });
        // Port 0 lets the system pick a free port, and Web.Urls.First() reads the bound address
        // only after StartAsync.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        builder.Services.AddAuthentication("Cookies").AddCookie("Cookies", Options =>
        {
            Options.Cookie.Name = "CCVoice.Server.Cookie";
            Options.LoginPath = "/Login";
        });
        builder.Services.AddControllers().AddNewtonsoftJson();
        builder.Services.AddRazorComponents().AddInteractiveServerComponents();
        builder.Services.AddBootstrapBlazor();
        builder.Services.AddHttpContextAccessor();
        Web = builder.Build();
        Web.MapControllers();
        Web.UseAuthentication();
        Web.UseAntiforgery();
        Web.MapRazorComponents<App>().AddInteractiveServerRenderMode();
        await Web.StartAsync();
        // Redirects are not followed, so tests can check the 302 and its Location. Cookies are not
        // stored, so every request goes out with no cookie and sees only the Set-Cookie headers of
        // its own response.
        HC = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { BaseAddress = new Uri(Web.Urls.First()) };
        Global.LoginBuffDic.Clear();
    }

    public async Task DisposeAsync()
    {
        Global.IsAuthed = false;
        Global.DateTimeZoneOffset = 0;
        HC.Dispose();
        await Web.DisposeAsync();
    }

    [Fact]
    public async Task LicenceRefused_RootRedirectsToTheLoginPage()
    {
        Global.IsAuthed = false;

        // With the flag false, an anonymous request for the root is sent to the login path, and
        // that page renders a password field.
        var Root = await HC.GetAsync("/");
        Assert.Equal(HttpStatusCode.Redirect, Root.StatusCode);
        Assert.EndsWith("/Login", Root.Headers.Location.ToString());

        var Login = await HC.GetAsync("/Login");
        Assert.Equal(HttpStatusCode.OK, Login.StatusCode);
        Assert.Contains("type=\"password\"", await Login.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task ErrorPage_IsServed_WithoutSignIn()
    {
        var Error = await HC.GetAsync("/Error");
        Assert.Equal(HttpStatusCode.OK, Error.StatusCode);
        Assert.Contains("处理请求时出错", await Error.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task OnlyTheRightPassword_SetsTheCookie_AndLogoutClearsIt()
    {
        using var Account = new AccountFile("s3cret");
        // A host east of UTC: the page must stamp the key on LoginController's clock.
        Global.DateTimeZoneOffset = 8 * 3600;
        using var ctx = Bb.NewContext();
        var Nav = ctx.Services.GetRequiredService<NavigationManager>();
        var Page = ctx.RenderInRoot<Login>();

        // An empty submit fails validation: the field is marked invalid and no key is stored.
        Page.Find("form").Submit();
        Assert.Contains("is-invalid", Page.Find("input[type=password]").ClassName);
        Assert.Empty(Global.LoginBuffDic);

        Page.Find("input[type=password]").Change("wrong");
        Page.Find("form").Submit();
        Assert.Contains("is-invalid", Page.Find("input[type=password]").ClassName);
        Assert.Empty(Global.LoginBuffDic);
        // Failed attempts leave the navigation manager at its starting address.
        Assert.Equal("http://localhost/", Nav.Uri);

        Page.Find("input[type=password]").Change("s3cret");
        Page.Find("form").Submit();
        // Only the path and query are kept, so the link can be sent to the running host rather
        // than to bUnit's localhost.
        var Url = new Uri(Nav.Uri).PathAndQuery;
        Assert.StartsWith("/api/Login?Keys=", Url);

        var SignIn = await HC.GetAsync(Url);
        Assert.EndsWith("/", SignIn.Headers.Location.ToString());
        Assert.Contains(SignIn.Headers.GetValues("Set-Cookie"), C => C.StartsWith("CCVoice.Server.Cookie=") && !C.StartsWith("CCVoice.Server.Cookie=;"));

        // The key was used up: a second load of the same link signs nobody in.
        var Again = await HC.GetAsync(Url);
        Assert.EndsWith("/Login", Again.Headers.Location.ToString());
        Assert.False(Again.Headers.Contains("Set-Cookie"));

        var Logout = await HC.GetAsync("/api/Logout");
        Assert.EndsWith("/Login", Logout.Headers.Location.ToString());
        // A cookie with an empty value and an expiry at the epoch tells the client to delete it.
        Assert.Contains(Logout.Headers.GetValues("Set-Cookie"), C => C.StartsWith("CCVoice.Server.Cookie=;") && C.Contains("expires=Thu, 01 Jan 1970"));
    }
}
