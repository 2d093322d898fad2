// Stand-in for the licence server: it answers that it runs, and refuses every licence.
public static class Licence
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/api/RealKey", () => "Server Started");
        app.MapPost("/api/RealKey", () => Results.Json(new { Code = 1, Message = "licence refused: this is a stand-in", Data = (object)null }));
    }
}
