/*
 * Exchanges a short-lived key for a cookie sign-in. The key must be present in Global.LoginBuffDic
 * and carry a login time less than 30 seconds old. On success the entry is removed and its login
 * data is stored as a claim for later requests. A missing, unknown or stale key redirects to
 * /Login.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using CCVoice.Server.Tools;
using CCVoice.Server.Entitys;
using Microsoft.AspNetCore.Mvc;

namespace CCVoiceServer.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class LoginController : ControllerBase
    {
        [HttpGet]
        public async Task<ActionResult> Get(string Keys = null)
        {
            var claims = new List<Claim>();
            LoginData loginData = new LoginData();
            if (Keys != null && Global.LoginBuffDic.TryGetValue(Keys, out var Buffered))
            {
                DateTimeOffset loginTime = Buffered.LoginTime;
                // Compares against UTC shifted by Global.DateTimeZoneOffset seconds; a key stored
                // 20 seconds earlier passes, one 31 seconds old redirects.
                DateTimeOffset now = DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset);
                if (loginTime > now.AddSeconds(-30))
                {
                    // Removing the entry lets each key sign in only once.
                    Global.LoginBuffDic.TryRemove(Keys, out loginData);
                }
                else
                {
                    return Redirect("/Login");
                }
            }
            else
            {
                return Redirect("/Login");
            }
            claims.Add(new Claim(ClaimTypes.Name, "Admin"));
            claims.Add(new Claim(ClaimTypes.Role, "Admin"));
            // The whole login data travels as JSON inside the principal.
            claims.Add(new Claim(ClaimTypes.UserData, Newtonsoft.Json.JsonConvert.SerializeObject(loginData)));
            await HttpContext.SignInAsync(new ClaimsPrincipal(new ClaimsIdentity(claims, Global.ClaimName)));                   
            return Redirect("/");
        }
    }
}
