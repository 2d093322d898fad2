using CCVoice.Server.Components.Layout;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace CCVoice.Server.Components.Pages;

/// <summary>
/// Where Program's exception handler sends errors outside Development. It uses the login page's
/// layout, so it shows without sign-in or licence.
/// </summary>
[Route("/Error")]
[Layout(typeof(LoginLayout))]
public class Error : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, "错误")));
        builder.CloseComponent();

        builder.AddMarkupContent(3, "<div class=\"m-2\"><h4>错误</h4><p>处理请求时出错，请稍后重试。</p></div>");
    }
}
