/*
 * Login form models: LoginDataBase requires a password through data annotations, and LoginData
 * adds client IP, keys and login time.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace CCVoice.Server.Entitys
{
    public class LoginDataBase
    {
        /// <summary>
        /// The {0} in the error message is filled with this display name.
        /// </summary>
        [DisplayName("密码")]
        [Required(ErrorMessage = "请输入{0}")]
        public string Password { get; set; }
    }

    public class LoginData : LoginDataBase
    {
        public string IP { get; set; }
        public string Keys { get; set; }
        public DateTimeOffset LoginTime { get; set; }
    }
}
