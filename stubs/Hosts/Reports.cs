// Stand-in part: see Program.cs. The SMS report receiver: writes each posted message to the console.
public static class Reports
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/api/ReportMsg", async (HttpRequest request) =>
        {
            Console.WriteLine("SMS report: " + await new StreamReader(request.Body).ReadToEndAsync());
            return Results.Ok();
        });
    }
}
