/*
 * Shows every device in Engine.CallDeviceDIC in an auto-columned table. After the first render, a
 * timer redraws the table every three seconds, and Dispose stops that timer. Export writes the
 * same list to an xlsx download through MiniExcel. Import reads an uploaded sheet by its header
 * row and matches each row to a device by IMEI. It copies only the setting columns into that
 * device, saves it and flags it for an account update, then reports the count or the error as a
 * message.
 */
using BootstrapBlazor.Components;
using CCVoice.Server.Components.Childs;
using CCVoice.Server.Engines;
using CCVoice.Server.Entitys;
using CCVoice.Server.Tools;
using MiniExcelLibs;
using MiniExcelLibs.Attributes;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using NewLife.Threading;
using System.Reflection;

namespace CCVoice.Server.Components.Pages;

/// <summary>
/// The device list. The SIP accounts get in through the Excel import: each row's settings go into
/// the device with the same IMEI.
/// </summary>
[Route("/")]
public class Home : ComponentBase, IDisposable
{
    [Inject] private DownloadService DownloadService { get; set; }

    [Inject] private MessageService MessageService { get; set; }

    TimerX _timer;

    /// <summary>
    /// Built fresh from the live dictionary on every call, so each render and each export see the
    /// devices as they are at that moment.
    /// </summary>
    List<CCVoiceDevice> Devices() => Engine.CallDeviceDIC.Values.Select(J => J.Device).ToList();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, "设备列表")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "m-2");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "mb-2 d-flex align-items-center");
        builder.OpenComponent<Button>(7);
        builder.AddComponentParameter(8, "Icon", "fa-solid fa-file-export");
        builder.AddComponentParameter(9, "Text", "导出");
        builder.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Export));
        builder.CloseComponent();
        builder.AddMarkupContent(11, "<span class=\"ms-3 me-2\">导入：</span>");
        builder.OpenComponent<InputFile>(12);
        builder.AddAttribute(13, "accept", ".xlsx");
        builder.AddComponentParameter(14, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, Import));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<Table<CCVoiceDevice>>(15);
        builder.AddComponentParameter(16, "Items", Devices());
        builder.AddComponentParameter(17, "AutoGenerateColumns", true);
        builder.AddComponentParameter(18, "RenderMode", TableRenderMode.Table);
        builder.AddComponentParameter(19, "IsStriped", true);
        builder.AddComponentParameter(20, "IsBordered", true);
        builder.CloseComponent();

        builder.OpenComponent<FooterHome>(21);
        builder.CloseComponent();
        builder.CloseElement();
    }

    protected override Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // The devices' state changes under the page: redraw it every three seconds.
            _timer = new TimerX((o) => InvokeAsync(StateHasChanged), null, "*/3") { Async = true };
        }
        return base.OnAfterRenderAsync(firstRender);
    }

    async Task Export()
    {
        using var ms = new MemoryStream();
        ms.SaveAs(Devices());
        // SaveAs leaves the stream at its end; rewinding lets the download send the whole sheet.
        ms.Position = 0;
        await DownloadService.DownloadFromStreamAsync($"Devices_{DateTime.Now:yyyyMMddHHmmss}.xlsx", ms);
    }

    /// <summary>
    /// The property names an import may write. Each must exist on CCVoiceDevice, because ColumnName
    /// and Import look them up by reflection.
    /// </summary>
    static readonly string[] SettingColumns = [nameof(CCVoiceDevice.LocalPort), nameof(CCVoiceDevice.ServerHost), nameof(CCVoiceDevice.SipAccount),
        nameof(CCVoiceDevice.SipPass), nameof(CCVoiceDevice.IsRegster), nameof(CCVoiceDevice.RegInterval), nameof(CCVoiceDevice.CallInRewrite), nameof(CCVoiceDevice.MaxMin)];

    /// <summary>
    /// The sheet's header for a property: its ExcelColumnName, else the property name, as MiniExcel writes it.
    /// </summary>
    static string ColumnName(string Property) =>
        typeof(CCVoiceDevice).GetProperty(Property).GetCustomAttribute<ExcelColumnNameAttribute>()?.ExcelColumnName ?? Property;

    async Task Import(InputFileChangeEventArgs e)
    {
        try
        {
            using var ms = new MemoryStream();
            // A file over 10 MB makes the read throw, which ends in the catch as an import
            // failure. The upload is copied into memory and rewound before MiniExcel reads it.
            await e.File.OpenReadStream(10 * 1024 * 1024).CopyToAsync(ms);
            ms.Position = 0;
            int n = 0;
            // Read by header rather than with Query<CCVoiceDevice>: MiniExcel cannot read the formatted
            // UpdateTime column of our own export back into a DateTimeOffset.
            foreach (IDictionary<string, object> Row in ms.Query(useHeaderRow: true))
            {
                // Rows without an IMEI cell, with an empty one, or naming no known device are
                // skipped. ToString lets a number-typed IMEI cell match the string key.
                if (!Row.TryGetValue(ColumnName(nameof(CCVoiceDevice.IMEI)), out var IMEI) || IMEI == null || !Engine.CallDeviceDIC.TryGetValue(IMEI.ToString(), out var CD))
                    continue;
                // Only the settings columns are taken; the counters stay as the device has them.
                foreach (var Name in SettingColumns)
                {
                    var P = typeof(CCVoiceDevice).GetProperty(Name);
                    // A column missing from the sheet leaves its property unchanged, while an
                    // empty cell writes null. ChangeType converts the cell's value, such as a
                    // number read from Excel, to the property's type.
                    if (Row.TryGetValue(ColumnName(Name), out var V))
                        P.SetValue(CD.Device, V == null ? null : Convert.ChangeType(V, P.PropertyType));
                }
                // Each row is saved as it is read. If a later row throws, the import stops with
                // the failure message, and the devices handled before it stay changed.
                DbHelper.SaveData(CD.Device);
                CD.NeedUpdateAccount = true;
                n++;
            }
            // n counts matched devices, not rows read.
            await MessageService.Show(new MessageOption() { Content = $"导入完成：{n} 个设备", Icon = "fa-solid fa-circle-check", Color = Color.Success });
        }
        catch (Exception ex)
        {
            await MessageService.Show(new MessageOption() { Content = "导入失败：" + ex.Message, Icon = "fa-solid fa-circle-info", Color = Color.Danger });
        }
    }

    public void Dispose()
    {
        // The timer exists only after the first render; before that it is null here.
        _timer?.Dispose();
    }
}
