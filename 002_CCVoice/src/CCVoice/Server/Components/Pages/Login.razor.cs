/*
 * Shows a password form. On a valid submit the entry is hashed with Global.PasswordPrefix and
 * compared with the stored hash, and a mismatch marks the password field. On a match, a fresh key
 * is stored with the visitor's IP and the time, and the browser goes to /api/Login with a full
 * page load. The IP is captured while prerendering and reaches the interactive circuit through
 * persistent state.
 */
using BootstrapBlazor.Components;
using CCVoice.Server.Components.Layout;
using CCVoice.Server.Entitys;
using CCVoice.Server.Tools;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using System.Linq.Expressions;

namespace CCVoice.Server.Components.Pages;

/// <summary>
/// Password form. A match leaves a one-time key in Global.LoginBuffDic and loads /api/Login with it,
/// which sets the cookie.
/// </summary>
[Route("/Login")]
[Layout(typeof(LoginLayout))]
public class Login : ComponentBase
{
    [Inject] private NavigationManager Navigation { get; set; }

    [Inject] private IHttpContextAccessor HttpContextAccessor { get; set; }

    /// <summary>
    /// The visitor's IP: an HttpContext exists only while prerendering, so it is read then and
    /// carried into the interactive circuit.
    /// </summary>
    [PersistentState]
    public string IP { get; set; }

    private LoginDataBase Model { get; } = new();

    private ValidateForm VF { get; set; }

    protected override void OnInitialized()
    {
        // This runs again when the interactive circuit starts. By then the persisted IP is already
        // set, so the prerender's value is kept.
        if (IP == null && HttpContextAccessor.HttpContext != null)
        {
            IP = Tools.Tools.GetUserIP(HttpContextAccessor.HttpContext);
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, "登录")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "mx-auto mt-5 p-4 border rounded");
        builder.AddAttribute(5, "style", "max-width:360px");
        builder.AddMarkupContent(6, "<h4 class=\"mb-3\">CCVoice 主机</h4>");
        builder.OpenComponent<ValidateForm>(7);
        builder.AddComponentParameter(8, "Model", Model);
        builder.AddComponentParameter(9, "OnValidSubmit", new Func<EditContext, Task>(DoLogin));
        builder.AddComponentParameter(10, "ChildContent", (RenderFragment)(form =>
        {
            form.OpenComponent<BootstrapPassword>(11);
            form.AddComponentParameter(12, "PlaceHolder", "请输入密码 ...");
            // Value, ValueChanged and ValueExpression together bind the field; the expression
            // tells ValidateForm which property an error belongs to.
            form.AddComponentParameter(13, "Value", Model.Password);
            form.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { Model.Password = value; }));
            form.AddComponentParameter(15, "ValueExpression", (Expression<Func<string>>)(() => Model.Password));
            form.CloseComponent();

            form.OpenElement(16, "div");
            form.AddAttribute(17, "class", "mt-3 d-flex justify-content-end");
            form.OpenComponent<Button>(18);
            form.AddComponentParameter(19, "ButtonType", ButtonType.Submit);
            form.AddComponentParameter(20, "Icon", "fa-solid fa-right-to-bracket");
            form.AddComponentParameter(21, "Text", "登录");
            form.CloseComponent();
            form.CloseElement();
        }));
        // The captured form lets DoLogin attach an error to the password field.
        builder.AddComponentReferenceCapture(22, component => VF = (ValidateForm)component);
        builder.CloseComponent();
        builder.CloseElement();
    }

    Task DoLogin(EditContext EC)
    {
        // Only hashes are compared; the typed password is hashed with the fixed prefix first.
        if (CommTools.EncryptTools.GetMD5Code(Model.Password, Global.PasswordPrefix) != Tools.Tools.GetPass())
        {
            VF.SetError(nameof(LoginDataBase.Password), "密码错误");
            return Task.CompletedTask;
        }
        // The key is good for 30 seconds on LoginController's clock, and only once.
        var Keys = Guid.NewGuid().ToString("N");
        // LoginTime is UtcNow shifted by Global.DateTimeZoneOffset seconds; the key's lifetime is
        // measured from it.
        Global.LoginBuffDic[Keys] = new LoginData()
        {
            IP = IP,
            Keys = Keys,
            LoginTime = DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset),
        };
        // forceLoad true makes a real HTTP request instead of client-side routing, so the server
        // handles the request and can set headers on its response.
        Navigation.NavigateTo($"/api/Login?Keys={Keys}", true);
        return Task.CompletedTask;
    }
}
