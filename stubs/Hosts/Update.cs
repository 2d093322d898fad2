// Stand-in part: see Program.cs.
public static class Update
{
    public static void Map(WebApplication app)
    {
    }
}
