/*
 * Shows a one-line status footer with the device number, version, CPU load, temperature, memory,
 * root-disk usage, IP and system uptime. After the first render a TimerX samples MachineInfo on
 * every second tick and parses df output on every tick. It stores the results in the properties
 * BuildRenderTree reads, then requests a redraw through InvokeAsync. Dispose stops the timer.
 */
using CCVoice.Server.Tools;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using NewLife;
using NewLife.Threading;

namespace CCVoice.Server.Components.Childs
{
    public class FooterBody : ComponentBase, IDisposable
    {
        TimerX _timer;

        /// <summary>
        /// Holds the split columns of the df line for the root mount; it stays null until a sample
        /// succeeds, which the ?[] accesses in the markup tolerate.
        /// </summary>
        string[] DiskInfo { get; set; }
        double UsedMemory { get; set; }
        double TotalMemory { get; set; }
        double MemoryRate { get; set; }
        float CpuRate { get; set; }
        double Temperature { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class");
            builder.AddAttribute(2, "style", "font-size:clamp(8px, 1vw, 14px);");
            builder.AddMarkupContent(3, "\r\n    编号：");
            builder.AddContent(4, Global.AI.SC);
            builder.AddMarkupContent(5, "&nbsp;&nbsp;\r\n    版本：");
            builder.AddContent(6, Global.RSO.Version);
            builder.AddMarkupContent(7, "&nbsp;&nbsp;\r\n    CPU：");
            // P1 shows a rate such as 0.237 as 23.7 percent.
            builder.AddContent(8, $"[{CpuRate:P1}]{Global.RSO.CpuID}");
            builder.AddMarkupContent(9, "&nbsp;&nbsp;\r\n    温度：");
            builder.AddContent(10, Temperature.ToString("0.0C°"));
            builder.AddMarkupContent(11, "&nbsp;&nbsp;\r\n    内存：");
            builder.AddContent(12, $"{MemoryRate:P1}|{UsedMemory:0.0GB}/{TotalMemory:0.0GB}");
            builder.AddMarkupContent(13, "&nbsp;&nbsp;\r\n    磁盘：");
            // In df -P output the columns are filesystem, size, used, available, use percentage
            // and mount point, so this prints use%|used/size, for example 35%|12G/34G.
            builder.AddContent(14, $"{DiskInfo?[4]}|{DiskInfo?[2]}/{DiskInfo?[1]}");
            builder.AddMarkupContent(15, "&nbsp;&nbsp;\r\n    IP：");
            builder.AddContent(16, Global.RSO.IP);
            builder.AddMarkupContent(17, "&nbsp;&nbsp;\r\n    已运行：");
            // Runtime.TickCount64 is read as milliseconds; for example 90061000 ms renders as
            // 1天1时1分1秒.
            builder.AddContent(18, TimeSpan.FromMilliseconds(Runtime.TickCount64).ToString("%d'天'h'时'm'分's'秒'"));
            builder.CloseElement();
        }

        protected override Task OnAfterRenderAsync(bool firstRender)
        {
            // The timer starts only on the first render, so later re-renders never stack timers.
            if(firstRender)
            {
                // Captured by the closure, so the tick count survives across callbacks.
                int n = 0;
                _timer = new TimerX((o) =>
                {
                    try
                    {
                        // On even ticks, starting with the first, memory, CPU and temperature are
                        // refreshed; disk data is refreshed on every tick.
                        if(n%2==0 && MachineInfo.Current != null)
                        {
                            MachineInfo.Current.Refresh();
                            // Bytes are divided by 1024 three times, so 8589934592 becomes 8.0.
                            UsedMemory = (MachineInfo.Current.Memory - MachineInfo.Current.AvailableMemory) / 1024.0 / 1024.0 / 1024.0;
                            TotalMemory = (MachineInfo.Current.Memory) / 1024.0 / 1024.0 / 1024.0;
                            MemoryRate = UsedMemory / TotalMemory;
                            CpuRate = (float)MachineInfo.Current.CpuRate;
                            Temperature = MachineInfo.Current.Temperature;
                        }

                        // .Result blocks the timer thread until df finishes; Item1 is checked as a
                        // success flag before Item2 is parsed.
                        var dfInfo = Alsa.Net.AlsaDeviceHelper.RunCommand("df -lhP").Result;

                        if (dfInfo.Item1)
                        {
                            foreach (var line in dfInfo.Item2.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries))
                            {
                                var columns=line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                                // Only the line mounted at / is kept; if several match, the last
                                // one wins.
                                if (columns.Last()=="/")
                                {
                                    DiskInfo = columns;
                                }
                            }
                        }

                        // The callback runs off the renderer's thread, so StateHasChanged is
                        // dispatched through InvokeAsync.
                        InvokeAsync(() =>
                        {
                            StateHasChanged();
                        });
                    }
                    catch (Exception)
                    {
                    }
                    // The counter advances even when a sample throws, so the alternation keeps
                    // going.
                    n++;
                }, null, "*/5") { Async = true };
            }
            return base.OnAfterRenderAsync(firstRender);
        }

        public void Dispose()
        {
            // _timer is null if the component is disposed before its first render.
            _timer?.Dispose();
        }
    }
}
