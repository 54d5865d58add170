/*
 * Shared pieces of the tests: a temporary folder, packages published to the store stand-in that
 * .ci/run starts (TOOLBOX_STORE_URL, TOOLBOX_STORE_PACKAGES), and a bunit context holding the
 * services the window registers, over a temporary data folder. The tests share one packages
 * folder, so they run one at a time.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using AngleSharp.Dom;
using Bunit;
using DevToys.Api;
using DevToys.Blazor.Launcher;
using DevToys.Blazor.Launcher.Extensions;
using DevToys.Windows.Launcher;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PersonalToolbox.Tests;

/// <summary>
/// Creates a uniquely named folder under the system temp directory on construction; Dispose deletes
/// it with everything inside.
/// </summary>
sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("toolbox-test-").FullName;

    /// <summary>
    /// Creates any parent folders named in name, overwrites an existing file and returns the full
    /// path.
    /// </summary>
    public string File(string name, string text = "")
    {
        var path = System.IO.Path.Combine(Path, name);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    public void Dispose() => Directory.Delete(Path, true);
}

static class StoreServer
{
    public static string Url => Setting("TOOLBOX_STORE_URL");
    public static string Packages => Setting("TOOLBOX_STORE_PACKAGES");

    /// <summary>
    /// Read on each access, so a missing variable throws only when a test actually reaches the
    /// store.
    /// </summary>
    private static string Setting(string name) =>
        Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException(name + " is not set; run the tests through bash .ci/run.");

    /// <summary>
    /// "t" plus the first 12 hex digits of a new GUID, 13 characters in all, so packages from
    /// different tests get distinct names in the shared folder.
    /// </summary>
    public static string NewId() => "t" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// A package as ExtensionArchive expects it: manifest.json and app/tool.exe, app/data kept
    /// across updates and removals.
    /// </summary>
    public static void Publish(string id, string version, string platform, string category = "测试", string summary = "")
    {
        // Named id-version.zip in the shared packages folder; Create mode refuses an existing
        // file, so publishing one id and version twice throws.
        using var zip = ZipFile.Open(Path.Combine(Packages, $"{id}-{version}.zip"), ZipArchiveMode.Create);
        Write(zip, "manifest.json", JsonSerializer.Serialize(new
        {
            schemaVersion = 2, id, name = "扩展 " + id, version, platform, entryPoint = "app/tool.exe", workingDirectory = "app",
            arguments = new[] { "--from-store" }, preserveData = new { files = Array.Empty<string>(), directories = new[] { "app/data" } }, summary, category,
        }));
        Write(zip, "app/tool.exe", "tool " + version);
    }

    private static void Write(ZipArchive zip, string name, string text)
    {
        // UTF-8 without a byte order mark, so each entry begins directly with its text.
        using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
        writer.Write(text);
    }
}

sealed class FakeClipboard : IMefProvider, IClipboard
{
    public List<string> Copied { get; } = [];
    /// <summary>
    /// Answers every import with itself; a T it does not implement fails the cast at runtime.
    /// </summary>
    public T Import<T>() => (T)(object)this;
    /// <summary>
    /// Records each text in call order instead of touching the system clipboard.
    /// </summary>
    public Task SetClipboardTextAsync(string text) { Copied.Add(text); return Task.CompletedTask; }
}

/// <summary>
/// The services the window registers, with the pickers and the extension start handed in.
/// </summary>
sealed class Toolbox : IDisposable
{
    public BunitContext Context { get; } = new();
    public TempFolder Data { get; } = new();
    public LauncherService Launcher { get; }
    public ExtensionStoreService Store { get; }
    public FakeClipboard Clipboard { get; } = new();
    public List<ProcessStartInfo> Started { get; } = [];
    public string? PickedProgram { get; set; }
    public string? PickedDirectory { get; set; }
    public bool Running { get; set; }

    public Toolbox(Action<string>? prepare = null)
    {
        // Runs before any service is built, so files it writes into the data folder are already
        // present when the services start.
        prepare?.Invoke(Data.Path);
        // The pickers read PickedProgram and PickedDirectory at call time, so a test sets them
        // before pressing the button that asks.
        Launcher = new LauncherService(Data.Path, () => Task.FromResult(PickedProgram), () => Task.FromResult(PickedDirectory),
            _ => null, () => false, _ => { }, () => Task.CompletedTask, () => Task.CompletedTask);
        // Reports Running for any argument and records each ProcessStartInfo in Started instead of
        // launching a process.
        Store = new ExtensionStoreService(Data.Path, _ => Running, Started.Add, StoreServer.Url);
        Context.Services.AddSingleton<ILauncherService>(Launcher);
        Context.Services.AddSingleton<IExtensionStoreService>(Store);
        Context.Services.AddSingleton<ILauncherUpdateService>(new LauncherUpdateService(StoreServer.Url, Data.Path, () => { }));
        Context.Services.AddSingleton<IMefProvider>(Clipboard);
    }

    /// <summary>
    /// Parses launcher.json from the data folder on each call and throws if it has not been written
    /// yet.
    /// </summary>
    public JsonElement Saved() => JsonDocument.Parse(File.ReadAllText(Path.Combine(Data.Path, "launcher.json"))).RootElement;

    public void Dispose()
    {
        // The bunit context goes first so components are gone before the services they use; the
        // data folder is deleted last, after every service is disposed.
        Context.Dispose();
        Launcher.Dispose();
        Store.Dispose();
        Data.Dispose();
    }
}

static class Page
{
    /// <summary>
    /// Buttons whose trimmed text equals text sort first and OrderBy keeps document order within
    /// each group, so the first exact match wins, else the first containing the text; First throws
    /// when none contains it.
    /// </summary>
    public static IElement Button<T>(this IRenderedComponent<T> page, string text) where T : IComponent =>
        page.FindAll("button").OrderBy(button => button.TextContent.Trim() == text ? 0 : 1).First(button => button.TextContent.Contains(text, StringComparison.Ordinal));

    public static Task Press<T>(this IRenderedComponent<T> page, string text) where T : IComponent =>
        page.Button(text).ClickAsync(new MouseEventArgs());
}
