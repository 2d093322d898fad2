/*
 * Renders a settings page that edits the shared configuration object Global.UIM.SC in place and
 * saves it to disk. BuildRenderTree lays out an EditorForm bound to that object. BuildFieldItems
 * replaces the generated editors for twelve properties with hand-built switch, select and
 * text-input templates. It builds these through the small AddEditorItem, AddColumn, AddTooltip,
 * AddSwitch, AddSelect and AddInput helpers. Each editor writes straight into Global.UIM.SC, so
 * the object changes as soon as a field is edited. OnSaveClick then applies a changed RTP port
 * range, re-initialises cron tasks and, only if that succeeds, writes the object as JSON to
 * Global.ConfigPath.
 */
using BootstrapBlazor.Components;
using CCVoice.Server.Entitys;
using CCVoice.Server.Tools;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace CCVoice.Server.Components.Pages;

/// <summary>
/// Routable page; the whole render tree is built in code by BuildRenderTree.
/// </summary>
[Route("/SystemOption")]
public class SystemOption : ComponentBase
{
    /// <summary>
    /// Message service that OnSaveClick uses to show success or failure to the user; NotNull only
    /// quiets nullable warnings, since injection supplies the value.
    /// </summary>
    [Inject] [NotNull] private MessageService MessageService { get; set; }

    /// <summary>
    /// 来电振铃
    /// </summary>
    List<SelectedItem> GetRinningTypeList() => new List<SelectedItem>() {
        new SelectedItem("0","180 Rinning"),
        new SelectedItem("1","183 SessionProgress"),
        new SelectedItem("2","自动")
    };

    /// <summary>
    /// 编解码优先选项
    /// </summary>
    /// <returns></returns>
    List<SelectedItem> GetCodecNegotiateModeList() => new List<SelectedItem>() {
        new SelectedItem("0","本地优先"),
        new SelectedItem("1","远端优先")
    };
    /// <summary>
    /// 本地端口选项
    /// </summary>
    /// <returns></returns>
    List<SelectedItem> GetLocalPortTypeModeList() => new List<SelectedItem>() {
        new SelectedItem("0","自动选择"),
        new SelectedItem("1","自定义") };

    /// <summary>
    /// SIP过期时间方式
    /// </summary>
    /// <returns></returns>
    List<SelectedItem> GetSipExpireTimeTypeList() => new List<SelectedItem>() {
        new SelectedItem("0","自动协商"),
        new SelectedItem("1","自定义") };

    /// <summary>
    /// 拒接原因
    /// </summary>
    /// <returns></returns>
    List<SelectedItem> GetRejectCodeList() => new List<SelectedItem>() {
        new SelectedItem("0","拒绝(Decline 603)"),
        new SelectedItem("1","被叫忙(BusyHere 486)"),
        new SelectedItem("2","暂不可用(TemporarilyUnavailable 480)"),
        new SelectedItem("3","未找到(NotFound 404)")
    };

    /// <summary>
    /// 云端IVR接入主叫号码策略
    /// </summary>
    List<SelectedItem> GetCallInCallerList() => new List<SelectedItem>() {
        new SelectedItem("0","用设备的SIP账户作为主叫"),
        new SelectedItem("1","使用真实主叫号码")
    };

    /// <summary>
    /// 设备呼出间隔
    /// </summary>
    List<SelectedItem> GetDeviceCallOutIntervalList() => new List<SelectedItem>() {
        new SelectedItem("0","未设置"),
        new SelectedItem("1","1秒"),
        new SelectedItem("2","2秒"),
        new SelectedItem("3","3秒"),
        new SelectedItem("4","4秒"),
        new SelectedItem("5","5秒")
    };


