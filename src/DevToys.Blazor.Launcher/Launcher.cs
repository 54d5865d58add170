/*
 * Parses INI-style text into records of sections and members, and edits a launcher configuration's
 * category list so that its entries and extension assignments keep pointing at category names that
 * exist. Parse reads the text line by line and fills a member list that the section record already
 * holds. Each category operation runs its checks before it changes anything. It then updates the
 * category list, each entry's Category string and the ExtensionCategories values together. The
 * remaining types only hold data for the configuration, scan results and update progress.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace DevToys.Blazor.Launcher;

public sealed record IniMember(string Name, string Value, int LineNumber);

public sealed record IniSection(
    string Name,
    int LineNumber,
    IReadOnlyList<IniMember> Members);

public sealed record IniDocument(IReadOnlyList<IniSection> Sections)
{
    /// <summary>
    /// Counts members across every section, including the unnamed section that holds members
    /// written before the first header.
    /// </summary>
    public int MemberCount => Sections.Sum(section => section.Members.Count);
}

public static class IniConversions
{
    public static IniDocument Parse(string input)
    {
        List<IniSection> sections = [];
        List<IniMember>? currentMembers = null;
        using var reader = new StringReader(input);
        // The counter also advances on blank and comment lines, so error messages and LineNumber
        // values give the position in the source text.
        for (int lineNumber = 1; reader.ReadLine() is { } lineWithBreak; lineNumber++)
        {
            // A byte order mark can only appear at the very start, so it is stripped from the
            // first line only.
            string line = lineNumber == 1
                ? lineWithBreak.TrimStart('\uFEFF')
                : lineWithBreak;
            string trimmed = line.Trim();
            if (trimmed.Length == 0 || trimmed[0] is '#' or ';') continue;

            if (trimmed[0] == '[')
            {
                int close = trimmed.IndexOf(']');
                // An empty header such as "[]" or "[  ]" throws, because trimmed[1..close] is then
                // empty.
                if (close < 0 || trimmed[1..close].Trim().Length == 0)
                    throw InvalidLine(lineNumber, "节名不能为空，且必须写成 [节名]。");
                string trailing = trimmed[(close + 1)..].TrimStart();
                // A semicolon or hash after the closing bracket starts a comment. Any other
                // trailing text is rejected.
                if (trailing.Length > 0 && trailing[0] is not (';' or '#'))
                    throw InvalidLine(lineNumber, "节名后只能为空白或以 ;、# 开头的注释。");

                // The section keeps a reference to this list, so members added on later lines
                // appear in its Members.
                currentMembers = [];
                sections.Add(new IniSection(trimmed[1..close].Trim(), lineNumber, currentMembers));
                continue;
            }

            // Only the first '=' splits the line. For example, "a=b=c" gives the name "a" and the
            // value "b=c". Text after ';' or '#' on a member line stays part of the value.
            int separator = trimmed.IndexOf('=');
            if (separator < 0)
                throw InvalidLine(lineNumber, "成员必须写成 成员名=值。");
            string name = trimmed[..separator].Trim();
            if (name.Length == 0)
                throw InvalidLine(lineNumber, "成员名不能为空。");
            if (currentMembers is null)
            {
                currentMembers = [];
                // Members that come before any header are collected in a section with a null Name
                // and LineNumber 0.
                sections.Add(new IniSection(null!, 0, currentMembers));
            }
            currentMembers.Add(new IniMember(name, trimmed[(separator + 1)..].Trim(), lineNumber));
        }
        return new IniDocument(sections);
    }

    private static FormatException InvalidLine(int line, string detail) => new($"INI 第 {line} 行：{detail}");
}

public static class LauncherCategories
{
    public static void RequireSelection(LauncherConfiguration configuration, string category)
    {
        if (string.IsNullOrWhiteSpace(category)) throw new ArgumentException("请先选择分类。");
        // List.Contains compares ordinally, so a name that differs only in case counts as missing.
        if (!configuration.Categories.Contains(category)) throw new ArgumentException("所选分类不存在，请重新选择。");
    }

    public static void Add(LauncherConfiguration configuration, string name) =>
        configuration.Categories.Add(ValidateNewName(configuration, name));

    public static void SetExtensionCategory(
        LauncherConfiguration configuration, string extensionId, string category)
    {
        if (string.IsNullOrWhiteSpace(extensionId)) throw new ArgumentException("扩展 ID 不能为空。");
        RequireSelection(configuration, category);
        configuration.ExtensionCategories[extensionId] = category;
    }

    public static void Rename(LauncherConfiguration configuration, string oldName, string newName)
    {
        int index = configuration.Categories.IndexOf(oldName);
        if (index < 0) throw new ArgumentException("分类不存在。");
        // The name is validated before anything is changed, so a rejected name leaves the
        // configuration untouched.
        string validated = ValidateNewName(configuration, newName);
        configuration.Categories[index] = validated;
        foreach (var entry in configuration.Entries.Where(entry => entry.Category == oldName))
            entry.Category = validated;
        MoveExtensions(configuration, oldName, validated);
    }

    public static void Remove(LauncherConfiguration configuration, string name, string? destinationCategory)
    {
        if (!configuration.Categories.Contains(name)) throw new ArgumentException("分类不存在。");
        // Matching entries are collected into an array before any Category is reassigned. When
        // nothing uses the category, destinationCategory is ignored.
        var occupied = configuration.Entries.Where(entry => entry.Category == name).ToArray();
        bool extensionOccupied = configuration.ExtensionCategories.ContainsValue(name);
        if (occupied.Length > 0 || extensionOccupied)
        {
            if (string.IsNullOrWhiteSpace(destinationCategory))
                throw new ArgumentException("请先选择这些程序要迁往的分类。");
            RequireSelection(configuration, destinationCategory!);
            if (destinationCategory == name) throw new ArgumentException("迁移目标不能是正在移除的分类。");
            foreach (var entry in occupied) entry.Category = destinationCategory!;
            MoveExtensions(configuration, name, destinationCategory!);
        }
        configuration.Categories.Remove(name);
    }

    private static void MoveExtensions(
        LauncherConfiguration configuration, string oldName, string newName)
    {
        // The matching keys are copied into an array first, so the dictionary is not written to
        // while it is being enumerated.
        foreach (string extensionId in configuration.ExtensionCategories
            .Where(item => item.Value == oldName)
            .Select(item => item.Key)
            .ToArray())
        {
            configuration.ExtensionCategories[extensionId] = newName;
        }
    }

    private static string ValidateNewName(LauncherConfiguration configuration, string name)
    {
        string trimmed = name.Trim();
        // The length is checked after trimming. For example, "   " becomes empty and fails, and 41
        // characters fail.
        if (trimmed.Length is > 40 or 0) throw new ArgumentException("分类名称需要 1～40 个字符。");
        // The duplicate check ignores case and includes the name being renamed, so renaming
        // "Tools" to "tools" is rejected.
        if (configuration.Categories.Contains(trimmed, StringComparer.OrdinalIgnoreCase))
            throw new ArgumentException("分类名称已存在。");
        return trimmed;
    }
}

public sealed class LauncherEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string Arguments { get; set; } = "";
    public string WorkingDirectory { get; set; } = "";
    /// <summary>
    /// Holds a category name, matched exactly against LauncherConfiguration.Categories.
    /// </summary>
    public string Category { get; set; } = "";
    public string? IconData { get; set; }
    public bool Favorite { get; set; }
}

public sealed class LauncherConfiguration
{
    public int Version { get; set; } = 2;
    public List<string> Categories { get; set; } = [];
    public List<LauncherEntry> Entries { get; set; } = [];
    /// <summary>
    /// Maps an extension ID to the name of its category. The category methods keep each value a
    /// member of Categories.
    /// </summary>
    public Dictionary<string, string> ExtensionCategories { get; set; } = [];
    public List<string> ScanDirectories { get; set; } = [];
    public bool BackgroundScan { get; set; }
    public bool ScanSubdirectories { get; set; }
    public LauncherCardSize CardSize { get; set; }
}

public sealed record ScanCandidate(string Name, string Path);

public sealed record ScanReport(
    IReadOnlyList<ScanCandidate> Candidates,
    IReadOnlyList<string> Warnings);

public sealed record LauncherUpdateProgress(
    long ReceivedBytes,
    long TotalBytes,
    string Message);

public sealed record LauncherPreparedUpdate(
    string Workspace,
    LauncherUpdateRelease Release);

/// <summary>
/// The latest toolbox release as the store reports it; Size and Sha256 describe the Setup.exe
/// that DownloadUrl names under the store path.
/// </summary>
public sealed record LauncherUpdateRelease(
    string Version,
    long Size,
    string Sha256,
    [property: System.Text.Json.Serialization.JsonPropertyName("download_url")] string DownloadUrl,
    string Notes);
