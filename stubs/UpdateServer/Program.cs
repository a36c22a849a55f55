// Stand-in for the player update server behind the launcher's SERVER_PATH.
// From a player folder and a version it makes what the launcher reads and serves it over HTTP:
//   <prefix>uniplayer_version.json  {"version": <version>}
//   <prefix>Uniplayer.zip           the folder's files at the zip's root, with that uniplayer_version.json beside them
// Usage: dotnet run --project stubs/UpdateServer -- <player folder> <version> [prefix]
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Text;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: UpdateServer <player folder> <version> [prefix]");
    return 1;
}

string folder = Path.GetFullPath(args[0]);
string version = double.Parse(args[1], CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
string prefix = args.Length > 2 ? args[2] : "http://localhost:8080/Player_PC/";
string basePath = prefix.Substring(prefix.IndexOf('/', prefix.IndexOf("//") + 2));

byte[] versionJson = Encoding.UTF8.GetBytes("{\"version\": " + version + "}");

var zip = new MemoryStream();
using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
{
    foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
        archive.CreateEntryFromFile(file, Path.GetRelativePath(folder, file).Replace('\\', '/'));
    using (Stream entry = archive.CreateEntry("uniplayer_version.json").Open())
        entry.Write(versionJson);
}
byte[] zipBytes = zip.ToArray();

var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"Serving version {version} at {prefix}uniplayer_version.json");
Console.WriteLine($"Serving {folder} ({zipBytes.Length} bytes) at {prefix}Uniplayer.zip");

while (true)
{
    HttpListenerContext context = listener.GetContext();
    string path = context.Request.Url!.AbsolutePath;
    byte[]? body = context.Request.HttpMethod != "GET" ? null
        : path == basePath + "uniplayer_version.json" ? versionJson
        : path == basePath + "Uniplayer.zip" ? zipBytes
        : null;

    context.Response.StatusCode = body == null ? 404 : 200;
    Console.WriteLine($"{context.Request.HttpMethod} {path} {context.Response.StatusCode}");
    if (body != null)
    {
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body);
    }
    context.Response.Close();
}
