/*
 * Defines the data shapes and service contracts a launcher uses for an extension store, installed
 * extensions, download progress, removal previews and its own version string. The store and
 * installed-extension records are immutable and carry System.Text.Json attributes that set how
 * they map to JSON. ILauncherService exposes the launcher's state as read-only properties and
 * raises Changed, while its task-returning methods change entries, categories, scan settings,
 * docking and startup. ILauncherUpdateService splits a self-update into two calls: the first
 * prepares it, and the second restarts using what the first returned.
 */
using System.Text.Json.Serialization;
using DevToys.Extensions;

namespace DevToys.Blazor.Launcher.Extensions
{
    /// <summary>
    /// Only IconUrl, CurrentVersions and ScreenshotUrls get explicit snake_case JSON names, and the
    /// other properties keep the serializer's default naming. When omitted, Description is an empty
    /// string and ScreenshotUrls is null.
    /// </summary>
    public sealed record StoreExtension(
        string Id,
        string Name,
        string Summary,
        string Category,
        [property: JsonPropertyName("icon_url")] string IconUrl,
        [property: JsonPropertyName("current_versions")] StoreVersion[] CurrentVersions,
        string Description = "",
        [property: JsonPropertyName("screenshot_urls")]
        string[]? ScreenshotUrls = null);

    public sealed record StorePage(
        StoreExtension[] Items,
        int Total,
        int Page,
        [property: JsonPropertyName("page_size")] int PageSize);

    public sealed record InstalledExtension(
        string Id,
        string Name,
        string Category,
        string Version,
        string Platform,
        string Directory,
        ExtensionManifest Manifest,
        string[] ProgramFiles,
        PreserveData PreservedData,
        bool Installed = true,
        bool RemovalPending = false)
    {
        /// <summary>
        /// This path is derived from Directory and Manifest.EntryPoint on every read. JsonIgnore
        /// keeps it out of serialized output, so only those two inputs are stored.
        /// </summary>
        [JsonIgnore]
        public string ExecutablePath => ExtensionData.Resolve(Directory, Manifest.EntryPoint);
    };

    public sealed record ExtensionProgress(
        long ReceivedBytes,
        long TotalBytes,
        string Message);

    public sealed record RemovalPreview(
        string Id,
        bool DeleteData,
        string[] Files,
        string Fingerprint);
}

namespace DevToys
{
    internal static class PersonalToolboxVersion
    {
        internal const string Value = "1.0.7";
    }
}

namespace DevToys.Blazor.Launcher
{
    public interface ILauncherService
    {
        LauncherConfiguration Configuration { get; }
        IReadOnlyList<ScanCandidate> Candidates { get; }
        IReadOnlyList<string> ScanWarnings { get; }
        bool IsScanning { get; }
        bool StartWithWindows { get; }
        string DataDirectory { get; }
        string? BackgroundError { get; }
        event EventHandler? Changed;
        Task SaveEntryAsync(LauncherEntry entry);
        Task RemoveEntryAsync(Guid id);
        Task ToggleFavoriteAsync(Guid id);
        Task AddCategoryAsync(string name);
        Task RenameCategoryAsync(string oldName, string newName);
        Task RemoveCategoryAsync(string name, string destinationCategory);
        Task SetExtensionCategoryAsync(string extensionId, string category);
        Task SaveScanSettingsAsync(IReadOnlyList<string> directories, bool background, bool recursive);
        Task SetCardSizeAsync(LauncherCardSize size);
        Task ScanAsync();
        Task LaunchAsync(Guid id);
        Task<string?> PickProgramAsync();
        Task<string?> PickDirectoryAsync();
        Task SetStartWithWindowsAsync(bool enabled);
        Task EnterDockAsync();
        Task ExitDockAsync();
        string? GetIconData(string path);
    }

    /// <summary>
    /// With default numbering Small is 0 and ExtraLarge is 3, so reordering these members changes
    /// any numeric value already saved.
    /// </summary>
    public enum LauncherCardSize
    {
        Small,
        Medium,
        Large,
        ExtraLarge
    }

    /// <summary>
    /// RestartAsync needs the LauncherPreparedUpdate that PrepareAsync returns, so preparing must
    /// finish before a restart.
    /// </summary>
    public interface ILauncherUpdateService
    {
        Task<LauncherPreparedUpdate> PrepareAsync(
            LauncherUpdateRelease release,
            IProgress<LauncherUpdateProgress> progress,
            CancellationToken cancellationToken);

        Task RestartAsync(LauncherPreparedUpdate update, CancellationToken cancellationToken);
    }
}