    /// <summary>
    /// 保存设置
    /// </summary>
    /// <returns></returns>
    private async Task OnSaveClick()
    {
        // The outer try covers the port reset, the file write and the success message: any
        // exception there is logged and shown together with a note that some settings may need a
        // service restart.
        try
        {
            // Resets the live RTP port range only when either bound differs from the config, so
            // saving unrelated settings leaves ports alone. Example: config 10000–20000 against a
            // running 10000–20000 skips the call; changing the end to 30000 calls ResetPort(10000,
            // 30000). This runs before cron initialisation, so a later cron failure leaves the new
            // range applied in memory while the file keeps the old values.
            if (Global.UIM.SC.RtpStartPort != Global.MainCore.RtpPortRange.StartPort || Global.UIM.SC.RtpEndPort != Global.MainCore.RtpPortRange.EndPort)
                Global.MainCore.RtpPortRange.ResetPort(Global.UIM.SC.RtpStartPort, Global.UIM.SC.RtpEndPort);

            // Cron initialisation runs before the write: if InitCronTask throws, its message is
            // shown and the method returns, so the configuration file is not rewritten.
            try
            {
                Engines.Engine.InitCronTask();
            }
            catch(Exception ex)
            {

                await MessageService.Show(new MessageOption() { Content = ex.Message, Icon = "fa-solid fa-circle-info", Color = Color.Danger });
                return;
            }

            // Serialises the whole in-memory config with Newtonsoft defaults and overwrites the
            // file at Global.ConfigPath.
            System.IO.File.WriteAllText(Global.ConfigPath, JsonConvert.SerializeObject(Global.UIM.SC));
            Global.Logger.Info($"SaveConfig 设置保存成功");
            await MessageService.Show(new MessageOption() { Content = "保存完成", Icon = "fa-solid fa-circle-info", Color = Color.Success });
        }
        catch (Exception ex)
        {
            // The log gets the full exception text, at Info level, while the user sees only
            // ex.Message.
            Global.Logger.Info($"SaveConfig 保存设置失败:{ex}");
            await MessageService.Show(new MessageOption() { Content = "保存设置失败, 部分设置可能需要重启服务生效！" + ex.Message, Icon = "fa-solid fa-circle-info", Color = Color.Danger });
        }
    }

