/*
 * Blazor layout that builds the side menu for the signed-in user and offers password change,
 * software restart, host reboot, power-off and upgrade actions. On initialization it sends
 * unauthenticated sessions to /Login and reads the UserData claim into UserInfo. It also
 * subscribes to Global.OnHasNewVersion, and Dispose removes that subscription. Restart, Reboot and
 * Poweroff each first send a reboot command to every device in Engine.CallDeviceDIC, wait one
 * second, then act on the host.
 */
using BootstrapBlazor.Components;
using CCVoice.Server.Components.Childs;
using CCVoice.Server.Entitys;
using CCVoice.Server.Tools;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Routing;
using Newtonsoft.Json;
using System.Security.Claims;
using CCVoice.Server.Engines;
using CCVoiceComm.Entitys;

namespace CCVoice.Server.Components.Layout;

public sealed partial class MainLayout : LayoutComponentBase, IDisposable
{
    private List<MenuItem> Menus { get; set; }
    public LoginDataBase UserInfo { get; set; }
    [Inject]
    private DialogService DialogService { get; set; }
    [Inject]
    private ToastService ToastService { get; set; }
    [Inject]
    private SwalService SwalService { get; set; }
    [Inject]
    private MessageService MessageService { get; set; }

    /// <summary>
    /// Only the root entry uses NavLinkMatch.All, so "/" is not highlighted on every page; the
    /// settings entry keeps the default prefix match.
    /// </summary>
    private List<MenuItem> GetIconSideMenuItems() =>
    [
        new MenuItem { Text = "设备列表", Icon = "fa fa-fw fas fa-kaaba", Url="/", Match = NavLinkMatch.All},
        new MenuItem { Text = "短信息",Icon = "fa fa-fw fas fa-comment-sms",Items = new List<MenuItem>
        {
            new(){Text="收件箱",Icon = "fa fa-fw fas fa-envelope-open", Url="/MsgBox/InBox", Match = NavLinkMatch.All},
        }},
        new MenuItem { Text = "系统设置", Icon = "fa fa-fw fas fa-gear", Url="/SystemOption"},
        
    ];
    private async Task ChangePassword()
    {
        await DialogService.Show(new DialogOption
        {
            Title = "修改密码",
            ShowFooter = false,
            Size = Size.Medium,
            Component = BootstrapDynamicComponent.CreateComponent<ChangePassword>(),
        });
    }
    private async Task Restart()
    {
        // Devices are told to reboot before the host software restarts, and the one-second delay
        // separates the device command from the host call.
        Engine.Device_RebootDevice(Engine.CallDeviceDIC.Select(J => J.Value.Device).ToList());
        await Task.Delay(1000);
        await Engine.RestartSoft();
    }
    private async Task Reboot()
    {
        Engine.Device_RebootDevice(Engine.CallDeviceDIC.Select(J => J.Value.Device).ToList());
        await Task.Delay(1000);
        await Engine.Reboot();
    }
    private async Task Poweroff()
    {
        var Option = new SwalOption()
        {
            Title = "确认", Content = "确认关闭此主机吗？关闭后需手动打开电源开机！", Category = SwalCategory.Error
        };
        // Only power-off asks for confirmation; when the dialog is cancelled, an info message is
        // shown and neither devices nor host are touched.
        var IsConfirm = await SwalService.ShowModal(Option);
        if (!IsConfirm)
        {
            await MessageService.Show(new MessageOption()
            {
                Content = "操作已取消", Icon = "fa-solid fa-circle-info", Color = Color.Info
            });
            return;
        }
        Engine.Device_RebootDevice(Engine.CallDeviceDIC.Select(J => J.Value.Device).ToList());
        await Task.Delay(1000);
        await Engine.Poweroff();
    }

    private async Task Upgrade()
    {
        await Engine.Upgrade();
    }
    
    /// <summary>
    /// The New argument is unused; the version text comes from Global.NewVersionInfo, and nothing
    /// is shown when that is null.
    /// </summary>
    private void NotifyNewVersion(AppUpgradeInfo New)
    {
        if (Global.NewVersionInfo is not null)
        {
            // InvokeAsync runs the toast and re-render on this component's dispatcher, because the
            // event can be raised outside its render context.
            this.InvokeAsync(() =>
            {
                //1->新增提示
                ToastService.Success("新版本", $"发现新版本{Global.NewVersionInfo?.NewVersionStr}，请在上方标题栏中点击升级。", false);
                //2->刷新页面
                this.StateHasChanged();
            });
        }
    }
    public void Dispose()
    {
        // Global's event is static, so without this removal it would keep this layout alive and
        // keep calling it after it is gone.
        Global.OnHasNewVersion -= NotifyNewVersion;
        GC.SuppressFinalize(this);
    }
}

public partial class MainLayout
{
    [CascadingParameter] private Task<AuthenticationState> AuthenticationState { get; set; }

    [Inject]
    private NavigationManager Navigation { get; set; }
    protected override void OnInitialized()
    {
        base.OnInitialized();
        // forceLoad true makes a full page load, and returning here skips the version
        // subscription.
        if (!Global.IsAuthed)
        {
            Navigation.NavigateTo("/Login", true);
            return;
        }
        // Only the Global.ClaimName authentication type is accepted; any other identity leaves UserInfo
        // and Menus null.
        if (AuthenticationState.Result.User.Identity is ClaimsIdentity claimsIdentity && claimsIdentity.IsAuthenticated && claimsIdentity.AuthenticationType is Global.ClaimName)
        {
            // The UserData claim holds a LoginDataBase serialized as JSON.
            var claim = claimsIdentity.Claims.Where(J => J.Type == ClaimTypes.UserData).FirstOrDefault();
            if (claim is not null)
            {
                UserInfo = JsonConvert.DeserializeObject<LoginDataBase>(claim.Value);
                Menus = GetIconSideMenuItems();
            }
            else
            {
                // An authenticated identity without a UserData claim is sent through the logout
                // endpoint with a full page load.
                Navigation.NavigateTo("/api/Logout", true);
            }
        }
        // Removing the handler before adding it keeps a single subscription when OnInitialized
        // runs more than once on the same instance.
        Global.OnHasNewVersion -= NotifyNewVersion;
        Global.OnHasNewVersion += NotifyNewVersion;
    }
}
