// Stand-in part: see Program.cs. The SIP account API: GET /api/GetSip?imei=<IMEI> answers the module's account.
public static class Accounts
{
    public static void Map(WebApplication app)
    {
        // Account "8" + the IMEI's last four digits, password "1234", on the SIP server named by
        // --SipServer (default 127.0.0.1:5070); numbers partly as strings, as the real API sends them.
        app.MapGet("/api/GetSip", (string imei, IConfiguration config) => imei is not { Length: >= 4 }
            ? Results.Json(new { statusCode = "404" })
            : Results.Json(new
            {
                sipRealm = config["SipServer"] ?? "127.0.0.1:5070",
                ipPort = config["SipServer"] ?? "127.0.0.1:5070",
                sipPhone = "8" + imei[^4..],
                pwd = "1234",
                localPort = 5060,
                isRegster = 1,
                notReversal = "0",
                statusCode = "200",
            }));
    }
}
