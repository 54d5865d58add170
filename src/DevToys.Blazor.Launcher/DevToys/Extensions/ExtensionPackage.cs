/*
 * Validates an add-on ZIP package and its manifest, then unpacks it into a new staging directory.
 * The ExtensionArchive constructor checks every entry's path, type and declared size, and checks
 * that files and directories do not clash. It then parses manifest.json, rejects duplicate JSON
 * fields and applies the ExtensionContract rules. The archive stays open so that ExtractAsync can
 * later copy the same validated entries, with size and link checks repeated on disk.
 * ExtensionContract holds the shared limits, path rules, version comparison and link detection.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DevToys.Extensions;

public sealed class ExtensionArchive : IDisposable
{
    /// <summary>
    /// Kept open from construction until Dispose, because ExtractAsync reads entries from it.
    /// </summary>
    private readonly ZipArchive _archive;
    public ExtensionManifest Manifest { get; }
    /// <summary>
    /// Holds every non-directory entry path, sorted ordinally, not only executables.
    /// </summary>
    public IReadOnlyList<string> ProgramFiles { get; }

    public ExtensionArchive(string path)
    {
        // Checks the file size before opening the archive, so an oversized package is never
        // parsed.
        if (new FileInfo(path).Length > ExtensionContract.MaxPackageSize) throw new InvalidDataException("扩展 ZIP 超过 256 MiB。");
        _archive = ZipFile.OpenRead(path);
        try
        {
            if (_archive.Entries.Count is > ExtensionContract.MaxEntries or 0) throw new InvalidDataException("ZIP 为空或条目数超过 10000。");
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var programs = new HashSet<string>(StringComparer.Ordinal);
            var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long unpacked = 0;
            foreach (var entry in _archive.Entries)
            {
                // Drops trailing slashes so a directory entry such as "app/bin/" is checked and
                // stored as "app/bin".
                var entryPath = entry.FullName.TrimEnd('/');
                ExtensionContract.ValidatePath(entryPath);
                if (!paths.Add(entryPath)) throw new InvalidDataException("ZIP 包含重复或大小写冲突的路径。");
                // Reads the file-type bits of the Unix mode in the upper 16 attribute bits. Only 0
                // (no Unix mode), 0x4000 (directory) and 0x8000 (regular file) pass, and the low
                // word holds the Windows attributes, where a reparse point fails.
                int mode = (entry.ExternalAttributes >> 16) & 0xF000;
                if ((entry.ExternalAttributes & (int)FileAttributes.ReparsePoint) != 0 || mode is not (0 or 0x4000 or 0x8000))
                    throw new InvalidDataException("ZIP 包含不支持的链接或特殊文件。");
                if ((mode == 0x4000 && !entry.FullName.EndsWith('/')) || (mode == 0x8000 && entry.FullName.EndsWith('/')))
                    throw new InvalidDataException("ZIP 文件和目录标记不一致。");
                // Sums declared uncompressed lengths, and checked throws OverflowException on
                // overflow. ExtractAsync later checks that the real content matches these declared
                // lengths.
                unpacked = checked(unpacked + entry.Length);
                if (unpacked > ExtensionContract.MaxUnpackedSize) throw new InvalidDataException("解包后超过 1 GiB。");
                if (entry.FullName.EndsWith('/')) directories.Add(entryPath); else programs.Add(entryPath);
                string parent = entryPath;
                // Records every ancestor as an implied directory. For example, "app/bin/tool.exe"
                // adds "app/bin" and "app".
                while (parent.Contains('/')) { parent = parent[..parent.LastIndexOf('/')]; directories.Add(parent); }
            }
            // Rejects a file whose path is also a directory, explicit or implied. For example, a
            // file "app/bin" conflicts with "app/bin/x.dll".
            if (programs.Any(directories.Contains)) throw new InvalidDataException("ZIP 存在文件与目录冲突。");
            var manifestEntry = _archive.GetEntry("manifest.json") ?? throw new InvalidDataException("ZIP 根目录缺少 manifest.json。");
            if (manifestEntry.Length > 65536) throw new InvalidDataException("清单超过 64 KiB。");
            using var stream = manifestEntry.Open();
            using var document = JsonDocument.Parse(stream);
            // Runs before deserialization so that a manifest with repeated fields is rejected
            // instead of being resolved silently.
            ValidateJson(document.RootElement);
            // The ?? catches a manifest whose JSON is the literal null.
            Manifest = document.RootElement.Deserialize<ExtensionManifest>(ExtensionContract.Json) ?? throw new InvalidDataException("扩展清单为空。");
            ExtensionContract.ValidateManifest(Manifest);
            if (!programs.Contains(Manifest.EntryPoint)) throw new InvalidDataException("启动 EXE 不存在或大小写不匹配。");
            // Rejects any packaged file that equals, contains or sits inside a preserve path, so
            // the package never ships files where user data is kept.
            foreach (var file in programs)
                if (Manifest.PreserveData.Paths.Any(data => ExtensionContract.ContainsPath(data, file) || ExtensionContract.ContainsPath(file, data)))
                    throw new InvalidDataException("扩展包包含用户数据位置的文件或路径冲突。");
            ProgramFiles = programs.Order(StringComparer.Ordinal).ToArray();
        }
        catch { _archive.Dispose(); throw; }
    }

    /// <summary>
    /// Requires a fresh destination: it refuses to run if anything already exists at that path, and
    /// creates the directory itself.
    /// </summary>
    public async Task ExtractAsync(string directory, CancellationToken cancellationToken)
    {
        if (Directory.Exists(directory) || File.Exists(directory)) throw new IOException("安装暂存目录已存在，未覆盖。");
        // Runs before CreateDirectory, because EnsureNoLinks skips path components that do not
        // exist yet.
        ExtensionContract.EnsureNoLinks(directory);
        Directory.CreateDirectory(directory);
        foreach (var entry in _archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string destination = Path.GetFullPath(Path.Combine(directory, entry.FullName));
            // Appends a separator to the root, so a sibling such as "stage2" does not pass as
            // inside "stage".
            if (!destination.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("解包路径超出安装目录。");
            ExtensionContract.EnsureNoLinks(destination);
            if (entry.FullName.EndsWith('/')) Directory.CreateDirectory(destination);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                await using var source = entry.Open();
                // CreateNew fails if the file already exists, so no entry can overwrite another.
                await using var target = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                var buffer = new byte[81920]; long copied = 0; int block;
                while ((block = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    copied += block;
                    if (copied > entry.Length) throw new InvalidDataException("ZIP 内容大小超出声明。");
                    await target.WriteAsync(buffer.AsMemory(0, block), cancellationToken);
                }
                if (copied != entry.Length) throw new InvalidDataException("ZIP 内容不完整。");
            }
        }
    }

    /// <summary>
    /// Walks objects and arrays recursively, so duplicate property names are caught at any depth,
    /// and compares names ignoring case, as the case-insensitive deserialization binds them.
    /// </summary>
    private static void ValidateJson(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in element.EnumerateObject()) { if (!names.Add(property.Name)) throw new InvalidDataException("清单包含重复字段。"); ValidateJson(property.Value); }
        }
        else if (element.ValueKind == JsonValueKind.Array) foreach (var value in element.EnumerateArray()) ValidateJson(value);
    }

    public void Dispose() => _archive.Dispose();
}

public sealed record PreserveData(string[] Files, string[] Directories)
{
    /// <summary>
    /// Returns a new instance with two empty arrays on each access.
    /// </summary>
    public static PreserveData Empty => new([], []);

    /// <summary>
    /// Excluded from JSON so only files and directories are serialized. Paths lists files first,
    /// then directories.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IEnumerable<string> Paths => Files.Concat(Directories);
}

/// <summary>
/// Property names bind through ExtensionContract.Json, which uses the web defaults (camelCase,
/// case-insensitive).
/// </summary>
public sealed record ExtensionManifest(int SchemaVersion, string Id, string Name, string Version, string Platform, string EntryPoint, string WorkingDirectory, string[] Arguments, PreserveData PreserveData);

public static class ExtensionContract
{
    /// <summary>
    /// 256 MiB for the package file, 1 GiB total declared unpacked size, 10,000 entries.
    /// </summary>
    public const long MaxPackageSize = 268_435_456;
    public const long MaxUnpackedSize = 1_073_741_824;
    public const int MaxEntries = 10_000;
    /// <summary>
    /// Requires lowercase alphanumeric segments joined by single "." or "-". "json.tools-2" passes,
    /// while "a..b" and "-a" fail. \z also rejects a trailing newline.
    /// </summary>
    private static readonly Regex IdPattern = new("\\A[a-z0-9]+(?:[.-][a-z0-9]+)*\\z");
    private static readonly Regex VersionPattern = new("\\A(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)\\z");
    /// <summary>
    /// Matches a device name alone or followed by a dot, so "nul.txt" and "COM1" match but
    /// "console" does not.
    /// </summary>
    private static readonly Regex ReservedName = new("\\A(con|prn|aux|nul|com[1-9]|lpt[1-9])(?:\\.|\\z)", RegexOptions.IgnoreCase);
    /// <summary>
    /// Extensions that preserve paths may not declare.
    /// </summary>
    private static readonly HashSet<string> ProgramSuffixes = new(StringComparer.OrdinalIgnoreCase) { ".exe", ".dll", ".com", ".sys", ".ocx", ".msi", ".bat", ".cmd", ".ps1", ".vbs", ".js" };
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static void ValidateIdentity(string? id)
    {
        // "con" fits IdPattern but is still rejected by ReservedName.
        if (string.IsNullOrEmpty(id) || id.Length > 100 || !IdPattern.IsMatch(id) || ReservedName.IsMatch(id))
            throw new InvalidDataException("扩展 ID 格式无效，或使用了 Windows 保留名称。");
    }

    public static void ValidateVersion(string? version)
    {
        if (string.IsNullOrEmpty(version) || version.Length > 128 || !VersionPattern.IsMatch(version))
            throw new InvalidDataException("版本号须为 X.Y.Z 三段非负整数，不带前导零或后缀。");
    }

    /// <summary>
    /// Compares by digit count first, then ordinally, which is correct because leading zeros are
    /// rejected and works for parts beyond int range. For "1.10.0" against "1.9.0", the second
    /// parts have lengths 2 and 1, so the result is positive. CompareOrdinal can return any
    /// magnitude, so callers should test only the sign.
    /// </summary>
    public static int CompareVersions(string left, string right)
    {
        ValidateVersion(left); ValidateVersion(right);
        var leftParts = left.Split('.'); var rightParts = right.Split('.');
        for (int i = 0; i < 3; i++)
        {
            int digits = leftParts[i].Length.CompareTo(rightParts[i].Length);
            if (digits == 0) digits = string.CompareOrdinal(leftParts[i], rightParts[i]);
            if (digits != 0) return digits;
        }
        return 0;
    }

    public static void ValidatePath(string? path)
    {
        // Empty segments are rejected, which covers leading, trailing and doubled slashes. Root
        // entries may only be manifest.json or under app.
        if (string.IsNullOrEmpty(path) || path.Contains('\\') || path.Length > 240)
            throw new InvalidDataException("包内路径须为不超过 240 字符、使用 / 分隔的相对路径。");
        if (path.Split('/').Any(part => part.Length == 0 || part is "." or ".." || part.EndsWith(' ') || part.EndsWith('.') ||
                part.Any(c => char.IsControl(c) || "<>:\"|?*".Contains(c)) || ReservedName.IsMatch(part)))
        {
            throw new InvalidDataException("包内路径不受支持：" + path);
        }
        if (path != "manifest.json" && path != "app" && !path.StartsWith("app/", StringComparison.Ordinal))
            throw new InvalidDataException("包根目录仅允许 manifest.json 和 app/。");
    }

    /// <summary>
    /// Case-insensitive segment-wise containment. "app/data" contains "app/data" and "app/data/x"
    /// but not "app/database".
    /// </summary>
    public static bool ContainsPath(string directory, string path)
        => path.Equals(directory, StringComparison.OrdinalIgnoreCase) ||
           path.StartsWith(directory + '/', StringComparison.OrdinalIgnoreCase);

    public static void ValidatePreserve(PreserveData data)
    {
        // The 200-rule cap also bounds the pairwise check below to at most 19,900 comparisons.
        if (data is null || data.Files is null || data.Directories is null || data.Paths.Count() > 200)
            throw new InvalidDataException("preserveData 必须包含 files、directories 数组，总规则数不超过 200。");
        var paths = data.Paths.ToArray();
        foreach (var path in paths)
        {
            ValidatePath(path);
            // Path.GetExtension keeps case, such as ".EXE", and the set ignores case.
            if (!path.StartsWith("app/", StringComparison.Ordinal) || ProgramSuffixes.Contains(Path.GetExtension(path)))
                throw new InvalidDataException("数据保留路径必须在 app/ 内，且不能声明程序或脚本文件：" + path);
        }
        // Compares every pair in both directions, so duplicates and parent/child overlaps are
        // rejected whether they appear among files, directories or across both.
        for (int i = 0; i < paths.Length; i++)
            for (int j = i + 1; j < paths.Length; j++)
                if (ContainsPath(paths[i], paths[j]) || ContainsPath(paths[j], paths[i]))
                    throw new InvalidDataException("同一清单的数据保留路径不能重复或父子重叠。");
    }

    public static void ValidateManifest(ExtensionManifest manifest)
    {
        // Only schema version 2 is accepted.
        if (manifest.SchemaVersion != 2) throw new InvalidDataException("客户端只安装格式 v2；旧 v1 包须由作者重新打包，不能猜测用户数据位置。");
        ValidateIdentity(manifest.Id); ValidateVersion(manifest.Version);
        if (string.IsNullOrWhiteSpace(manifest.Name) || manifest.Name.Length > 100 || manifest.Name.Any(char.IsControl)) throw new InvalidDataException("扩展名称须为 1 至 100 字符且不含控制字符。");
        if (manifest.Platform is not ("windows-x64" or "windows-x86" or "windows-arm64")) throw new InvalidDataException("不支持的扩展架构。");
        // Runs first so that a null or empty EntryPoint throws here, before the string calls
        // below.
        ValidatePath(manifest.EntryPoint); ValidatePath(manifest.WorkingDirectory);
        // The working directory must equal the entry point's folder. For example,
        // "app/bin/tool.exe" requires "app/bin". The slice runs only after the app/ check, so a
        // '/' is present.
        if (!manifest.EntryPoint.StartsWith("app/", StringComparison.Ordinal) || !manifest.EntryPoint.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
            manifest.WorkingDirectory != manifest.EntryPoint[..manifest.EntryPoint.LastIndexOf('/')])
            throw new InvalidDataException("启动入口须为 app/ 内的 EXE，工作目录须为入口所在目录。");
        if (manifest.Arguments is null || manifest.Arguments.Any(a => a is null || a.Contains('\0')))
            throw new InvalidDataException("arguments 须为不含空字符的字符串数组。");
        ValidatePreserve(manifest.PreserveData);
        if (manifest.PreserveData.Paths.Any(path => ContainsPath(path, manifest.EntryPoint)))
            throw new InvalidDataException("启动入口不能位于用户数据保留范围内。");
    }

    /// <summary>
    /// Walks from the full path up to the root and rejects any existing component marked as a
    /// reparse point. GetDirectoryName returns null at the root, which ends the loop.
    /// </summary>
    public static void EnsureNoLinks(string path)
    {
        for (string? current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
            if (Path.Exists(current) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("不支持符号链接或目录联接：" + current);
    }
}
