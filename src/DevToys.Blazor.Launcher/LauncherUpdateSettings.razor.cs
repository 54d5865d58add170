/*
 * The update block of the settings view. It shows the running toolbox version and contacts the
 * configured store server only when 检查更新 is clicked: the latest release for this platform is
 * compared with PersonalToolboxVersion.Value, a newer one can be prepared through the update
 * service with download progress shown, and a prepared update offers the restart that installs
 * it. Every failure ends the running step and shows its message; nothing is retried on its own.
 */
using DevToys.Blazor.Launcher.Extensions;
using DevToys.Extensions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace DevToys.Blazor.Launcher;

public class LauncherUpdateSettings : ComponentBase
{
    [Inject]
    private IExtensionStoreService Store { get; set; } = null!;

    [Inject]
    private ILauncherUpdateService Updates { get; set; } = null!;

    /// <summary>
    /// Set only when the server reports a version newer than the running one.
    /// </summary>
    private LauncherUpdateRelease? _release;
    /// <summary>
    /// Set once PrepareAsync succeeds; only then is the restart button shown.
    /// </summary>
    private LauncherPreparedUpdate? _prepared;
    private LauncherUpdateProgress? _progress;
    private string? _message;
    private string? _error;
    private bool _busy;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "article");
        builder.AddAttribute(1, "aria-label", "版本与更新");
        builder.AddMarkupContent(2, "<h2>版本与更新</h2>\n    ");
        builder.OpenElement(3, "p");
        builder.AddContent(4, $"当前版本：v{PersonalToolboxVersion.Value}");
        builder.CloseElement();

        if (_release is not null)
        {
            builder.OpenElement(5, "p");
            builder.AddContent(6, $"新版本：v{_release.Version}，安装包 {_release.Size / 1024.0 / 1024.0:0.0} MiB。{_release.Notes}");
            builder.CloseElement();
        }
        if (_progress is not null && _prepared is null)
        {
            builder.OpenElement(7, "p");
            builder.AddAttribute(8, "role", "status");
            builder.AddContent(9, $"{_progress.Message}：{_progress.ReceivedBytes} / {_progress.TotalBytes} 字节");
            builder.CloseElement();
        }
        if (_message is not null)
        {
            builder.OpenElement(10, "p");
            builder.AddAttribute(11, "role", "status");
            builder.AddContent(12, _message);
            builder.CloseElement();
        }
        if (_error is not null)
        {
            builder.OpenElement(13, "p");
            builder.AddAttribute(14, "class", "launcher-warning");
            builder.AddAttribute(15, "role", "alert");
            builder.AddContent(16, _error);
            builder.CloseElement();
        }

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "launcher-actions");
        builder.OpenElement(19, "button");
        builder.AddAttribute(20, "disabled", _busy);
        builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Check));
        builder.AddContent(22, _busy && _release is null ? "正在检查…" : "检查更新");
        builder.CloseElement();
        if (_release is not null && _prepared is null)
        {
            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "class", "primary");
            builder.AddAttribute(25, "disabled", _busy);
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Prepare));
            builder.AddContent(27, _busy ? "正在准备…" : "下载并准备更新");
            builder.CloseElement();
        }
        if (_prepared is not null)
        {
            builder.OpenElement(28, "button");
            builder.AddAttribute(29, "class", "primary");
            builder.AddAttribute(30, "disabled", _busy);
            builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Restart));
            builder.AddMarkupContent(32, "重启并安装更新");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// A new check forgets any earlier release and prepared update, so what is offered always
    /// comes from the latest answer.
    /// </summary>
    private Task Check() => Run(async () =>
    {
        _release = null;
        _prepared = null;
        _progress = null;
        using var client = new StoreClient(Store.ServerUrl);
        var release = await client.LatestReleaseAsync(Store.Platform, CancellationToken.None)
            ?? throw new InvalidDataException("更新服务器没有返回版本信息。");
        if (ExtensionContract.CompareVersions(release.Version, PersonalToolboxVersion.Value) > 0)
        {
            _release = release;
            _message = $"发现新版本 v{release.Version}。";
        }
        else _message = $"已是最新版本（v{PersonalToolboxVersion.Value}）。";
    });

    private Task Prepare() => Run(async () =>
    {
        var progress = new Progress<LauncherUpdateProgress>(value => { _progress = value; InvokeAsync(StateHasChanged); });
        _prepared = await Updates.PrepareAsync(_release!, progress, CancellationToken.None);
        _message = "更新已下载并通过校验。点击“重启并安装更新”后，工具箱将关闭并由更新程序完成安装。";
    });

    private Task Restart() => Run(() => Updates.RestartAsync(_prepared!, CancellationToken.None));

    /// <summary>
    /// Network failures, timeouts and refused packages all end here with their message.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        if (_busy) return;
        _busy = true;
        _message = null;
        _error = null;
        try { await action(); }
        catch (HttpRequestException ex) { _error = "无法连接更新服务器：" + ex.Message; }
        catch (TaskCanceledException) { _error = "连接更新服务器超时，请稍后重试。"; }
        catch (Exception ex) { _error = ex.Message; }
        finally { _busy = false; }
    }
}
