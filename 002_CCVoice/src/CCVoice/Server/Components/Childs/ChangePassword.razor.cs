/*
 * Renders a three-field password change form inside a ValidateForm whose model is the component
 * itself. On a valid submit it first checks that the new and repeated passwords match. It then
 * hashes the old password with Global.PasswordPrefix, upper-cases the result and compares it with
 * the value from Tools.Tools.GetPass. If they match, it writes the new hash to Global.AccountPath.
 * Field errors go through the captured form reference VF, and after a successful write the
 * cascaded OnCloseAsync runs before the success message.
 */
using BootstrapBlazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;

namespace CCVoice.Server.Components.Childs
{
    public class ChangePassword : ComponentBase
    {
        /// <summary>
        /// The Required attributes are checked by ValidateForm because Model is this component;
        /// each field is located through its ValueExpression.
        /// </summary>
        [DisplayName("旧密码")]
        [Required(ErrorMessage = "此项为必填项")]
        private string OldPass { get; set; }

        [DisplayName("新密码")]
        [Required(ErrorMessage = "此项为必填项")]
        public string NewPass { get; set; }

        [DisplayName("重复新密码")]
        [Required(ErrorMessage = "此项为必填项")]
        public string RepeatPass { get; set; }

        /// <summary>
        /// Comes from an ancestor component and stays null if none provides it; Save awaits it
        /// after a successful write.
        /// </summary>
        [CascadingParameter]
        private Func<Task> OnCloseAsync { get; set; }

        [Inject]
        [NotNull]
        private NavigationManager Navigation { get; set; }

        [Inject]
        [NotNull]
        private MessageService MessageService { get; set; }

        private ValidateForm VF { get; set; }

        /// <summary>
        /// Counts wrong old passwords for this component instance only; a correct entry never
        /// resets it.
        /// </summary>
        int WrongPassCount = 0;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The sequence numbers are fixed literals per call site so Blazor's diff can match
            // frames between renders; they must stay unique and in order when inputs are added.
            builder.OpenComponent<ValidateForm>(0);
            builder.AddComponentParameter(1, "Model", this);
            // Fires only after the Required checks pass, so Save can assume all three strings are
            // non-empty.
            builder.AddComponentParameter(2, "OnValidSubmit", new Func<EditContext, Task>(Save));
            builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(form =>
            {
                form.OpenComponent<BootstrapPassword>(4);
                form.AddAttribute(5, "class", "mb-2");
                form.AddComponentParameter(6, "PlaceHolder", "请输入旧密码 ...");
                form.AddComponentParameter(7, "Value", OldPass);
                form.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { OldPass = value; }));
                // The expression gives the input and the form a field identifier, so Required
                // messages and SetError calls keyed by property name land on this input.
                form.AddComponentParameter(9, "ValueExpression", (Expression<Func<string>>)(() => OldPass));
                form.CloseComponent();
                form.AddMarkupContent(10, "\r\n    ");

                form.OpenComponent<BootstrapPassword>(11);
                form.AddAttribute(12, "class", "mb-2");
                form.AddComponentParameter(13, "PlaceHolder", "请输入新密码 ...");
                form.AddComponentParameter(14, "Value", NewPass);
                form.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { NewPass = value; }));
                form.AddComponentParameter(16, "ValueExpression", (Expression<Func<string>>)(() => NewPass));
                form.CloseComponent();
                form.AddMarkupContent(17, "\r\n    ");

                form.OpenComponent<BootstrapPassword>(18);
                form.AddComponentParameter(19, "PlaceHolder", "请再次输入新密码 ...");
                form.AddComponentParameter(20, "Value", RepeatPass);
                form.AddComponentParameter(21, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { RepeatPass = value; }));
                form.AddComponentParameter(22, "ValueExpression", (Expression<Func<string>>)(() => RepeatPass));
                form.CloseComponent();
                form.AddMarkupContent(23, "\r\n    ");

                form.OpenElement(24, "div");
                form.AddAttribute(25, "class", "mt-3 d-flex justify-content-end");
                form.OpenComponent<Button>(26);
                form.AddComponentParameter(27, "ButtonType", ButtonType.Submit);
                form.AddComponentParameter(28, "Icon", "fa-solid fa-floppy-disk");
                form.AddComponentParameter(29, "Text", "保存");
                form.CloseComponent();
                form.CloseElement();
            }));
            // Assigned during rendering, so VF exists before any submit can reach Save.
            builder.AddComponentReferenceCapture(30, component => VF = (ValidateForm)component);
            builder.CloseComponent();
        }

        async Task Save(EditContext EC)
        {
            // The mismatch is checked before hashing, so a typo in the repeat field never counts
            // as a wrong old password.
            if(NewPass!= RepeatPass)
            {
                VF.SetError(nameof(RepeatPass), "密码不一致");
                return;
            }
            var md5 = Tools.Tools.GetPass();
            if(CommTools.EncryptTools.GetMD5Code(OldPass, Tools.Global.PasswordPrefix).ToUpper() != md5)
            {
                VF.SetError(nameof(OldPass), "旧密码错误");
                WrongPassCount++;
                // With the counter starting at 0, the sixth wrong entry makes it 6 and forces a
                // full page load of the logout endpoint.
                if(WrongPassCount>5)
                {
                    Navigation.NavigateTo("/api/Logout",true);
                }
                return;
            }
            try
            {
                // RepeatPass equals NewPass at this point; the prefixed hash replaces the file
                // contents.
                File.WriteAllText(Tools.Global.AccountPath, CommTools.EncryptTools.GetMD5Code(RepeatPass, Tools.Global.PasswordPrefix));
            }
            catch(Exception ex)
            {
                // On a write failure the dialog stays open and the exception text is shown.
                await MessageService.Show(new MessageOption()
                {
                    Content = "密码修改失败：" + ex.Message,
                    Icon = "fa-solid fa-circle-check",
                    Color = Color.Danger
                });
                return;
            }
            // The dialog closes before the success message appears.
            await OnCloseAsync();
            await MessageService.Show(new MessageOption()
            {
                Content = "密码修改成功",
                Icon = "fa-solid fa-circle-check",
                Color = Color.Success
            });
        }
    }
}
