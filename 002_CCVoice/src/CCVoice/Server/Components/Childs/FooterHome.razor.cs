/*
 * Renders a footer from the shared Global.UIM.DeviceDT, showing Count, Inserted, Enabled, Calling,
 * Idle, NotOK and Tips on each render. A TimerX started after the first render serializes DeviceDT
 * to JSON on each tick. It requests a re-render only when that JSON differs from the previous
 * snapshot, so unchanged state causes no redraw.
 */
using CCVoice.Server.Tools;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using NewLife;
using NewLife.Threading;
using Newtonsoft.Json;

namespace CCVoice.Server.Components.Childs
{
    public class FooterHome : ComponentBase, IDisposable
    {
        TimerX _timer;
        /// <summary>
        /// Starts null, so the first tick always triggers a redraw.
        /// </summary>
        string LastTipsJson { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddMarkupContent(1, "\r\n    总数：");
            builder.AddContent(2, Global.UIM.DeviceDT.Count);
            builder.AddMarkupContent(3, "&nbsp;&nbsp;\r\n    插入：");
            builder.AddContent(4, Global.UIM.DeviceDT.Inserted);
            builder.AddMarkupContent(5, "&nbsp;&nbsp;\r\n    启用：");
            builder.AddContent(6, Global.UIM.DeviceDT.Enabled);
            builder.AddMarkupContent(7, "&nbsp;&nbsp;\r\n    通话：");
            // Calling, Idle and NotOK are wrapped in spans coloured by Bootstrap text classes.
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "text-success");
            builder.AddContent(10, Global.UIM.DeviceDT.Calling);
            builder.CloseElement();
            builder.AddMarkupContent(11, "&nbsp;&nbsp;\r\n    空闲：");
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "text-primary");
            builder.AddContent(14, Global.UIM.DeviceDT.Idle);
            builder.CloseElement();
            builder.AddMarkupContent(15, "&nbsp;&nbsp;\r\n    异常：");
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "text-danger");
            builder.AddContent(18, Global.UIM.DeviceDT.NotOK);
            builder.CloseElement();
            builder.AddMarkupContent(19, "&nbsp;&nbsp;|&nbsp;&nbsp;\r\n    ");
            builder.AddContent(20, Global.UIM.DeviceDT.Tips);
            builder.AddMarkupContent(21, "&nbsp;&nbsp;\r\n");
            builder.CloseElement();
        }

        protected override Task OnAfterRenderAsync(bool firstRender)
        {
            if(firstRender)
            {
                _timer = new TimerX((o) =>
                {
                    try
                    {
                        // The whole object is serialized, so a change in any serialized property
                        // counts as a change.
                        var json = JsonConvert.SerializeObject(Global.UIM.DeviceDT);
                        if(LastTipsJson != json)
                        {
                            LastTipsJson= json;
                            // The tick runs off the renderer's thread, so the redraw is dispatched
                            // through InvokeAsync.
                            InvokeAsync(() =>
                            {
                                StateHasChanged();
                            });
                        }
                    }
                    catch (Exception)
                    {
                    }

                }, null, "*/3") { Async = true };
            }
            return base.OnAfterRenderAsync(firstRender);
        }

        public void Dispose()
        {
            // The null check covers disposal before the first render.
            _timer?.Dispose();
        }
    }
}
