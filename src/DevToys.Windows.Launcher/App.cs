/*
 * Starts the toolbox: DevToys.exe loads Data\launcher.json beside itself through LauncherService,
 * creates the extension store and update services, and shows LauncherPage in a BlazorWebView in
 * the main window. A configuration file that LauncherStore refuses stops the start with its
 * message and is left as it is. The window gets a DockController and a TrayController, which are
 * restored when it closes and disposed on exit. The argument --ball, used by the startup shortcut,
 * opens in floating-ball mode. The store server address comes from TOOLBOX_STORE_URL; unset means
 * the official server. The Windows-only parts of LauncherService (pickers, startup shortcut, icons,
 * docking on the UI thread) are written here.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using DevToys.Api;
using DevToys.Blazor.Launcher;
using DevToys.Blazor.Launcher.Extensions;
using Microsoft.AspNetCore.Components.WebView.Wpf;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using DrawingIcon = System.Drawing.Icon;
using DrawingImageFormat = System.Drawing.Imaging.ImageFormat;

namespace DevToys.Windows.Launcher;

public static class App
{
    /// <summary>
    /// The startup-folder shortcut starts the toolbox with this argument.
    /// </summary>
    private const string BallArgument = "--ball";

    [STAThread]
    public static void Main(string[] args)
    {
        var application = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        var window = new Window { Title = "个人工具箱", Width = 1180, Height = 780, MinWidth = 720, MinHeight = 480 };
        var dock = new DockController(window);
        var programDirectory = AppContext.BaseDirectory;
        var dataDirectory = Path.Combine(programDirectory, "Data");
        var serverUrl = Environment.GetEnvironmentVariable("TOOLBOX_STORE_URL") is { Length: > 0 } configured
            ? configured : ExtensionStoreService.OfficialServerUrl;
        LauncherService launcher;
        ExtensionStoreService store;
        try
        {
            launcher = new LauncherService(
                dataDirectory,
                () => window.Dispatcher.InvokeAsync(() => PickProgram(window)).Task,
                () => window.Dispatcher.InvokeAsync(() => PickDirectory(window)).Task,
                IconData,
                () => File.Exists(StartupShortcut),
                SetStartup,
                () => window.Dispatcher.InvokeAsync(dock.Enter).Task,
                () => window.Dispatcher.InvokeAsync(dock.Exit).Task);
            store = new ExtensionStoreService(dataDirectory, serverUrl: serverUrl);
        }
        catch (Exception ex) when (ex is InvalidDataException or JsonException or IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(ex.Message, "个人工具箱无法启动");
            return;
        }

        var services = new ServiceCollection();
        services.AddWpfBlazorWebView();
        services.AddSingleton<ILauncherService>(launcher);
        services.AddSingleton<IExtensionStoreService>(store);
        services.AddSingleton<ILauncherUpdateService>(new LauncherUpdateService(
            serverUrl, programDirectory, () => window.Dispatcher.InvokeAsync(window.Close)));
        services.AddSingleton<IMefProvider>(new WindowsClipboard(window.Dispatcher));
        var view = new BlazorWebView { HostPage = @"wwwroot\index.html", Services = services.BuildServiceProvider() };
        view.RootComponents.Add(new RootComponent { Selector = "#app", ComponentType = typeof(LauncherPage) });
        window.Content = view;

        var tray = new TrayController(window, dock);
        window.Closing += (_, _) =>
        {
            tray.RestoreForClose();
            dock.RestoreForClose();
        };
        application.Exit += (_, _) =>
        {
            tray.Dispose();
            dock.Dispose();
            launcher.Dispose();
            store.Dispose();
        };
        window.Show();
        if (args.Contains(BallArgument)) dock.Enter();
        application.Run();
    }

    private static string StartupShortcut =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "个人工具箱.lnk");

    /// <summary>
    /// DereferenceLinks is off, so a chosen .lnk is kept as the shortcut itself.
    /// </summary>
    private static string? PickProgram(Window owner)
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择程序",
            Filter = "程序或快捷方式 (*.exe;*.lnk)|*.exe;*.lnk",
            DereferenceLinks = false
        };
        return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
    }

    private static string? PickDirectory(Window owner)
    {
        var dialog = new OpenFolderDialog { Title = "选择扫描文件夹" };
        return dialog.ShowDialog(owner) == true ? dialog.FolderName : null;
    }

    /// <summary>
    /// The shortcut is written through the Windows Script Host, which is present on every Windows.
    /// </summary>
    private static void SetStartup(bool enabled)
    {
        if (!enabled)
        {
            File.Delete(StartupShortcut);
            return;
        }
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("无法创建开机启动快捷方式。"))!;
        dynamic shortcut = shell.CreateShortcut(StartupShortcut);
        shortcut.TargetPath = Environment.ProcessPath;
        shortcut.Arguments = BallArgument;
        shortcut.WorkingDirectory = AppContext.BaseDirectory;
        shortcut.Save();
    }

    /// <summary>
    /// A program that no longer exists gets no icon, and the card shows its placeholder.
    /// </summary>
    private static string? IconData(string path)
    {
        if (!File.Exists(path)) return null;
        using var icon = DrawingIcon.ExtractAssociatedIcon(path);
        if (icon is null) return null;
        using var bitmap = icon.ToBitmap();
        using var stream = new MemoryStream();
        bitmap.Save(stream, DrawingImageFormat.Png);
        return "data:image/png;base64," + Convert.ToBase64String(stream.ToArray());
    }

    /// <summary>
    /// The small tools import IClipboard; the Windows clipboard is used on the UI thread.
    /// </summary>
    private sealed class WindowsClipboard(Dispatcher dispatcher) : IMefProvider, IClipboard
    {
        public T Import<T>() => this is T service ? service : throw new InvalidOperationException($"没有可用的 {typeof(T).Name}。");

        public Task SetClipboardTextAsync(string text) => dispatcher.InvokeAsync(() => Clipboard.SetText(text)).Task;
    }
}
