/*
 * Stand-in for the extension store server, which cannot be had here. It answers what StoreClient
 * asks under /tools/extension_store/api/ from one packages folder, read again on every request:
 * extension packages (*.zip, each with the manifest.json that ExtensionArchive checks, plus the
 * optional fields summary, category, description and notes) and toolbox releases named
 * PersonalToolbox-X.Y.Z-win-x64-Setup.exe (notes in a file of the same name plus .txt). Sizes and
 * SHA-256 values are computed from the files. The folder is the first argument, else the
 * TOOLBOX_STORE_PACKAGES environment variable; the address and certificate come from the usual
 * ASP.NET Core settings (--urls, ASPNETCORE_Kestrel__Certificates__Default__Path).
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

// The folder argument is kept from the host's settings, which would read "/path" as a switch.
var folderArgument = args.FirstOrDefault(a => !a.StartsWith('-'));
var builder = WebApplication.CreateBuilder([.. args.Where(a => a != folderArgument)]);
var folder = Path.GetFullPath(folderArgument ?? Environment.GetEnvironmentVariable("TOOLBOX_STORE_PACKAGES") ?? "packages");
var app = builder.Build();
const string Api = "/tools/extension_store/api/";
var releaseName = new Regex(@"\APersonalToolbox-(\d+\.\d+\.\d+)-win-x64-Setup\.exe\z");

// Every extension package in the folder; a package whose manifest cannot be read is skipped.
List<Package> Packages()
{
    var list = new List<Package>();
    if (!Directory.Exists(folder)) return list;
    foreach (var path in Directory.GetFiles(folder, "*.zip"))
    {
        try
        {
            using var zip = ZipFile.OpenRead(path);
            using var stream = zip.GetEntry("manifest.json")!.Open();
            var m = JsonDocument.Parse(stream).RootElement;
            string Text(string name) => m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
            list.Add(new(path, Text("id"), Text("name"), Text("version"), Text("platform"), Text("summary"), Text("category"), Text("description"), Text("notes")));
        }
        catch (Exception e) when (e is IOException or InvalidDataException or JsonException or NullReferenceException) { }
    }
    return list;
}

// The highest version of each platform is that platform's current version.
object Version(Package p)
{
    var file = new FileInfo(p.Path); var (size, sha) = Measure(p.Path);
    return new
    {
        id = BitConverter.ToInt64(Convert.FromHexString(sha), 0) & 0x7FFF_FFFF_FFFF | 1, extension_id = p.Id, version = p.Version, platform = p.Platform, size, sha256 = sha,
        notes = p.Notes, published_at = new DateTimeOffset(file.LastWriteTimeUtc), is_current = true, download_url = DownloadUrl(file.Name), schema_version = 2,
    };
}
List<Package> Current(IEnumerable<Package> versions) =>
    versions.GroupBy(p => p.Platform).Select(g => g.MaxBy(p => System.Version.Parse(p.Version))!).ToList();
object Extension(IGrouping<string, Package> group)
{
    var latest = group.MaxBy(p => System.Version.Parse(p.Version))!;
    return new { id = group.Key, latest.Name, latest.Summary, latest.Category, icon_url = (string?)null, current_versions = Current(group).Select(Version).ToArray(), latest.Description };
}
string DownloadUrl(string name) => Api + "downloads/" + Uri.EscapeDataString(name);
IResult Ok(object data) => Results.Json(new { ok = true, data });
IResult Missing() => Results.Json(new { ok = false, data = (object?)null }, statusCode: 404);

app.MapGet(Api + "extensions", (string? platform, string? search, string? category, int? page, int? page_size) =>
{
    int number = Math.Max(page ?? 1, 1), size = Math.Clamp(page_size ?? 24, 1, 100);
    var found = Packages().Where(p => string.IsNullOrEmpty(platform) || p.Platform == platform).GroupBy(p => p.Id)
        .Where(g => string.IsNullOrEmpty(category) || g.Any(p => p.Category == category))
        .Where(g => string.IsNullOrEmpty(search) || g.Any(p => p.Id.Contains(search, StringComparison.OrdinalIgnoreCase) ||
            p.Name.Contains(search, StringComparison.OrdinalIgnoreCase) || p.Summary.Contains(search, StringComparison.OrdinalIgnoreCase)))
        .OrderBy(g => g.Key, StringComparer.Ordinal).ToList();
    return Ok(new { items = found.Skip((number - 1) * size).Take(size).Select(Extension).ToArray(), total = found.Count, page = number, page_size = size });
});
app.MapGet(Api + "categories", () =>
    Ok(new { items = Packages().Select(p => p.Category).Where(c => c.Length != 0).Distinct().Order(StringComparer.Ordinal).ToArray() }));
app.MapGet(Api + "extensions/{id}", (string id) =>
    Packages().Where(p => p.Id == id).GroupBy(p => p.Id).FirstOrDefault() is { } group ? Ok(Extension(group)) : Missing());
app.MapGet(Api + "extensions/{id}/current", (string id, string platform) =>
    Current(Packages().Where(p => p.Id == id && p.Platform == platform)).FirstOrDefault() is { } current ? Ok(Version(current)) : Missing());
app.MapGet(Api + "toolbox/latest", (string? platform) =>
{
    var latest = Directory.Exists(folder) ? Directory.GetFiles(folder).Select(Path.GetFileName).Where(n => releaseName.IsMatch(n!))
        .MaxBy(n => System.Version.Parse(releaseName.Match(n!).Groups[1].Value)) : null;
    if (latest is null) return Missing();
    var path = Path.Combine(folder, latest); var (size, sha) = Measure(path);
    return Ok(new { version = releaseName.Match(latest).Groups[1].Value, size, sha256 = sha, download_url = DownloadUrl(latest),
        notes = File.Exists(path + ".txt") ? File.ReadAllText(path + ".txt") : "" });
});
// Only a file directly in the folder is served: the name is compared with the folder's own list.
app.MapGet(Api + "downloads/{name}", (string name) =>
    Directory.Exists(folder) && Directory.GetFiles(folder).FirstOrDefault(f => Path.GetFileName(f) == name) is { } path
        ? Results.File(path, name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? "application/zip" : "application/octet-stream")
        : Missing());
app.Run();

static (long Size, string Sha256) Measure(string path)
{
    using var stream = File.OpenRead(path);
    return (stream.Length, Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant());
}

record Package(string Path, string Id, string Name, string Version, string Platform, string Summary, string Category, string Description, string Notes);
