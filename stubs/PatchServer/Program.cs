// Stand-in for the patch web server, which is outside this project. Usage: PatchServer FOLDER [PORT]
// Writes a manifest.xml for each subfolder of FOLDER (launcher/, tdgame/) from the files under it,
// then serves FOLDER over HTTP on 127.0.0.1:PORT (default 8000) until it is stopped.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using Launcher.Model;

var root = Path.GetFullPath(args[0]);
var port = args.Length > 1 ? int.Parse(args[1]) : 8000;
foreach (var dir in Directory.GetDirectories(root))
{
    var manifestPath = Path.Combine(dir, "manifest.xml");
    var manifest = new Manifest();
    var allHashes = new StringBuilder();
    foreach (var path in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Where(p => p != manifestPath).Order(StringComparer.Ordinal))
    {
        var bytes = File.ReadAllBytes(path);
        var entry = new FileEntry
        {
            RelativePath = Path.GetRelativePath(dir, path).Replace(Path.DirectorySeparatorChar, '/'),
            Size = bytes.Length,
            HashMD5 = Convert.ToHexString(MD5.HashData(bytes))
        };
        manifest.Files.Add(entry);
        manifest.TotalSize += entry.Size;
        allHashes.Append(entry.RelativePath).Append(entry.HashMD5);
    }
    manifest.TotalHashMD5 = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(allHashes.ToString())));
    using (var stream = File.Create(manifestPath))
    {
        new XmlSerializer(typeof(Manifest)).Serialize(stream, manifest);
    }
    Console.WriteLine($"wrote {manifestPath} ({manifest.Files.Count} files)");
}

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"serving {root} on http://127.0.0.1:{port}/");
while (true)
{
    var context = listener.GetContext();
    var requested = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/');
    var filePath = Path.GetFullPath(Path.Combine(root, requested));
    if (filePath.StartsWith(root + Path.DirectorySeparatorChar) && File.Exists(filePath))
    {
        var bytes = File.ReadAllBytes(filePath);
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
    }
    else
    {
        context.Response.StatusCode = 404;
    }
    Console.WriteLine($"GET /{requested} {context.Response.StatusCode}");
    context.Response.Close();
}
