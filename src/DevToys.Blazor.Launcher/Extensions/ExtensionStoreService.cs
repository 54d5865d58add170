/*
 * Keeps a JSON registry of installed add-ons under an Extensions folder, installs the store's
 * current release for this machine's architecture, previews and performs removals, and starts
 * installed entry points. Every registry-changing or launching call takes the in-process
 * semaphore, then an exclusive lock file, then rereads the registry, so the cached state is never
 * trusted across calls. Changes go through WriteState, which replaces the registry file and the
 * cache together. Removal is two-step: RemoveAsync proceeds only if a fresh BuildRemoval still
 * matches the preview's file list and digest.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DevToys.Extensions;

namespace DevToys.Blazor.Launcher.Extensions;

public sealed class ExtensionStoreService : IExtensionStoreService, IDisposable
{
    /// <summary>
    /// Called by RequireStopped with the full path of each .exe under an extension folder; the
    /// constructor uses IsProgramRunning when none is passed.
    /// </summary>
    private readonly Func<string, bool> _isRunning;
    /// <summary>
    /// The default starts the process and disposes only the returned handle without waiting, so the
    /// launched tool runs on independently.
    /// </summary>
    private readonly Action<ProcessStartInfo> _start;

    public event EventHandler? Changed;

    public const string OfficialServerUrl = "https://store.example";
    public string ServerUrl { get; }
    public string Platform { get; }
    public string InstallationDirectory { get; }
    /// <summary>
    /// Reads the cached state, so it reflects the last read or write; entries uninstalled with
    /// their data kept (Installed false) are excluded.
    /// </summary>
    public IReadOnlyList<InstalledExtension> Installed => [.. _state.Extensions.Where(item => item.Installed)];
    /// <summary>
    /// Serialises operations inside this process; the FileShare.None lock file from Lock covers
    /// other processes using the same directory.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private StoreState _state;

    public ExtensionStoreService(
        string dataDirectory,
        Func<string, bool>? isRunning = null,
        Action<ProcessStartInfo>? start = null,
        string serverUrl = OfficialServerUrl)
    {
        ServerUrl = serverUrl;
        // Made absolute so the prefix check in ReadState compares full paths.
        InstallationDirectory = Path.GetFullPath(Path.Combine(dataDirectory, "Extensions"));
        ExtensionContract.EnsureNoLinks(InstallationDirectory);
        Directory.CreateDirectory(InstallationDirectory);
        // Only the OS architecture is mapped, and any other value makes construction fail;
        // Platform is sent to the store and must equal a version's Platform before install.
        Platform = RuntimeInformation.OSArchitecture switch
        {
            Architecture.X64 => "windows-x64",
            Architecture.X86 => "windows-x86",
            Architecture.Arm64 => "windows-arm64",
            _ => throw new PlatformNotSupportedException("扩展商店不支持当前系统架构。"),
        };
        // A corrupt or inconsistent registry throws here, so the service is never created over it.
        _state = ReadState();
        _isRunning = isRunning ?? IsProgramRunning;
        _start = start ?? (info => Process.Start(info)?.Dispose());
    }

    public async Task<RemovalPreview> PreviewRemovalAsync(string id, bool deleteData)
    {
        await _gate.WaitAsync();
        try
        {
            using (Lock())
            {
                // Reread under the lock because another process may have changed the registry
                // since the last read.
                _state = ReadState();
                return BuildRemoval(id, deleteData);
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Single throws unless exactly one installed entry has this id. The digest covers path, length
    /// and last-write ticks of every file, not just those to delete, plus the registry text, so any
    /// touched, added or removed file or any registry edit changes it.
    /// </summary>
    private RemovalPreview BuildRemoval(string id, bool deleteData)
    {
        InstalledExtension extension = _state.Extensions.Single(item => item.Id == id && item.Installed);
        RequireStopped(extension);
        string root = Path.Combine(InstallationDirectory, extension.Id);
        var all = ExtensionData.EnumerateFiles(root);
        // With deleteData false, files that Retain accepts are left out of the deletion list.
        string[] files = [.. all.Where(file => deleteData || !Retain(root, file, extension.PreservedData))];
        string fingerprint = string.Join("\n", all.Select(file => { var info = new FileInfo(file); return file + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks; })) + "\n" + File.ReadAllText(RegistryPath);
        string digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint)));
        return new(id, deleteData, files, digest);
    }

    public async Task RemoveAsync(RemovalPreview preview)
    {
        await _gate.WaitAsync();
        try
        {
            using (Lock()) {
                _state = ReadState();
                var latest = BuildRemoval(preview.Id, preview.DeleteData);
                // The list must match in content and order; on any mismatch nothing is deleted.
                if (latest.Fingerprint != preview.Fingerprint || !latest.Files.SequenceEqual(preview.Files)) throw new IOException("安装目录或记录已变化，请重新预览清理范围后确认。");
                // The pending flag is recorded before deleting, so if deletion stops partway
                // InstallAsync and LaunchAsync refuse this id, while a new preview and removal can
                // still run because BuildRemoval ignores the flag.
                WriteState(_state with { Extensions = [.. _state.Extensions.Select(item => item.Id == preview.Id ? item with { RemovalPending = true } : item)] });
                // Only files are deleted; folders remain.
                foreach (string file in latest.Files) { ExtensionContract.EnsureNoLinks(file); File.Delete(file); }
                // Without deleteData the entry stays with Installed false, so a later install
                // still finds it and copies the retained data from its Directory.
                if (preview.DeleteData) WriteState(_state with { Extensions = [.. _state.Extensions.Where(item => item.Id != preview.Id)] });
                else WriteState(_state with { Extensions = [.. _state.Extensions.Select(item => item.Id == preview.Id ? item with { Installed = false, RemovalPending = false } : item)] });
            }
        }
        finally { _gate.Release(); Changed?.Invoke(this, EventArgs.Empty); }
    }

    /// <summary>
    /// Only files under versions/&lt;folder&gt;/content/ qualify, and IsPreserved sees the part
    /// after content. Example: versions/2.0-ab/content/data/x.db splits into 5 parts and passes on
    /// data/x.db, while versions/2.0-ab/package.zip has 3 parts and is always deleted.
    /// </summary>
    private static bool Retain(string root, string fullPath, PreserveData data)
    {
        string[] parts = Path.GetRelativePath(root, fullPath).Replace('\\', '/').Split('/');
        return parts.Length >= 4 && parts[0] == "versions" && parts[2] == "content"
            && ExtensionData.IsPreserved(data, string.Join('/', parts.Skip(3)));
    }

    private string RegistryPath => Path.Combine(InstallationDirectory, "installed.json");

    /// <summary>
    /// A new client per call; each caller disposes it.
    /// </summary>
    private StoreClient Client() => new(ServerUrl);
    public async Task<StorePage> BrowseAsync(string? search, string? category, int page, CancellationToken cancellationToken)
    {
        using var client = Client();
        var result = await client.BrowseAsync(Platform, search, category, page, cancellationToken);
        // 响应仍来自不可信服务端：越界、null 或伪造资料在这里直接拒绝。
        if (result.Items is null || result.Total < 0 || result.Page < 1 || result.PageSize is < 1 or > 100)
            throw new InvalidDataException("商店列表响应格式无效。");
        // One invalid item rejects the whole page.
        foreach (var item in result.Items) ValidateExtension(item);
        return result;
    }

    public async Task<string[]> CategoriesAsync(CancellationToken cancellationToken)
    { using var client = Client(); var result = await client.CategoriesAsync(cancellationToken); if (result is null || result.Any(item => item is null || item.Length > 60)) throw new InvalidDataException("分类响应无效。"); return result; }
    public async Task<StoreExtension> DetailAsync(string id, CancellationToken cancellationToken)
    { using var client = Client(); var result = await client.DetailAsync(id, cancellationToken); ValidateExtension(result); if (result.Id != id) throw new InvalidDataException("服务端详情身份与请求不符。"); return result; }
    public async Task<StoreVersion> CurrentAsync(string id, CancellationToken cancellationToken)
    {
        using var client = Client();
        var result = await client.CurrentAsync(id, Platform, cancellationToken);
        StoreClient.ValidateVersion(result);
        // The response must be for this id, this machine's Platform and marked current.
        if (result.ExtensionId != id || result.Platform != Platform || !result.IsCurrent)
            throw new InvalidDataException("当前公开版本身份或架构不匹配。");
        return result;
    }
    /// <summary>
    /// Resolves relativeUrl against the server and returns its absolute form.
    /// </summary>
    public string AssetUrl(string relativeUrl) { using var client = Client(); return client.Resource(relativeUrl).AbsoluteUri; }

    public async Task InstallAsync(StoreExtension extension, StoreVersion version, IProgress<ExtensionProgress>? progress, CancellationToken cancellationToken)
    {
        // If cancelled while waiting, the exception leaves before the try, so the gate, never
        // acquired, is not released.
        await _gate.WaitAsync(cancellationToken);
        string? workspace = null;
        try
        {
            using (Lock())
            {
                _state = ReadState();
                ValidateExtension(extension);
                StoreClient.ValidateVersion(version);
                if (version.ExtensionId != extension.Id || version.Platform != Platform || !version.IsCurrent || version.SchemaVersion != 2)
                    throw new InvalidDataException("只能安装当前架构、格式 v2 的当前公开版本。");
                // An entry uninstalled with kept data also counts as old: the version check is
                // skipped for it, but its data is still merged and copied.
                InstalledExtension? old = _state.Extensions.SingleOrDefault(item => item.Id == extension.Id);
                if (old?.RemovalPending == true) throw new InvalidOperationException("该扩展存在未完成的卸载，请先在已安装中完成卸载。");
                // Equal or lower versions are refused; CompareVersions returns 0 or less for them.
                if (old?.Installed == true && ExtensionContract.CompareVersions(version.Version, old.Version) <= 0)
                    throw new InvalidOperationException("该版本不高于已安装版本，不自动降级或同版本覆盖。");
                if (old is not null) RequireStopped(old);
                // Each attempt gets a fresh GUID-suffixed folder, so a retry never reuses a
                // partial one and earlier version folders stay in place.
                workspace = Path.Combine(InstallationDirectory, extension.Id, "versions", version.Version + "-" + Guid.NewGuid().ToString("N"));
                ExtensionContract.EnsureNoLinks(workspace);
                Directory.CreateDirectory(workspace);
                string zip = Path.Combine(workspace, "package.zip");
                using (var client = Client()) await client.DownloadAsync(version, zip, progress, cancellationToken);
                string destination = Path.Combine(workspace, "content");
                InstalledExtension installed = await PrepareAsync(extension, version, zip, destination, old, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                // Checked again because a tool may have started during the slow download and
                // extraction.
                if (old is not null) RequireStopped(old);
                // This write is the switch point: the new entry replaces any entry with the same
                // id and is appended last.
                WriteState(_state with { Extensions = [.. _state.Extensions.Where(item => item.Id != extension.Id), installed] });
            }
        }
        catch (Exception ex) { throw new IOException(ex.Message + (workspace == null ? "" : "\n安装未切换；本次下载和暂存文件保留在：" + workspace), ex); }
        finally { _gate.Release(); }
        // Raised only after a successful install, unlike RemoveAsync.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Touches no registry. The package manifest must match the store record on id, version and
    /// platform; old and new preserve rules are merged and checked against the program files before
    /// extraction, then old data is copied into the new content folder.
    /// </summary>
    public static async Task<InstalledExtension> PrepareAsync(
        StoreExtension extension, StoreVersion version, string zip, string destination, InstalledExtension? old, CancellationToken token)
    {
        using var archive = new ExtensionArchive(zip);
        ExtensionManifest manifest = archive.Manifest;
        if (manifest.Id != extension.Id || manifest.Id != version.ExtensionId || manifest.Version != version.Version || manifest.Platform != version.Platform)
            throw new InvalidDataException("包内身份、版本或架构与公开版本记录不符。");
        var preserved = old is null ? manifest.PreserveData : ExtensionData.Merge(old.PreservedData, manifest.PreserveData);
        ExtensionData.ValidateAgainstProgram(preserved, archive.ProgramFiles);
        await archive.ExtractAsync(destination, token);
        if (old is not null) ExtensionData.Copy(old.Directory, destination, preserved);
        return new(manifest.Id, extension.Name, extension.Category, manifest.Version, manifest.Platform, destination, manifest, [.. archive.ProgramFiles], preserved, true, false);
    }

    public async Task LaunchAsync(string id)
    {
        await _gate.WaitAsync();
        try
        {
            using (Lock()) {
                _state = ReadState();
                var extension = _state.Extensions.Single(item => item.Id == id && item.Installed);
                if (extension.RemovalPending) throw new InvalidOperationException("该扩展正在卸载或卸载未完成，请先完成卸载。");
                // Entry point and working directory are both resolved against the installed
                // Directory from the manifest.
                string entry = ExtensionData.Resolve(extension.Directory, extension.Manifest.EntryPoint);
                if (!File.Exists(entry)) throw new FileNotFoundException("已安装的程序入口不存在，请检查扩展文件。", entry);
                var info = new ProcessStartInfo(entry) { UseShellExecute = false, WorkingDirectory = ExtensionData.Resolve(extension.Directory, extension.Manifest.WorkingDirectory) };
                // Each argument goes into ArgumentList as a separate item, so no manual quoting is
                // done.
                foreach (string argument in extension.Manifest.Arguments) info.ArgumentList.Add(argument);
                _start(info);
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// With FileShare.None a second opener gets an IOException instead of waiting; the caller
    /// disposes the stream to release it, and the file stays on disk.
    /// </summary>
    private FileStream Lock()
    {
        ExtensionContract.EnsureNoLinks(InstallationDirectory);
        return new(Path.Combine(InstallationDirectory, "operation.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>
    /// A missing registry means an empty one; any other content must parse and pass every check, or
    /// this throws without rewriting the file.
    /// </summary>
    private StoreState ReadState()
    {
        ExtensionContract.EnsureNoLinks(RegistryPath);
        if (!File.Exists(RegistryPath)) return new([]);
        var state = JsonSerializer.Deserialize<StoreState>(File.ReadAllText(RegistryPath), ExtensionContract.Json)
            ?? throw new InvalidDataException("扩展安装记录为空，未重置或覆盖。");
        if (state.Extensions is null) throw new InvalidDataException("扩展安装记录不完整。");
        // Ids are compared case-insensitively for duplicates.
        if (state.Extensions.Select(item => item.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != state.Extensions.Length)
            throw new InvalidDataException("扩展安装记录含重复身份。");
        foreach (InstalledExtension item in state.Extensions)
        {
            ExtensionContract.ValidateIdentity(item.Id);
            // The trailing separator stops an entry for id "tool" from pointing into a sibling
            // folder "tool2".
            string root = Path.Combine(InstallationDirectory, item.Id) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(item.Directory).StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("扩展安装记录指向管理目录之外。");
            ExtensionContract.EnsureNoLinks(item.Directory);
            ExtensionContract.ValidateManifest(item.Manifest);
            ExtensionContract.ValidatePreserve(item.PreservedData);
            if (item.Id != item.Manifest.Id || item.Version != item.Manifest.Version || item.Platform != item.Manifest.Platform)
                throw new InvalidDataException("扩展安装记录与清单不一致。");
            foreach (string file in item.ProgramFiles) ExtensionContract.ValidatePath(file);
        }
        return state;
    }

    /// <summary>
    /// Writes a uniquely named file with CreateNew, flushes it to disk and moves it over the
    /// registry, so readers see the old or new whole file; the cache changes only after the move
    /// succeeds.
    /// </summary>
    private void WriteState(StoreState state)
    {
        string temporary = RegistryPath + "." + Guid.NewGuid().ToString("N") + ".partial";
        using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, state, ExtensionContract.Json);
            stream.Flush(flushToDisk: true);
        }
        File.Move(temporary, RegistryPath, overwrite: true);
        _state = state;
    }

    private static void ValidateExtension(StoreExtension extension)
    {
        ExtensionContract.ValidateIdentity(extension.Id);
        if (string.IsNullOrWhiteSpace(extension.Name) || extension.CurrentVersions is null || extension.Category is null)
            throw new InvalidDataException("商店扩展资料不完整。");
        foreach (StoreVersion version in extension.CurrentVersions)
        {
            StoreClient.ValidateVersion(version);
            if (version.ExtensionId != extension.Id) throw new InvalidDataException("商店版本所属扩展不匹配。");
        }
    }

    /// <summary>
    /// Refuses rather than ending processes; checks each .exe that EnumerateFiles returns for the
    /// extension folder, including older version folders.
    /// </summary>
    private void RequireStopped(InstalledExtension extension)
    {
        foreach (string file in ExtensionData.EnumerateFiles(Path.Combine(InstallationDirectory, extension.Id)).Where(file => file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)))
        {
            if (_isRunning(file)) throw new InvalidOperationException("扩展程序仍在运行，请先关闭后重试；不会强制结束进程。");
        }
    }

    /// <summary>
    /// Looks up processes by bare name, then compares each main module path with the full path, so
    /// a same-named program elsewhere does not count; an unreadable path throws rather than
    /// guessing.
    /// </summary>
    private static bool IsProgramRunning(string executable)
    {
        string name = Path.GetFileNameWithoutExtension(executable);
        foreach (Process process in Process.GetProcessesByName(name))
        {
            using (process)
            {
                if (process.HasExited) continue;
                string? actual = process.MainModule?.FileName;
                if (actual is null) throw new IOException("无法核对同名程序的实际路径，请关闭该程序后重试。");
                if (actual.Equals(executable, StringComparison.OrdinalIgnoreCase)) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Only the semaphore needs disposing; lock streams are disposed per call.
    /// </summary>
    public void Dispose() => _gate.Dispose();
    /// <summary>
    /// The registry's on-disk shape: one array of entries.
    /// </summary>
    private sealed record StoreState(InstalledExtension[] Extensions);
}
