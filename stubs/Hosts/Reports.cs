// Stand-in part: see Program.cs.
public static class Reports
{
    public static void Map(WebApplication app)
    {
    }
}
