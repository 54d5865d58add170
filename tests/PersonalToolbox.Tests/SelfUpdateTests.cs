/*
 * Self-update: the settings view against the store stand-in, the prepared workspace that the
 * updater checks, and ToolboxUpdateInstaller's plan checks, command line and exit codes.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Bunit;
using DevToys.Blazor.Launcher;
using DevToys.Blazor.Launcher.Extensions;
using DevToys.Updates;
using DevToys.Windows.Launcher;

namespace PersonalToolbox.Tests;

public class SelfUpdateTests
{
    /// <summary>
    /// The smallest PE32+ x64 executable header that ToolboxUpdatePackage accepts.
    /// </summary>
    private static byte[] Setup()
    {
        // The buffer ends 240 bytes after 0x58, the same 240 written as a 16-bit value at 0x54.
        var pe = new byte[0x58 + 240];
        pe[0] = (byte)'M'; pe[1] = (byte)'Z';
        // The value 0x40 stored at 0x3C points to where the "PE\0\0" signature is written next.
        BitConverter.TryWriteBytes(pe.AsSpan(0x3C), 0x40);
        "PE\0\0"u8.CopyTo(pe.AsSpan(0x40));
        BitConverter.TryWriteBytes(pe.AsSpan(0x44), (ushort)0x8664);
        BitConverter.TryWriteBytes(pe.AsSpan(0x54), (ushort)240);
        BitConverter.TryWriteBytes(pe.AsSpan(0x56), (ushort)0x22);
        BitConverter.TryWriteBytes(pe.AsSpan(0x58), (ushort)0x20B);
        BitConverter.TryWriteBytes(pe.AsSpan(0x58 + 108), 16);
        return pe;
    }

    /// <summary>
    /// The file name matches the server's release pattern, so the server reports this version as a
    /// toolbox release.
    /// </summary>
    private static void Release(string version) =>
        File.WriteAllBytes(Path.Combine(StoreServer.Packages, $"PersonalToolbox-{version}-win-x64-Setup.exe"), Setup());

    /// <summary>
    /// The program folder as shipped: the toolbox and the updater beside it.
    /// </summary>
    private static void Program(string folder)
    {
        // Each file simply contains its own name, enough for the updater files to be found and
        // copied.
        foreach (var name in new[] { "DevToys.exe", "DevToys.Updater.exe", "DevToys.Updater.dll", "DevToys.Updates.dll" })
            File.WriteAllText(Path.Combine(folder, name), name);
    }

    [Fact]
    public async Task SettingsCheckFindsNewerOrNotAndPreparesTheRestart()
    {
        // Earlier releases are cleared from the shared packages folder, so only the ones published
        // here count.
        foreach (var file in Directory.GetFiles(StoreServer.Packages, "PersonalToolbox-*")) File.Delete(file);
        using var box = new Toolbox(Program);
        var settings = box.Context.Render<LauncherUpdateSettings>();

        Release("1.0.1");
        await settings.Press("检查更新");
        // 1.0.1 is older than the running version, and the status reports the running v1.0.7 as
        // current.
        settings.WaitForAssertion(() => Assert.Equal("已是最新版本（v1.0.7）。", settings.Find("[role=status]").TextContent));

        Release("99.0.0");
        await settings.Press("检查更新");
        settings.WaitForAssertion(() => Assert.Equal("发现新版本 v99.0.0。", settings.Find("[role=status]").TextContent));
        await settings.Press("下载并准备更新");
        // Preparing downloads and stages the update, so up to 10 seconds are allowed before the
        // restart button appears.
        settings.WaitForAssertion(() => Assert.NotNull(settings.Button("重启并安装更新")), TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task PrepareStagesPackageUpdaterAndPlanAndRefusesABadHash()
    {
        using var program = new TempFolder();
        Program(program.Path);
        Release("99.0.0");
        using var client = new StoreClient(StoreServer.Url);
        var release = (await client.LatestReleaseAsync("windows-x64", default))!;
        var updates = new LauncherUpdateService(StoreServer.Url, program.Path, () => { });

        // A hash of different data replaces the real one, so preparing must fail on the downloaded
        // package.
        var forged = release with { Sha256 = Convert.ToHexString(SHA256.HashData([1])) };
        await Assert.ThrowsAnyAsync<Exception>(() => updates.PrepareAsync(forged, new Progress<LauncherUpdateProgress>(), default));

        var prepared = await updates.PrepareAsync(release, new Progress<LauncherUpdateProgress>(), default);
        try
        {
            // The staged package is byte-for-byte the Setup() image the server served.
            Assert.Equal(Setup(), File.ReadAllBytes(ToolboxUpdateInstaller.PackagePath(prepared.Workspace, "99.0.0")));
            Assert.True(File.Exists(Path.Combine(prepared.Workspace, "Updater", "DevToys.Updater.exe")));
            Assert.True(File.Exists(Path.Combine(prepared.Workspace, "Updater", "DevToys.Updates.dll")));
            // plan.json must pass the same ValidatePlan check the installer applies.
            var plan = JsonSerializer.Deserialize<ToolboxUpdatePlan>(File.ReadAllText(Path.Combine(prepared.Workspace, "plan.json")))!;
            ToolboxUpdateInstaller.ValidatePlan(plan);
            // The plan targets the program folder and records the current process id.
            Assert.Equal((prepared.Workspace, program.Path, Environment.ProcessId), (plan.Workspace, plan.TargetDirectory, plan.ProcessId));
        }
        finally { Directory.Delete(prepared.Workspace, true); }
    }

    [Fact]
    public async Task InstallerChecksThePlanBuildsItsCommandLineAndReadsExitCodes()
    {
        using var program = new TempFolder();
        using var workspace = new TempFolder();
        Program(program.Path);
        var setup = Setup();
        File.WriteAllBytes(ToolboxUpdateInstaller.PackagePath(workspace.Path, "2.0.0"), setup);
        // The plan's size and SHA-256 are computed from the same bytes written to the package
        // path.
        var plan = new ToolboxUpdatePlan(workspace.Path, program.Path, 1, 1, "2.0.0", setup.Length, Convert.ToHexString(SHA256.HashData(setup)));

        var inside = plan with { Workspace = Path.Combine(program.Path, "update") };
        // A workspace inside the program folder is refused.
        Assert.Equal("更新暂存目录必须位于程序目录之外。", Assert.Throws<InvalidDataException>(() => ToolboxUpdateInstaller.ValidatePlan(inside)).Message);
        // A two-part version such as "2.0" is refused as incomplete.
        Assert.Equal("更新任务信息不完整。", Assert.Throws<InvalidDataException>(() => ToolboxUpdateInstaller.ValidatePlan(plan with { Version = "2.0" })).Message);

        var start = ToolboxUpdateInstaller.CreateStartInfo(plan);
        Assert.Equal(ToolboxUpdateInstaller.PackagePath(workspace.Path, "2.0.0"), start.FileName);
        // The installer runs silently into the program folder, writing its log into the workspace.
        // Exit code 3010 is requested as the restart signal.
        Assert.Equal(["/SP-", "/SILENT", "/SUPPRESSMSGBOXES", "/NORESTART", "/RESTARTEXITCODE=3010", "/NOCLOSEAPPLICATIONS", "/NORESTARTAPPLICATIONS",
            "/DIR=" + program.Path, "/LOG=" + Path.Combine(workspace.Path, "setup.log")], start.ArgumentList);

        ProcessStartInfo? ran = null;
        // The runner is injected. Exit code 0 counts as success and receives the same start info
        // CreateStartInfo builds.
        await ToolboxUpdateInstaller.InstallAsync(plan, _ => { }, info => { ran = info; return Task.FromResult(0); });
        Assert.Equal(start.FileName, ran?.FileName);
        // Exit code 3010 raises an IOException saying a restart is needed.
        var reboot = await Assert.ThrowsAsync<IOException>(() => ToolboxUpdateInstaller.InstallAsync(plan, _ => { }, _ => Task.FromResult(3010)));
        Assert.Contains("重启", reboot.Message);
        // Any other non-zero code raises an IOException naming the code, here 1.
        var failed = await Assert.ThrowsAsync<IOException>(() => ToolboxUpdateInstaller.InstallAsync(plan, _ => { }, _ => Task.FromResult(1)));
        Assert.Contains("退出码 1", failed.Message);
    }
}
