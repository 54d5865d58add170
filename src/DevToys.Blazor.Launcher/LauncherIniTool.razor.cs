/*
 * A panel parses INI text with IniConversions.Parse and renders the resulting sections and members
 * as tables, with a copy button in each name and value cell. Feedback appears as short toasts.
 * ShowNotice replaces any current toast, bumps _noticeVersion and starts a four-second timer tied
 * to a fresh CancellationTokenSource. DismissNotice cancels that source, and the timer clears the
 * toast only if its source is still the current one. Editing, clearing or re-parsing discards the
 * parsed document and any toast first, so the tables never describe stale text. Dispose marks the
 * component and cancels the pending timer, so no late callback updates it.
 */
using System.Runtime.InteropServices;
using DevToys.Api;
using DevToys.Blazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace DevToys.Blazor.Launcher;

public class LauncherIniTool : ComponentBase, IDisposable
{
    [Inject]
    private IMefProvider Mef { get; set; } = null!;

    private string _input = "";
    /// <summary>
    /// Null means nothing is parsed yet or the result was discarded; this differs from a parsed
    /// document with zero sections, which gets its own message.
    /// </summary>
    private IniDocument? _document;
    private string? _notice;
    /// <summary>
    /// Chooses both the data-kind styling and whether the toast is announced with role alert or
    /// status.
    /// </summary>
    private bool _noticeIsError;
    /// <summary>
    /// Incremented for every toast and used as its render key, so each new notice becomes a fresh
    /// element even when the text repeats.
    /// </summary>
    private long _noticeVersion;
    /// <summary>
    /// Owned by the currently running auto-dismiss timer; it serves both to cancel that timer and
    /// as an identity token the timer checks before clearing.
    /// </summary>
    private CancellationTokenSource? _noticeLifetime;
    /// <summary>
    /// Set by Dispose; it stops new toasts and stops a finishing timer from touching state or
    /// re-rendering.
    /// </summary>
    private bool _disposed;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "launcher-text-tool");
        builder.AddAttribute(2, "aria-label", "INI 项目解析");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "launcher-actions");
        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "class", "primary");
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Parse));
        builder.AddMarkupContent(8, "解析 INI");
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n        ");
        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Clear));
        builder.AddMarkupContent(12, "清空");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n    ");

        builder.AddMarkupContent(14, "<p class=\"launcher-tool-help\">支持 [节名]、成员名=值，以及以 ; 或 # 开头的整行注释。结果保留原顺序、重复节、重复成员和空值；节外成员单独列出。</p>\n    ");
        builder.AddMarkupContent(15, "<p class=\"launcher-tool-help\">成员名和值会去掉两端空白；值内的等号、引号、; 和 # 按原文保留，不做类型转换。不支持多行值或无等号的成员，格式错误会显示行号。内容不上传、不写入配置。</p>");

        if (_notice != null)
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "launcher-ini-toast");
            builder.AddAttribute(18, "data-kind", _noticeIsError ? "error" : "success");
            builder.AddAttribute(19, "role", _noticeIsError ? "alert" : "status");
            builder.AddAttribute(20, "aria-atomic", "true");
            // Keying on the version means two identical messages in a row (version 3 then 4, for
            // example) replace the element instead of patching it in place.
            builder.SetKey(_noticeVersion);
            builder.OpenElement(21, "span");
            builder.AddAttribute(22, "class", "launcher-ini-toast-message");
            builder.AddContent(23, _notice);
            builder.CloseElement();
            builder.AddMarkupContent(24, "\n            ");
            builder.OpenElement(25, "button");
            builder.AddAttribute(26, "type", "button");
            builder.AddAttribute(27, "class", "launcher-ini-toast-close");
            builder.AddAttribute(28, "title", "关闭提示");
            builder.AddAttribute(29, "aria-label", "关闭提示");
            builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissNotice));
            builder.AddContent(31, "×");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "launcher-tool-editors");

        builder.OpenElement(34, "label");
        builder.AddAttribute(35, "class", "launcher-tool-editor");
        builder.AddMarkupContent(36, "<span>INI 输入</span>");
        builder.OpenElement(37, "textarea");
        builder.AddAttribute(38, "aria-label", "INI 输入");
        builder.AddAttribute(39, "spellcheck", "false");
        builder.AddAttribute(40, "placeholder", "粘贴 INI 内容，例如 [应用] 下的 名称=个人工具箱");
        builder.AddAttribute(41, "value", BindConverter.FormatValue(_input));
        builder.AddAttribute(42, "oninput", EventCallback.Factory.CreateBinder(this, value => SetInput(value ?? ""), _input));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(43, "\n        ");

        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "launcher-tool-editor");
        builder.AddMarkupContent(46, "<div class=\"launcher-tool-output-heading\"><span>解析结果</span></div>\n            ");
        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "class", "launcher-ini-result");
        builder.AddAttribute(49, "role", "region");
        builder.AddAttribute(50, "aria-label", "INI 解析结果");

        if (_document != null)
        {
            builder.OpenElement(51, "p");
            builder.AddAttribute(52, "class", "launcher-ini-summary");
            builder.AddAttribute(53, "role", "status");
            // Only named sections are counted. With a nameless out-of-section group and two named
            // sections, the summary reads 2 sections, while MemberCount still includes the
            // nameless group's members.
            builder.AddContent(54, _document.Sections.Count(section => section.Name != null));
            builder.AddMarkupContent(55, " 个节 · ");
            builder.AddContent(56, _document.MemberCount);
            builder.AddMarkupContent(57, " 个成员（包含重复项）");
            builder.CloseElement();

            foreach (var section in _document.Sections)
            {
                builder.OpenElement(58, "article");
                builder.AddAttribute(59, "class", "launcher-ini-section");
                builder.OpenElement(60, "h2");
                // A null section name marks members that appear before any section header.
                builder.AddContent(61, section.Name == null ? "节外成员" : "[" + section.Name + "]");
                builder.OpenElement(62, "small");
                builder.AddContent(63, section.Members.Count);
                builder.AddMarkupContent(64, " 个成员");
                builder.CloseElement();
                builder.CloseElement();

                // A section with a header but no members gets a sentence instead of an empty
                // table.
                if (section.Members.Count == 0)
                {
                    builder.AddMarkupContent(65, "<p>此节没有成员。</p>");
                }
                else
                {
                    builder.OpenElement(66, "table");
                    builder.AddAttribute(67, "aria-label", section.Name == null ? "节外成员" : section.Name + " 的成员");
                    builder.AddMarkupContent(68, "<thead><tr><th scope=\"col\">成员名</th><th scope=\"col\">值</th><th scope=\"col\">行号</th></tr></thead>\n                                    ");
                    builder.OpenElement(69, "tbody");
                    foreach (var member in section.Members)
                    {
                        builder.OpenElement(70, "tr");

                        builder.OpenElement(71, "td");
                        builder.OpenElement(72, "div");
                        builder.AddAttribute(73, "class", "launcher-ini-cell");
                        builder.OpenElement(74, "span");
                        builder.AddAttribute(75, "class", "launcher-ini-cell-text");
                        builder.AddContent(76, member.Name);
                        builder.CloseElement();
                        builder.OpenElement(77, "button");
                        builder.AddAttribute(78, "type", "button");
                        builder.AddAttribute(79, "class", "launcher-ini-copy");
                        builder.AddAttribute(80, "title", "复制成员名");
                        builder.AddAttribute(81, "aria-label", $"复制第 {member.LineNumber} 行成员名");
                        // The foreach variable is fresh on each iteration, so each button's lambda
                        // copies its own row's name.
                        builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CopyText(member.Name, "成员名")));
                        builder.OpenComponent<FontIcon>(83);
                        builder.AddComponentParameter(84, "Glyph", 62251);
                        builder.AddComponentParameter(85, "Width", 14);
                        builder.AddComponentParameter(86, "Height", 14);
                        builder.CloseComponent();
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(87, "\n                                                ");

                        builder.OpenElement(88, "td");
                        builder.OpenElement(89, "div");
                        builder.AddAttribute(90, "class", "launcher-ini-cell");
                        builder.OpenElement(91, "span");
                        builder.AddAttribute(92, "class", "launcher-ini-cell-text");
                        // An empty value shows placeholder text in the cell, but its copy button
                        // still copies the empty string itself.
                        if (member.Value.Length == 0)
                        {
                            builder.AddMarkupContent(93, "<span class=\"launcher-ini-empty\">（空值）</span>");
                        }
                        else
                        {
                            builder.AddContent(94, member.Value);
                        }
                        builder.CloseElement();
                        builder.OpenElement(95, "button");
                        builder.AddAttribute(96, "type", "button");
                        builder.AddAttribute(97, "class", "launcher-ini-copy");
                        builder.AddAttribute(98, "title", "复制值");
                        builder.AddAttribute(99, "aria-label", $"复制第 {member.LineNumber} 行值");
                        builder.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CopyText(member.Value, "值")));
                        builder.OpenComponent<FontIcon>(101);
                        builder.AddComponentParameter(102, "Glyph", 62251);
                        builder.AddComponentParameter(103, "Width", 14);
                        builder.AddComponentParameter(104, "Height", 14);
                        builder.CloseComponent();
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(105, "\n                                                ");

                        builder.OpenElement(106, "td");
                        builder.AddContent(107, member.LineNumber);
                        builder.CloseElement();

                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // Reached only after a successful parse with no sections, so the summary above reads
            // zero sections and zero members.
            if (_document.Sections.Count == 0)
            {
                builder.AddMarkupContent(108, "<p>没有节或成员；空行和整行注释不列入结果。</p>");
            }
        }
        else
        {
            builder.AddMarkupContent(109, "<p>点击“解析 INI”后，列出所有节、成员和值。</p>");
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Any edit drops the parsed tables and the toast, so the result area returns to its prompt
    /// until Parse runs again.
    /// </summary>
    private void SetInput(string value)
    {
        _input = value;
        _document = null;
        DismissNotice();
    }

    private void Clear() => SetInput("");

    private void Parse()
    {
        // The old document and toast are cleared first, so a failed parse shows only the error
        // toast and no tables from an earlier parse.
        _document = null;
        DismissNotice();

        try
        {
            _document = IniConversions.Parse(_input);
        }
        catch (FormatException ex)
        {
            ShowNotice(ex.Message, isError: true);
        }
    }

    private async Task CopyText(string text, string field)
    {
        // The previous toast is removed before the await, so no old message lingers while the
        // clipboard call is pending.
        DismissNotice();
        try
        {
            await Mef.Import<IClipboard>().SetClipboardTextAsync(text);
            ShowNotice(field + "已复制。", isError: false);
        }
        catch (ExternalException ex) when (ex.HResult == unchecked((int)0x800401D0))
        {
            ShowNotice("复制失败：剪贴板暂时被占用，请稍后再试。", isError: true);
        }
        catch (Exception ex)
        {
            ShowNotice("复制失败：" + ex.Message, isError: true);
        }
    }

    private void ShowNotice(string message, bool isError)
    {
        // After Dispose no toast or timer is created, since nothing could render or cancel it.
        if (_disposed)
        {
            return;
        }
        // Cancelling the old timer lets it stop early. Even if it had finished, the reference
        // check in DismissNoticeAfterDelayAsync would stop it from clearing this newer toast.
        DismissNotice();
        _notice = message;
        _noticeIsError = isError;
        _noticeVersion++;
        var lifetime = new CancellationTokenSource();
        _noticeLifetime = lifetime;
        // The timer is not awaited, so the caller returns at once and its event re-render shows
        // the toast immediately.
        _ = DismissNoticeAfterDelayAsync(lifetime);
    }

    private async Task DismissNoticeAfterDelayAsync(CancellationTokenSource lifetime)
    {
        try
        {
            // 短反馈自动清除，不阻塞重新解析或继续操作。
            await Task.Delay(TimeSpan.FromSeconds(4), lifetime.Token);
            // The delay resumes outside the renderer's context, so the state change and
            // StateHasChanged are marshalled through InvokeAsync. No UI event triggers this
            // render, so StateHasChanged is required.
            await InvokeAsync(() =>
            {
                // If a newer toast replaced this one or the component was disposed, this timer
                // leaves everything as it is.
                if (!_disposed && ReferenceEquals(_noticeLifetime, lifetime))
                {
                    _notice = null;
                    _noticeLifetime = null;
                    StateHasChanged();
                }
            });
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            // 用户关闭或下一次反馈会主动取消旧计时。
        }
        finally
        {
            // Each source is disposed here on every path; DismissNotice only cancels it, so this
            // task is the one place that releases it.
            lifetime.Dispose();
        }
    }

    /// <summary>
    /// This method does not render by itself; when event handlers call it, their own re-render
    /// hides the toast.
    /// </summary>
    private void DismissNotice()
    {
        _noticeLifetime?.Cancel();
        _noticeLifetime = null;
        _notice = null;
    }

    public void Dispose()
    {
        // The flag is set before cancelling, so a timer that already passed its delay also sees it
        // and skips StateHasChanged.
        _disposed = true;
        DismissNotice();
    }
}
