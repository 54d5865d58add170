/*
 * Walks the configured scan directories depth-first with an explicit stack and collects .exe and
 * .lnk files whose full path is not already one of the configuration's entries. It returns them
 * sorted by name, together with a list of warnings. Directories marked as reparse points are
 * skipped with a warning. Access or IO errors on a directory are also recorded as warnings and do
 * not stop the scan. Cancellation is checked per directory and per file and ends the scan by
 * throwing.
 */
using System.IO;
using DevToys.Blazor.Launcher;

namespace DevToys.Windows.Launcher;

/// <summary>
/// Enumerates managed directories without expanding links.
/// </summary>
public static class ProgramScanner
{
    public static ScanReport Scan(LauncherConfiguration configuration, CancellationToken cancellationToken)
    {
        // Entry paths are normalized with GetFullPath so they match enumerated files, whose paths
        // come from already-normalized directories; matching ignores case.
        HashSet<string> ignored = new(configuration.Entries.Select(e => Path.GetFullPath(e.Path)), StringComparer.OrdinalIgnoreCase);
        HashSet<string> visited = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, ScanCandidate> candidates = new(StringComparer.OrdinalIgnoreCase);
        List<string> warnings = [];
        // The stack makes the walk depth-first, but the output order comes only from the final
        // sort.
        Stack<string> pending = new(configuration.ScanDirectories.Select(Path.GetFullPath));
        while (pending.TryPop(out string? directory))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Skips a directory reached twice, for example a root listed twice in the
            // configuration.
            if (!visited.Add(directory))
            {
                continue;
            }
            try
            {
                // Roots are checked too, so a linked root is never entered and nothing beneath a
                // link is scanned.
                if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                {
                    warnings.Add($"不扫描链接目录：{directory}");
                    continue;
                }
                foreach (string file in Directory.EnumerateFiles(directory))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string extension = Path.GetExtension(file);
                    if ((extension.Equals(".exe", StringComparison.OrdinalIgnoreCase) ||
                         extension.Equals(".lnk", StringComparison.OrdinalIgnoreCase)) &&
                        !ignored.Contains(file))
                    {
                        // TryAdd keeps the first candidate for a path and ignores any later
                        // duplicate.
                        candidates.TryAdd(file, new ScanCandidate(Path.GetFileNameWithoutExtension(file), file));
                    }
                }
                if (configuration.ScanSubdirectories)
                {
                    foreach (string child in Directory.EnumerateDirectories(directory))
                    {
                        pending.Push(child);
                    }
                }
            }
            catch (Exception exception) when (exception is UnauthorizedAccessException or IOException)
            {
                warnings.Add($"无法扫描 {directory}：{exception.Message}");
            }
        }
        // Names are compared with the current culture, ignoring case.
        return new ScanReport(candidates.Values.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToArray(), warnings);
    }
}
