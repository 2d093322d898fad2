/*
 * Helpers for HTTP handling and the admin password. One works out a client address label from
 * server variables or the connection. The other returns the stored password hash, falling back to
 * a built-in default.
 */
using Microsoft.AspNetCore.Http;

namespace CCVoice.Server.Tools;

public static class Tools
{
    public static string GetUserIP(HttpContext Context)
    {
        try
        {
            string UserIP = string.Empty;
            // GetServerVariable returns null when the server offers no server-variable feature. In
            // that case the chain falls through to the connection's remote address.
            if (!string.IsNullOrWhiteSpace(Context.GetServerVariable("HTTP_VIA")))
            {
                UserIP = Context.GetServerVariable("HTTP_X_FORWARDED_FOR");
            }
            if (string.IsNullOrWhiteSpace(UserIP))
            {
                UserIP = Context.GetServerVariable("REMOTE_ADDR");
            }
            if (string.IsNullOrWhiteSpace(UserIP) && Context.Connection.RemoteIpAddress != null)
            {
                UserIP = Context.Connection.RemoteIpAddress.MapToIPv4().ToString();
            }
            if (string.IsNullOrWhiteSpace(UserIP))
            {
                // The same "unknow" label is returned for any exception below.
                UserIP = "unknow";
            }
            if ("::1" == UserIP)
            {
                UserIP = "localhost";
            }
            return UserIP;
        }
        catch (Exception)
        {
            return "unknow";
        }
    }

    public static string GetPass()
    {
        var Text = "<DEFAULT_PASSWORD_HASH>";
        // The default is kept when the account file is missing, blank or unreadable.
        if (Directory.Exists(Global.LoadConfPath) && File.Exists(Global.AccountPath))
        {
            try
            {
                var Stored = File.ReadAllText(Global.AccountPath);
                if (!string.IsNullOrWhiteSpace(Stored)) { Text = Stored; }
            }
            catch (Exception) { }
        }
        return Text;
    }
}
