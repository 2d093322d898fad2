// Stand-in part: see Program.cs.
public static class Accounts
{
    public static void Map(WebApplication app)
    {
    }
}
