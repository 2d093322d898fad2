/*
 * Component that forces a full browser navigation to /Login after it renders.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;

namespace CCVoice.Server.Components.Layout;


public class RedirectToLogin : ComponentBase
{
    [Inject]
    private NavigationManager Navigation { get; set; }

    [Inject]
    private IHttpContextAccessor HttpContextAccessor { get; set; }

    /// <summary>
    /// firstRender is ignored, so the redirect fires after every render.
    /// </summary>
    protected override void OnAfterRender(bool firstRender)
    {
        base.OnAfterRender(firstRender);
        Navigation.NavigateTo("/Login", true);
    }
}
