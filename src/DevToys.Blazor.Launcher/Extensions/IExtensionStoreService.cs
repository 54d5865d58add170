/*
 * Declares the operations a store client offers, without implementing them. Callers list entries
 * with BrowseAsync, filtered by a search term, a category from CategoriesAsync and a page number,
 * then fetch a full StoreExtension with DetailAsync; InstallAsync takes that record together with
 * a StoreVersion. Removal has two steps: PreviewRemovalAsync builds a RemovalPreview, and
 * RemoveAsync takes that preview rather than an id. Installed reads the current set, and Changed
 * signals when that set differs.
 */
namespace DevToys.Blazor.Launcher.Extensions;

/// <summary>
/// Only the catalogue, detail, version and install calls accept a CancellationToken, so
/// LaunchAsync, PreviewRemovalAsync and RemoveAsync cannot be cancelled through this contract.
/// CurrentAsync may return null, so callers must handle a missing version before passing one to
/// InstallAsync.
/// </summary>
public interface IExtensionStoreService
{
    /// <summary>
    /// The configured server, for displaying where the store is pointed.
    /// </summary>
    string ServerUrl { get; }

    /// <summary>
    /// Which build this is.
    /// </summary>
    string Platform { get; }

    /// <summary>
    /// Raised when the set of installed extensions changes.
    /// </summary>
    event EventHandler Changed;

    /// <summary>
    /// The directory extensions are installed into.
    /// </summary>
    string InstallationDirectory { get; }

    /// <summary>
    /// The installed extensions, each with the version installed.
    /// </summary>
    IReadOnlyList<InstalledExtension> Installed { get; }

    /// <summary>
    /// Browses the catalogue.
    /// </summary>
    Task<StorePage> BrowseAsync(
        string search,
        string category,
        int page,
        CancellationToken cancellationToken);

    /// <summary>
    /// The categories in the catalogue, for the filter.
    /// </summary>
    Task<string[]> CategoriesAsync(CancellationToken cancellationToken);

    /// <summary>
    /// The full record for one extension.
    /// </summary>
    Task<StoreExtension> DetailAsync(string id, CancellationToken cancellationToken);

    /// <summary>
    /// An installed extension's current version as the server knows it.
    /// </summary>
    Task<StoreVersion?> CurrentAsync(string id, CancellationToken cancellationToken);

    /// <summary>
    /// The absolute form of one of the server's relative asset addresses.
    /// </summary>
    string AssetUrl(string relativeUrl);

    /// <summary>
    /// Installs a version of an extension, reporting <paramref name="progress"/> as it goes.
    /// </summary>
    Task InstallAsync(
        StoreExtension extension,
        StoreVersion version,
        IProgress<ExtensionProgress> progress,
        CancellationToken cancellationToken);

    /// <summary>
    /// Launches an installed extension.
    /// </summary>
    Task LaunchAsync(string id);

    /// <summary>
    /// What removing an extension would delete, listed before anyone commits to it.
    /// </summary>
    Task<RemovalPreview> PreviewRemovalAsync(string id, bool deleteData);

    /// <summary>
    /// Removes an extension.
    /// </summary>
    Task RemoveAsync(RemovalPreview preview);
}
