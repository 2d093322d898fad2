using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace CCVoice.Server.Components.Layout;

/// <summary>
/// The login page's own layout: MainLayout sends everyone who is not signed in to /Login, so /Login
/// cannot sit inside it.
/// </summary>
public class LoginLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddContent(0, Body);
    }
}
