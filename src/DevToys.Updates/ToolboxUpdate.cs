/*
 * Checks a staged Setup.exe and runs it as a silent in-place upgrade. ValidatePlan checks the
 * plan's fields, confirms the staging workspace and the target folder do not overlap and contain
 * no reparse points, and requires DevToys.exe in the target. InstallAsync builds the installer
 * command from the plan and keeps a read-only handle on the package. It re-verifies the size,
 * SHA-256 and PE headers through ToolboxUpdatePackage, runs the installer, and turns its exit code
 * into success or an IOException.
 */
using System.Diagnostics;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;

namespace DevToys.Updates;

/// <summary>
/// ProcessStartTicks is compared with the toolbox process's start time in UTC ticks, and Sha256
/// must be 64 hex digits.
/// </summary>
public sealed record ToolboxUpdatePlan(
    string Workspace,
    string TargetDirectory,
    int ProcessId,
    long ProcessStartTicks,
    string Version,
    long PackageSize,
    string Sha256);

public static class ToolboxUpdatePackage
{
    /// <summary>
    /// Walks from the full path up through each ancestor and throws if any existing component is a
    /// link or junction; components that do not exist yet are skipped, and the loop stops when
    /// GetDirectoryName returns null at the root.
    /// </summary>
    public static void RequireRegularPath(string path)
    {
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current))
                && File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
            {
                throw new IOException($"更新路径不能包含符号链接或目录联接：{current}");
            }
        }
    }

    public static async Task VerifyAsync(string package, long size, string sha256, CancellationToken cancellationToken)
    {
        RequireRegularPath(package);
        await using var stream = new FileStream(
            package,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 81_920,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        // The length is checked first, so a file of the wrong size is rejected without being
        // hashed.
        if (stream.Length != size)
        {
            throw new InvalidDataException("安装程序大小校验失败。");
        }
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        // ToHexString produces uppercase digits, so the comparison ignores case to accept a
        // lowercase expected hash.
        if (!Convert.ToHexString(hash).Equals(sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("安装程序 SHA256 校验失败。");
        }
        Inspect(package);
    }

    public static void Inspect(string package)
    {
        RequireRegularPath(package);
        using var stream = new FileStream(package, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            using var pe = new PEReader(stream);
            var headers = pe.PEHeaders;
            // Only x86 with a PE32 header or x64 with PE32+ passes; a missing optional header
            // makes Magic null and fails both cases.
            var supported = (headers.CoffHeader.Machine == Machine.I386 && headers.PEHeader?.Magic == PEMagic.PE32)
                || (headers.CoffHeader.Machine == Machine.Amd64 && headers.PEHeader?.Magic == PEMagic.PE32Plus);
            var characteristics = headers.CoffHeader.Characteristics;
            if (!supported
                || (characteristics & Characteristics.ExecutableImage) == 0
                || (characteristics & Characteristics.Dll) != 0)
            {
                throw new InvalidDataException("更新文件不是支持的 Windows EXE 安装程序。");
            }
        }
        catch (BadImageFormatException exception)
        {
            // Malformed headers raise BadImageFormatException, which is rewrapped so callers get
            // the same exception type as for the other checks.
            throw new InvalidDataException("更新文件不是有效的 Windows EXE 安装程序。", exception);
        }
    }
}

/// <summary>
/// 以 Inno Setup 的公开命令行启动器运行版本化 Setup.exe。
/// </summary>
public static class ToolboxUpdateInstaller
{
    public static string PackagePath(string workspace, string version)
        => Path.Combine(workspace, $"PersonalToolbox-{version}-win-x64-Setup.exe");

    public static void ValidatePlan(ToolboxUpdatePlan plan)
    {
        if (!Path.IsPathFullyQualified(plan.Workspace)
            || !Path.IsPathFullyQualified(plan.TargetDirectory)
            || plan.ProcessId <= 0
            || plan.ProcessStartTicks <= 0
            || plan.PackageSize <= 0
            || !Version.TryParse(plan.Version, out var parsedVersion)
            || parsedVersion.Build < 0
            || parsedVersion.Revision >= 0
            || plan.Version != parsedVersion.ToString(3)
            || plan.Sha256.Length != 64
            || !plan.Sha256.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("更新任务信息不完整。");
        }
        var workspace = Path.TrimEndingDirectorySeparator(Path.GetFullPath(plan.Workspace));
        var target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(plan.TargetDirectory));
        // Separators are appended before StartsWith so that C:\App2 is not treated as inside
        // C:\App; a drive root as the target is refused outright.
        var overlaps = workspace.Equals(target, StringComparison.OrdinalIgnoreCase)
            || workspace.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || target.StartsWith(workspace + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || Path.GetPathRoot(target) == target;
        if (overlaps)
        {
            throw new InvalidDataException("更新暂存目录必须位于程序目录之外。");
        }
        ToolboxUpdatePackage.RequireRegularPath(workspace);
        ToolboxUpdatePackage.RequireRegularPath(target);
        if (!File.Exists(Path.Combine(target, "DevToys.exe")))
        {
            throw new FileNotFoundException("更新目标中没有 DevToys.exe。");
        }
    }

    public static ProcessStartInfo CreateStartInfo(ToolboxUpdatePlan plan)
    {
        ValidatePlan(plan);
        var start = new ProcessStartInfo(PackagePath(plan.Workspace, plan.Version))
        {
            WorkingDirectory = plan.Workspace,
            UseShellExecute = false
        };
        // ArgumentList quotes each entry separately, so folders with spaces stay intact;
        // /RESTARTEXITCODE=3010 makes a pending reboot appear as exit code 3010.
        foreach (var argument in new[]
        {
            "/SP-", "/SILENT", "/SUPPRESSMSGBOXES", "/NORESTART", "/RESTARTEXITCODE=3010",
            "/NOCLOSEAPPLICATIONS", "/NORESTARTAPPLICATIONS",
            $"/DIR={Path.TrimEndingDirectorySeparator(Path.GetFullPath(plan.TargetDirectory))}",
            $"/LOG={Path.Combine(plan.Workspace, "setup.log")}"
        })
        {
            start.ArgumentList.Add(argument);
        }
        return start;
    }

    public static void EnsureSuccessfulExit(int exitCode)
    {
        if (exitCode == 3010)
        {
            throw new IOException("安装程序要求重启 Windows 后完成更新，请重启电脑后再打开工具箱。");
        }
        if (exitCode != 0)
        {
            throw new IOException($"安装程序未成功完成，退出码 {exitCode}。请查看 setup.log。");
        }
    }

    public static Task InstallAsync(ToolboxUpdatePlan plan, Action<string> report)
        => InstallAsync(plan, report, RunInstallerAsync);

    /// <summary>
    /// The installer runner is a parameter so the process launch can be replaced; the public
    /// overload passes RunInstallerAsync.
    /// </summary>
    internal static async Task InstallAsync(
        ToolboxUpdatePlan plan,
        Action<string> report,
        Func<ProcessStartInfo, Task<int>> runInstaller)
    {
        var start = CreateStartInfo(plan);
        // This FileShare.Read handle stays open until the installer exits, so the package cannot
        // be opened for writing or deleted between the hash check and the run.
        await using var packageLock = new FileStream(start.FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
        report("正在重新校验 EXE 安装程序…");
        await ToolboxUpdatePackage.VerifyAsync(start.FileName, plan.PackageSize, plan.Sha256, CancellationToken.None);
        report("正在运行安装程序，更新到原目录并保留 Data…");
        EnsureSuccessfulExit(await runInstaller(start));
        report("安装程序已成功完成");
    }

    private static async Task<int> RunInstallerAsync(ProcessStartInfo start)
    {
        using var installer = Process.Start(start) ?? throw new IOException("无法启动 EXE 安装程序。");
        await installer.WaitForExitAsync();
        return installer.ExitCode;
    }
}
