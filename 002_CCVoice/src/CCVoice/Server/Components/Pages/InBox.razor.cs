/*
 * Lists the received messages in a striped table. On each render it copies Engine.SL to an array
 * and keeps the entries whose SmsType is 接收, in their existing order; the table builds its columns
 * from SMS.
 */
using BootstrapBlazor.Components;
using CCVoice.Server.Engines;
using CCVoice.Server.Entitys;
using CCVoice.Server.Enums;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace CCVoice.Server.Components.Pages;

/// <summary>
/// The received messages, newest first as Engine.SL holds them.
/// </summary>
[Route("/MsgBox/InBox")]
public class InBox : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, "收件箱")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "m-2");
        builder.OpenComponent<Table<SMS>>(5);
        // The copy is taken at render time, so later messages show only when the page renders
        // again.
        builder.AddComponentParameter(6, "Items", Engine.SL.ToArray().Where(J => J.SmsType == SmsCmd.接收).ToList());
        builder.AddComponentParameter(7, "AutoGenerateColumns", true);
        builder.AddComponentParameter(8, "RenderMode", TableRenderMode.Table);
        builder.AddComponentParameter(9, "IsStriped", true);
        builder.AddComponentParameter(10, "IsBordered", true);
        builder.CloseComponent();
        builder.CloseElement();
    }
}
