/*
 * Implements ILauncherService over LauncherStore and ProgramScanner. Every change works on a clone
 * of the configuration, saves the clone and only then replaces the in-memory copy, so a refused
 * save leaves both the file and the page as they were; Changed is raised after each change. The
 * Windows-only parts (pickers, startup shortcut, icons, docking on the UI thread, process start)
 * are handed in by the window, which keeps this file free of WPF and Windows Forms types. A timer
 * rescans every 60 seconds while background scanning is on and reports a failure in
 * BackgroundError.
 */
using System.Diagnostics;
using System.IO;
using DevToys.Blazor.Launcher;

namespace DevToys.Windows.Launcher;

public sealed class LauncherService : ILauncherService, IDisposable
{
    private readonly LauncherStore _store;
    private readonly Func<Task<string?>> _pickProgram;
    private readonly Func<Task<string?>> _pickDirectory;
    private readonly Func<string, string?> _iconData;
    private readonly Func<bool> _startupExists;
    private readonly Action<bool> _setStartup;
    private readonly Func<Task> _enterDock;
    private readonly Func<Task> _exitDock;
    /// <summary>
    /// The default starts the program through the shell, so .lnk entries open like a double click.
    /// </summary>
    private readonly Action<ProcessStartInfo> _start;
    /// <summary>
    /// Serialises changes, so two saves never interleave their clone, write and replace steps.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CancellationTokenSource _lifetime = new();
    private readonly Timer _backgroundScan;
    private int _scanning;

    public event EventHandler? Changed;

    public LauncherConfiguration Configuration { get; private set; }
    public IReadOnlyList<ScanCandidate> Candidates { get; private set; } = [];
    public IReadOnlyList<string> ScanWarnings { get; private set; } = [];
    public bool IsScanning => Volatile.Read(ref _scanning) != 0;
    public bool StartWithWindows => _startupExists();
    public string DataDirectory { get; }
    public string? BackgroundError { get; private set; }

    /// <summary>
    /// Loading happens here, so a launcher.json that LauncherStore refuses stops construction and
    /// the file is never written.
    /// </summary>
    public LauncherService(
        string dataDirectory,
        Func<Task<string?>> pickProgram,
        Func<Task<string?>> pickDirectory,
        Func<string, string?> iconData,
        Func<bool> startupExists,
        Action<bool> setStartup,
        Func<Task> enterDock,
        Func<Task> exitDock,
        Action<ProcessStartInfo>? start = null)
    {
        DataDirectory = Path.GetFullPath(dataDirectory);
        _store = new LauncherStore(DataDirectory);
        Configuration = _store.Load();
        _pickProgram = pickProgram;
        _pickDirectory = pickDirectory;
        _iconData = iconData;
        _startupExists = startupExists;
        _setStartup = setStartup;
        _enterDock = enterDock;
        _exitDock = exitDock;
        _start = start ?? (info => Process.Start(info)?.Dispose());
        _backgroundScan = new Timer(_ => _ = BackgroundScanAsync(), null, TimeSpan.Zero, TimeSpan.FromSeconds(60));
    }

    /// <summary>
    /// A new entry is added and an existing Id is replaced; the icon is read from the program
    /// each time the entry is saved.
    /// </summary>
    public Task SaveEntryAsync(LauncherEntry entry) => ChangeAsync(configuration =>
    {
        LauncherCategories.RequireSelection(configuration, entry.Category);
        entry.IconData = _iconData(entry.Path);
        int index = configuration.Entries.FindIndex(item => item.Id == entry.Id);
        if (index < 0) configuration.Entries.Add(entry);
        else configuration.Entries[index] = entry;
    });

    public Task RemoveEntryAsync(Guid id) => ChangeAsync(configuration => configuration.Entries.RemoveAll(entry => entry.Id == id));

    public Task ToggleFavoriteAsync(Guid id) => ChangeAsync(configuration =>
    {
        var entry = configuration.Entries.Find(item => item.Id == id) ?? throw new ArgumentException("程序入口不存在。");
        entry.Favorite = !entry.Favorite;
    });

    public Task AddCategoryAsync(string name) => ChangeAsync(configuration => LauncherCategories.Add(configuration, name));
    public Task RenameCategoryAsync(string oldName, string newName) => ChangeAsync(configuration => LauncherCategories.Rename(configuration, oldName, newName));
    public Task RemoveCategoryAsync(string name, string destinationCategory) => ChangeAsync(configuration => LauncherCategories.Remove(configuration, name, destinationCategory));
    public Task SetExtensionCategoryAsync(string extensionId, string category) => ChangeAsync(configuration => LauncherCategories.SetExtensionCategory(configuration, extensionId, category));

    public Task SaveScanSettingsAsync(IReadOnlyList<string> directories, bool background, bool recursive) => ChangeAsync(configuration =>
    {
        configuration.ScanDirectories = [.. directories];
        configuration.BackgroundScan = background;
        configuration.ScanSubdirectories = recursive;
    });

    public Task SetCardSizeAsync(LauncherCardSize size) => ChangeAsync(configuration => configuration.CardSize = size);

    /// <summary>
    /// A scan that is already running is not started twice; the scan itself runs off the calling
    /// thread over the current configuration.
    /// </summary>
    public async Task ScanAsync()
    {
        if (Interlocked.Exchange(ref _scanning, 1) != 0) return;
        Changed?.Invoke(this, EventArgs.Empty);
        try
        {
            var configuration = Configuration;
            var report = await Task.Run(() => ProgramScanner.Scan(configuration, _lifetime.Token));
            Candidates = report.Candidates;
            ScanWarnings = report.Warnings;
        }
        finally
        {
            Volatile.Write(ref _scanning, 0);
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public Task LaunchAsync(Guid id)
    {
        var entry = Configuration.Entries.Find(item => item.Id == id) ?? throw new ArgumentException("程序入口不存在。");
        _start(new ProcessStartInfo(entry.Path)
        {
            Arguments = entry.Arguments,
            WorkingDirectory = entry.WorkingDirectory,
            UseShellExecute = true
        });
        return Task.CompletedTask;
    }

    public Task<string?> PickProgramAsync() => _pickProgram();
    public Task<string?> PickDirectoryAsync() => _pickDirectory();

    public Task SetStartWithWindowsAsync(bool enabled)
    {
        _setStartup(enabled);
        Changed?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public Task EnterDockAsync() => _enterDock();
    public Task ExitDockAsync() => _exitDock();
    public string? GetIconData(string path) => _iconData(path);

    private async Task ChangeAsync(Action<LauncherConfiguration> change)
    {
        await _gate.WaitAsync();
        try
        {
            var next = LauncherStore.Clone(Configuration);
            change(next);
            await _store.SaveAsync(next);
            Configuration = next;
            // A candidate that has just become an entry is no longer offered.
            Candidates = [.. Candidates.Where(candidate => !next.Entries.Any(entry => string.Equals(Path.GetFullPath(entry.Path), candidate.Path, StringComparison.OrdinalIgnoreCase)))];
        }
        finally
        {
            _gate.Release();
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private async Task BackgroundScanAsync()
    {
        if (!Configuration.BackgroundScan || Configuration.ScanDirectories.Count == 0 || _lifetime.IsCancellationRequested) return;
        try
        {
            await ScanAsync();
            BackgroundError = null;
        }
        catch (Exception ex)
        {
            // A scan cut short by closing the toolbox is not a failure.
            if (_lifetime.IsCancellationRequested) return;
            BackgroundError = ex.Message;
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        _lifetime.Cancel();
        _backgroundScan.Dispose();
    }
}
