/*
 * Loads and saves the toolbox configuration as indented JSON in launcher.json under the given
 * directory, which the constructor creates. Load returns defaults when the file is missing,
 * upgrades version 1 data in memory and validates it. SaveAsync validates before writing through a
 * temporary file. Clone makes a deep copy by a JSON round trip with the same options.
 */
using System.IO;
using System.Text.Json;
using DevToys.Blazor.Launcher;
namespace DevToys.Windows.Launcher;
public sealed class LauncherStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly string _path;
    public LauncherStore(string directory)
    {
        Directory.CreateDirectory(directory);
        _path = Path.Combine(directory, "launcher.json");
    }
    public LauncherConfiguration Load()
    {
        if (!File.Exists(_path)) return new();
        // A file containing JSON null deserializes to null and is rejected rather than treated as
        // empty.
        var configuration = JsonSerializer.Deserialize<LauncherConfiguration>(File.ReadAllText(_path), Options)
            ?? throw new InvalidDataException("工具箱配置为空，请检查 Data/launcher.json。");
        // The upgrade drops the uncategorized category when no entry or extension mapping uses it.
        // The change stays in memory until the next save.
        if (configuration.Version == 1)
        {
            Validate(configuration, 1);
            if (!configuration.Entries.Any(e => e.Category == "未分类") &&
                !configuration.ExtensionCategories.ContainsValue("未分类"))
                configuration.Categories.Remove("未分类");
            configuration.Version = 2;
        }
        // Any version other than 1 or 2 fails here, so callers only ever get version 2 data.
        Validate(configuration, 2);
        return configuration;
    }
    public static LauncherConfiguration Clone(LauncherConfiguration configuration) =>
        JsonSerializer.Deserialize<LauncherConfiguration>(JsonSerializer.Serialize(configuration, Options), Options)!;
    public async Task SaveAsync(LauncherConfiguration configuration)
    {
        Validate(configuration);
        // 先写临时文件再原子替换，程序意外中断也不会把配置写坏。
        var temporaryPath = _path + ".writing";
        await File.WriteAllTextAsync(temporaryPath, JsonSerializer.Serialize(configuration, Options));
        File.Move(temporaryPath, _path, overwrite: true);
    }
    /// <summary>
    /// Throws on the first broken rule: missing collections, an undefined card size, or blank or
    /// case-insensitively duplicate categories. Also rejected are extension mappings with a blank
    /// key or an unknown category, and entries that are null, have an empty Id or blank fields, or
    /// use an unknown category. Entry Ids must be unique, and paths must be unique ignoring case.
    /// </summary>
    private static void Validate(LauncherConfiguration configuration, int expectedVersion = 2)
    {
        if (configuration.Version != expectedVersion || configuration.Categories == null || configuration.Entries == null ||
            configuration.ScanDirectories == null || configuration.ExtensionCategories == null ||
            !Enum.IsDefined(configuration.CardSize) ||
            configuration.Categories.Any(string.IsNullOrWhiteSpace) ||
            configuration.Categories.Distinct(StringComparer.OrdinalIgnoreCase).Count() != configuration.Categories.Count ||
            configuration.ExtensionCategories.Any(item => string.IsNullOrWhiteSpace(item.Key) || !configuration.Categories.Contains(item.Value)) ||
            configuration.Entries.Any(e => e == null || e.Id == Guid.Empty || string.IsNullOrWhiteSpace(e.Name) || string.IsNullOrWhiteSpace(e.Path) || string.IsNullOrWhiteSpace(e.Category) || !configuration.Categories.Contains(e.Category)) ||
            configuration.Entries.Select(e => e.Id).Distinct().Count() != configuration.Entries.Count ||
            configuration.Entries.Select(e => e.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != configuration.Entries.Count)
            throw new InvalidDataException("工具箱配置格式不正确。原文件未修改，请检查 Data/launcher.json。");
    }
}
