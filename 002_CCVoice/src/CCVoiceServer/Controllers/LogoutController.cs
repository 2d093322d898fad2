/*
 * Signs out of the default authentication scheme, which clears the sign-in made at login, and then
 * sends the browser back to /Login.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;

namespace CCVoiceServer.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class LogoutController : ControllerBase
    {
        [HttpGet]
        public async Task<ActionResult> Get()
        {
            await HttpContext.SignOutAsync();   
            return Redirect("/Login");
        }
    }
}
