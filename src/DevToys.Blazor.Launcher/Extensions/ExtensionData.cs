/*
 * Merges two preserve lists, maps relative paths under an install root, checks kept paths against
 * new program files, and copies kept data from an old root to a new one. Merge and
 * ValidateAgainstProgram throw InvalidDataException on conflicts. Copy passes every source and
 * target path through Resolve, walks kept directories with EnumerateFiles, and writes each file
 * with CopyFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using DevToys.Extensions;

namespace DevToys.Blazor.Launcher.Extensions;

public static class ExtensionData
{
    public static PreserveData Merge(PreserveData oldData, PreserveData newData)
    {
        // Duplicates are removed case-insensitively, so "a.txt" and "A.TXT" count once, and the
        // first spelling (from oldData) is kept.
        var files = oldData.Files.Concat(newData.Files).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var directories = oldData.Directories.Concat(newData.Directories).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // The merge stops if a path is listed both as a file and as a directory, or if
        // ContainsPath(file, directory) holds.
        if (files.Any(file => directories.Any(directory => file.Equals(directory, StringComparison.OrdinalIgnoreCase) || ExtensionContract.ContainsPath(file, directory))))
        {
            throw new InvalidDataException("新旧版本的数据文件和目录类型冲突，已停止操作。");
        }
        // A directory nested under another listed one is dropped, so "data" plus "data/cache"
        // leaves only "data". The equality test only keeps an entry from matching itself.
        directories = directories.Where(directory => !directories.Any(parent =>
            !directory.Equals(parent, StringComparison.OrdinalIgnoreCase) && ExtensionContract.ContainsPath(parent, directory))).ToArray();
        var merged = new PreserveData(
            files.Where(file => !directories.Any(directory => ExtensionContract.ContainsPath(directory, file))).ToArray(),
            directories);
        ExtensionContract.ValidatePreserve(merged);
        return merged;
    }

    public static string Resolve(string root, string relative)
    {
        ExtensionContract.ValidatePath(relative);
        // Trimming first makes "C:\app\" and "C:\app" agree, so "C:\app2\x" fails the prefix
        // check, as does a path that resolves to the root itself.
        var rootFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var full = Path.GetFullPath(Path.Combine(rootFull, relative));
        if (!full.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("扩展文件路径超出安装目录。");
        }
        ExtensionContract.EnsureNoLinks(full);
        return full;
    }

    public static bool IsPreserved(PreserveData data, string relative) =>
        data.Files.Contains(relative, StringComparer.OrdinalIgnoreCase) ||
        data.Directories.Any(directory => ExtensionContract.ContainsPath(directory, relative));

    public static void ValidateAgainstProgram(PreserveData preserved, IEnumerable<string> programFiles)
    {
        foreach (var file in programFiles)
        {
            // A conflict can go either way: a program file inside a kept path, or a kept path
            // inside a program file.
            if (preserved.Paths.Any(path => ExtensionContract.ContainsPath(path, file) || ExtensionContract.ContainsPath(file, path)))
            {
                throw new InvalidDataException($"新程序文件与历史保留数据冲突，停止更新：{file}");
            }
        }
    }

    public static void Copy(string sourceRoot, string targetRoot, PreserveData data)
    {
        foreach (var file in data.Files)
        {
            var source = Resolve(sourceRoot, file);
            // A kept file that exists as a directory aborts the copy, and a missing one is
            // skipped.
            if (Directory.Exists(source)) throw new IOException($"保留文件实际为目录：{source}");
            if (File.Exists(source)) CopyFile(source, Resolve(targetRoot, file));
        }
        foreach (var directory in data.Directories)
        {
            var source = Resolve(sourceRoot, directory);
            if (File.Exists(source)) throw new IOException($"保留目录实际为文件：{source}");
            if (!Directory.Exists(source)) continue;
            foreach (var file in EnumerateFiles(source))
            {
                // The path is taken relative to sourceRoot, not to the directory, so the target
                // keeps the same layout. Backslashes become '/' before Resolve.
                var relative = Path.GetRelativePath(sourceRoot, file).Replace('\\', '/');
                CopyFile(file, Resolve(targetRoot, relative));
            }
        }
    }

    public static string[] EnumerateFiles(string root)
    {
        ExtensionContract.EnsureNoLinks(root);
        // A missing root yields an empty array, after the link check.
        if (!Directory.Exists(root)) return Array.Empty<string>();
        var files = new List<string>();
        var pending = new Stack<string>();
        pending.Push(root);
        // The walk uses an explicit stack, and the final sort makes the output order independent
        // of both the walk and the file system.
        while (pending.TryPop(out var current))
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(current))
            {
                ExtensionContract.EnsureNoLinks(entry);
                if (Directory.Exists(entry)) pending.Push(entry);
                else files.Add(entry);
            }
        }
        return files.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private static void CopyFile(string source, string destination)
    {
        // Resolve only returns paths strictly below the root, so the destination always has a
        // parent directory.
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
        // CreateNew throws if the target already exists, so kept data never overwrites a file in
        // the new install.
        using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        input.CopyTo(output);
    }
}