    /// <summary>
    /// 页面布局
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sets the page title through PageTitle; the sequence numbers in this method are fixed
        // literals, which lets the renderer match frames across renders.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, "系统设置")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "m-2 p-3 border rounded");
        // The form's Model is the shared Global.UIM.SC instance itself, so edits change it
        // directly. AutoGenerateAllItem renders editors for every property, and FieldItems
        // supplies custom EditorItem entries for specific ones.
        builder.OpenComponent<EditorForm<SystemConfig>>(5);
        builder.AddAttribute(6, "Model", Global.UIM.SC);
        // Three editors per row, inline label layout, labels aligned left.
        builder.AddAttribute(7, "ItemsPerRow", 3);
        builder.AddAttribute(8, "RowType", RowType.Inline);
        builder.AddAttribute(9, "AutoGenerateAllItem", true);
        builder.AddAttribute(10, "LabelAlign", Alignment.Left);
        // FieldItems receives the form model as its context, and BuildFieldItems binds every
        // custom editor through that context.
        builder.AddAttribute(11, "FieldItems", (RenderFragment<SystemConfig>)(context => b => BuildFieldItems(b, context)));
        // The Buttons slot holds the save button built by BuildButtons.
        builder.AddAttribute(12, "Buttons", (RenderFragment)BuildButtons);
        builder.CloseComponent();
        // Help text is added as raw markup after the form, inside the same bordered div.
        builder.AddMarkupContent(13, HelpMarkup);
        builder.CloseElement();
    }

    /// <summary>
    /// 表单编辑项
    /// </summary>
    private void BuildFieldItems(RenderTreeBuilder builder, SystemConfig context)
    {
        // Each field gets its own region number (0–11), so the helpers can reuse sequence numbers
        // from 0 without clashing. The first three arguments describe the field to the form: its
        // value, its setter and the expression used for label and validation. The last argument
        // builds the edit template from the template's own model argument.
        AddEditorItem(builder, 0, context.IsAutoUpdate, v => context.IsAutoUpdate = v, () => context.IsAutoUpdate,
            value => b => AddColumn(b, "col-12 col-sm-6 col-md-4", c => AddTooltip(c, "空闲时自动升级系统【当有新版本且并发数为0时】",
                t => AddSwitch(t, value.IsAutoUpdate, v => value.IsAutoUpdate = v, () => value.IsAutoUpdate))));

        // Select fields here pass false for isPopover; the two reject-code fields and the caller
        // field pass true.
        AddEditorItem(builder, 1, context.RinningType, v => context.RinningType = v, () => context.RinningType,
            value => b => AddColumn(b, "col-12 col-sm-6 col-md-4",
                c => AddSelect(c, GetRinningTypeList(), false, value.RinningType, v => value.RinningType = v, () => value.RinningType)));

        AddEditorItem(builder, 2, context.CodecNegotiateMode, v => context.CodecNegotiateMode = v, () => context.CodecNegotiateMode,
            value => b => AddColumn(b, "col-12 col-sm-6 col-md-4",
                c => AddSelect(c, GetCodecNegotiateModeList(), false, value.CodecNegotiateMode, v => value.CodecNegotiateMode = v, () => value.CodecNegotiateMode)));

        AddEditorItem(builder, 3, context.SipExpireTimeType, v => context.SipExpireTimeType = v, () => context.SipExpireTimeType,
            value => b => AddColumn(b, "col-12 col-sm-6 col-md-4",
                c => AddSelect(c, GetSipExpireTimeTypeList(), false, value.SipExpireTimeType, v => value.SipExpireTimeType = v, () => value.SipExpireTimeType)));

        // Both reject-code fields share one option list, and the stored int is the option's key.
        // Example: picking the 480 entry stores "2" parsed as 2.
        AddEditorItem(builder, 4, context.DeviceNotOKRejectCode, v => context.DeviceNotOKRejectCode = v, () => context.DeviceNotOKRejectCode,
            value => b => AddColumn(b, "col-12 col-sm-6 col-md-4", c => AddTooltip(c, "设备未就绪时（如通话中、通道掉线等）返回的信令，默认：TemporarilyUnavailable(480)",
                t => AddSelect(t, GetRejectCodeList(), true, value.DeviceNotOKRejectCode, v => value.DeviceNotOKRejectCode = v, () => value.DeviceNotOKRejectCode))));

        AddEditorItem(builder, 5, context.RejectCode, v => context.RejectCode = v, () => context.RejectCode,
            value => b => AddColumn(b, "col-12 col-sm-6 col-md-4",
                c => AddSelect(c, GetRejectCodeList(), true, value.RejectCode, v => value.RejectCode = v, () => value.RejectCode)));

        AddEditorItem(builder, 6, context.CallInCaller, v => context.CallInCaller = v, () => context.CallInCaller,
            value => b => AddColumn(b, "col-12 col-sm-6 col-md-4",
                c => AddSelect(c, GetCallInCallerList(), true, value.CallInCaller, v => value.CallInCaller = v, () => value.CallInCaller)));

        // The stored interval equals its seconds count, with 0 for the "not set" option.
        AddEditorItem(builder, 7, context.DeviceCallOutInterval, v => context.DeviceCallOutInterval = v, () => context.DeviceCallOutInterval,
            value => b => AddColumn(b, "col-12 col-sm-6 col-md-4",
                c => AddSelect(c, GetDeviceCallOutIntervalList(), false, value.DeviceCallOutInterval, v => value.DeviceCallOutInterval = v, () => value.DeviceCallOutInterval)));

        // The four cron fields use wider columns and free-text inputs. Nothing on this page checks
        // the text; it reaches cron initialisation only when OnSaveClick runs.
        AddEditorItem(builder, 8, context.AutoRebootCron1, v => context.AutoRebootCron1 = v, () => context.AutoRebootCron1,
            value => b => AddColumn(b, "col-12 col-sm-8 col-md-8",
                c => AddInput(c, "Cron格式日期，默认每日00时00分00秒重启[0 0 0 * * *]", value.AutoRebootCron1, v => value.AutoRebootCron1 = v, () => value.AutoRebootCron1)));

        AddEditorItem(builder, 9, context.AutoRebootCron2, v => context.AutoRebootCron2 = v, () => context.AutoRebootCron2,
            value => b => AddColumn(b, "col-12 col-sm-8 col-md-8",
                c => AddInput(c, "Cron格式日期", value.AutoRebootCron2, v => value.AutoRebootCron2 = v, () => value.AutoRebootCron2)));

        AddEditorItem(builder, 10, context.AutoPoweroffCron, v => context.AutoPoweroffCron = v, () => context.AutoPoweroffCron,
            value => b => AddColumn(b, "col-12 col-sm-8 col-md-8",
                c => AddInput(c, "Cron格式日期", value.AutoPoweroffCron, v => value.AutoPoweroffCron = v, () => value.AutoPoweroffCron)));

        AddEditorItem(builder, 11, context.AutoPoweroffCron2, v => context.AutoPoweroffCron2 = v, () => context.AutoPoweroffCron2,
            value => b => AddColumn(b, "col-12 col-sm-8 col-md-8",
                c => AddInput(c, "Cron格式日期", value.AutoPoweroffCron2, v => value.AutoPoweroffCron2 = v, () => value.AutoPoweroffCron2)));
    }

    /// <summary>
    /// 保存按钮
    /// </summary>
    private void BuildButtons(RenderTreeBuilder builder)
    {
        // Wrapper div that adds top margin above the save button.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mt-4");
        builder.OpenComponent<Button>(2);
        builder.AddAttribute(3, "Icon", "fa-solid fa-floppy-disk");
        builder.AddAttribute(4, "style", "width:120px");
        // Submit type, so the click also submits the EditorForm.
        builder.AddAttribute(5, "ButtonType", ButtonType.Submit);
        builder.AddAttribute(6, "Text", "保存");
        // OnClickWithoutRender runs OnSaveClick without triggering a re-render of this component
        // afterwards.
        builder.AddAttribute(7, "OnClickWithoutRender", (Func<Task>)OnSaveClick);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Wraps one EditorItem in a region, so the sequence numbers 0–4 used here are scoped per call
    /// and stay unique across all twelve fields.
    /// </summary>
    private void AddEditorItem<TValue>(RenderTreeBuilder builder, int region, TValue field, Action<TValue> setField, Expression<Func<TValue>> fieldExpression, RenderFragment<SystemConfig> editTemplate)
    {
        builder.OpenRegion(region);
        builder.OpenComponent<EditorItem<SystemConfig, TValue>>(0);
        builder.AddAttribute(1, "Field", field);
        // Creating the callback with this component as receiver makes a field change re-render the
        // page after the setter updates the model.
        builder.AddAttribute(2, "FieldChanged", EventCallback.Factory.Create(this, setField));
        builder.AddAttribute(3, "FieldExpression", fieldExpression);
        builder.AddAttribute(4, "EditTemplate", editTemplate);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Emits a div with a grid column class around the given content; its sequence numbers are
    /// local to the template builder it is called with.
    /// </summary>
    private static void AddColumn(RenderTreeBuilder builder, string cssClass, RenderFragment content)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", cssClass);
        builder.AddContent(2, content);
        builder.CloseElement();
    }

    /// <summary>
    /// Wraps the content in a full-width Tooltip that shows title on hover, placing the editor
    /// inside a flex div.
    /// </summary>
    private static void AddTooltip(RenderTreeBuilder builder, string title, RenderFragment content)
    {
        builder.OpenComponent<Tooltip>(0);
        builder.AddAttribute(1, "class", "col-12");
        builder.AddAttribute(2, "Title", title);
        // The nested fragment gets its own builder, so its numbering (4–6) only has to be unique
        // within that fragment.
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenElement(4, "div");
            b.AddAttribute(5, "class", "d-flex");
            b.AddContent(6, content);
            b.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Bound two-way to a bool property through Value, ValueChanged and ValueExpression;
    /// ValueExpression tells the component which model field it belongs to.
    /// </summary>
    private void AddSwitch(RenderTreeBuilder builder, bool value, Action<bool> setValue, Expression<Func<bool>> valueExpression)
    {
        builder.OpenComponent<Switch>(0);
        builder.AddAttribute(1, "Value", value);
        builder.AddAttribute(2, "ValueChanged", EventCallback.Factory.Create(this, setValue));
        builder.AddAttribute(3, "ValueExpression", valueExpression);
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds a searchable Select&lt;int&gt; whose option keys are strings such as "1", which the
    /// select converts to the bound int.
    /// </summary>
    private void AddSelect(RenderTreeBuilder builder, List<SelectedItem> items, bool isPopover, int value, Action<int> setValue, Expression<Func<int>> valueExpression)
    {
        builder.OpenComponent<Select<int>>(0);
        builder.AddAttribute(1, "Items", items);
        builder.AddAttribute(2, "ShowSearch", true);
        // IsPopover is added only when requested; otherwise the component's own default applies.
        if (isPopover)
            builder.AddAttribute(3, "IsPopover", true);
        builder.AddAttribute(4, "Value", value);
        builder.AddAttribute(5, "ValueChanged", EventCallback.Factory.Create(this, setValue));
        builder.AddAttribute(6, "ValueExpression", valueExpression);
        builder.CloseComponent();
    }

    /// <summary>
    /// Text input bound two-way to a string property, with a placeholder hint; an empty box leaves
    /// whatever value the input reports in the model.
    /// </summary>
    private void AddInput(RenderTreeBuilder builder, string placeHolder, string value, Action<string> setValue, Expression<Func<string>> valueExpression)
    {
        builder.OpenComponent<BootstrapInput<string>>(0);
        builder.AddAttribute(1, "PlaceHolder", placeHolder);
        builder.AddAttribute(2, "Value", value);
        builder.AddAttribute(3, "ValueChanged", EventCallback.Factory.Create(this, setValue));
        builder.AddAttribute(4, "ValueExpression", valueExpression);
        builder.CloseComponent();
    }

    /// <summary>
    /// 说明
    /// </summary>
    private const string HelpMarkup =
        "<div class=\"mt-3\"><h4>\r\n            说明：\r\n        </h4>\r\n        <p>\r\n            1. 部分设置需重启服务才生效，重启之前请先点击保存。\r\n        </p>\r\n" +
        "        <p>\r\n            2. 定时任务时间仅支持Cron格式，支持到秒<br>\r\n            &emsp;&emsp;基本构成：<br>\r\n" +
        "            <pre>\r\n" +
        "            ┌──────────── 秒 (0 - 59)\r\n" +
        "            | ┌────────── 分钟 (0 - 59)\r\n" +
        "            | | ┌──────── 小时 (0 - 23)\r\n" +
        "            | | | ┌────── 天数 (1 - 31)\r\n" +
        "            | | | | ┌──── 月份 (1 - 12) OR jan,feb,mar,apr ...\r\n" +
        "            | | | | | ┌── 星期几 (0 - 6, 星期天 = 0) OR sun,mon ...\r\n" +
        "            | | | | | |\r\n" +
        "            * * * * * * 命令</pre>\r\n" +
        "            &emsp;&emsp;&emsp;&emsp;每段构成：<br>\r\n" +
        "            &emsp;&emsp;&emsp;&emsp;* 所有可能的值，该类型片段全部可选<br>\r\n" +
        "            &emsp;&emsp;&emsp;&emsp;, 列出枚举值<br>\r\n" +
        "            &emsp;&emsp;&emsp;&emsp;- 范围，横杠表示的一个区间可选<br>\r\n" +
        "            &emsp;&emsp;&emsp;&emsp;/ 指定数值的增量，在上述可选数字内，间隔多少选一个<br>\r\n" +
        "            &emsp;&emsp;&emsp;&emsp;? 不指定值，仅日期和星期域支持该字符<br>\r\n" +
        "            &emsp;&emsp;&emsp;&emsp;# 确定每个月第几个星期几，L表示倒数，仅星期域支持该字符<br>\r\n" +
        "            &emsp;&emsp;&emsp;&emsp;<br>\r\n" +
        "            &emsp;&emsp;&emsp;&emsp;数字，具体某个数值可选<br>\r\n" +
        "            &emsp;&emsp;&emsp;&emsp;<br>\r\n" +
        "            &emsp;&emsp;&emsp;&emsp;逗号多选，逗号分隔的多个数字或区间可选<br><br>\r\n" +
        "            &emsp;&emsp;例如：[<span class=\"text-info\">0 0 2 * * 1-5</span>] 每个周一到周五的凌晨2点<br>\r\n" +
        "            &emsp;&emsp;例如：[<span class=\"text-info\">0 30 2 * * *</span>] 每日的凌晨2点30分<br>\r\n" +
        "            &emsp;&emsp;例如：[<span class=\"text-info\">0 0 12,18,20 * * *</span>] 每日12点、18点、20点<br>\r\n" +
        "            &emsp;&emsp;在线生成：<a href=\"https://cron.ciding.cc/\" target=\"_blank\">点我</a><br></p></div>";
}
