// Stand-in part: see Program.cs. The update server: the newest version is the setting UpdateVersion
// (default 0.0.0: nothing newer), its package the files under the folder UpdateFolder, zipped.
using System.IO.Compression;

public static class Update
{
    public static void Map(WebApplication app)
    {
        var version = app.Configuration["UpdateVersion"] ?? "0.0.0";
        var folder = app.Configuration["UpdateFolder"];
        app.MapGet("/api/Upgrade", () => Results.Json(new { NewVersionStr = version, FileSize = Package(folder).Length, Url = "Upgrade/Package" }));
        app.MapGet("/api/Upgrade/Package", () => Results.File(Package(folder), "application/zip"));
    }

    static byte[] Package(string folder)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
        {
            if (Directory.Exists(folder))
                foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Order())
                    zip.CreateEntryFromFile(file, Path.GetRelativePath(folder, file));
        }
        return ms.ToArray();
    }
}
