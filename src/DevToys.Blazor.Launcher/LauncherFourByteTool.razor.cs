/*
 * A panel converts between four ASCII bytes and an unsigned big-endian integer. The user types
 * into the input box and picks a direction. ConvertText then runs the matching FourByteConversions
 * function over the whole input and shows either the result or the FormatException message. Every
 * edit goes through SetInput, which discards the previous output, error and notice, so a shown
 * result always belongs to the current text. Copying sends the output to the clipboard service
 * imported from the MEF provider and reports success or failure. All state lives in the
 * component's four string fields.
 */
using DevToys.Api;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace DevToys.Blazor.Launcher;

public class LauncherFourByteTool : ComponentBase
{
    [Inject]
    private IMefProvider Mef { get; set; } = null!;

    /// <summary>
    /// Raw text as typed; a conversion reads it only when a direction button is clicked, not on
    /// each keystroke.
    /// </summary>
    private string _input = "";
    private string _output = "";
    /// <summary>
    /// Null means no alert is rendered; it holds a conversion or copy failure message.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Null means no status line; it is set only after a successful copy.
    /// </summary>
    private string? _notice;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "launcher-text-tool");
        builder.AddAttribute(2, "aria-label", "四字节与整数转换");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "launcher-actions");
        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "class", "primary");
        // Both direction buttons pass a conversion function into the same ConvertText, so reset
        // and error handling are shared and only the function differs.
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConvertText(FourByteConversions.StringToInteger)));
        builder.AddMarkupContent(8, "字符串 → 整数");
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n        ");
        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConvertText(FourByteConversions.IntegerToString)));
        builder.AddMarkupContent(12, "整数 → 字符串");
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n        ");
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Clear));
        builder.AddMarkupContent(16, "清空");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n    ");

        // The stated range follows from four bytes: 256^4 = 4294967296 distinct values, so the
        // largest unsigned value is 4294967295.
        builder.AddMarkupContent(18, "<p class=\"launcher-tool-help\">固定 4 字节、大端、无符号，对应 <code>&gt;I4</code>。例如 <code>A000</code> 与 <code>1093677104</code> 互转；整数范围为 <code>0～4294967295</code>，超出范围会报错。</p>\n    ");
        builder.AddMarkupContent(19, "<p class=\"launcher-tool-help\">字符串可直接输入 4 个 ASCII 字符，或输入带引号的 Lua 字节串。结果带双引号，不可见字节显示为三位十进制转义，如 <code>\"\\000\\000\\000\\001\"</code>。只解析字节，不执行 Lua；内容只留在本次窗口中，不上传、不写入配置。</p>");

        if (_error != null)
        {
            builder.OpenElement(20, "p");
            builder.AddAttribute(21, "class", "launcher-warning");
            builder.AddAttribute(22, "role", "alert");
            builder.AddContent(23, _error);
            builder.CloseElement();
        }
        if (_notice != null)
        {
            builder.OpenElement(24, "p");
            builder.AddAttribute(25, "role", "status");
            builder.AddContent(26, _notice);
            builder.CloseElement();
        }

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "launcher-tool-editors");

        builder.OpenElement(29, "label");
        builder.AddAttribute(30, "class", "launcher-tool-editor");
        builder.AddMarkupContent(31, "<span>输入</span>");
        builder.OpenElement(32, "textarea");
        builder.AddAttribute(33, "aria-label", "256 进制输入");
        builder.AddAttribute(34, "spellcheck", "false");
        builder.AddAttribute(35, "placeholder", "输入 A000 或 1093677104，然后选择转换方向");
        builder.AddAttribute(36, "value", BindConverter.FormatValue(_input));
        // Binding on oninput fires on every keystroke, so any earlier output is cleared as soon as
        // the text changes.
        builder.AddAttribute(37, "oninput", EventCallback.Factory.CreateBinder(this, value => SetInput(value ?? ""), _input));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(38, "\n        ");

        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "launcher-tool-editor");
        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "launcher-tool-output-heading");
        builder.AddMarkupContent(43, "<label for=\"fourbyte-output\">结果</label>");
        builder.OpenElement(44, "button");
        // Copy is disabled while there is no output, which includes the state after any failed
        // conversion.
        builder.AddAttribute(45, "disabled", string.IsNullOrEmpty(_output));
        builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyOutput));
        builder.AddMarkupContent(47, "复制结果");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(48, "\n            ");
        builder.OpenElement(49, "textarea");
        builder.AddAttribute(50, "id", "fourbyte-output");
        builder.AddAttribute(51, "aria-label", "256 进制结果");
        builder.AddAttribute(52, "spellcheck", "false");
        builder.AddAttribute(53, "readonly");
        builder.AddAttribute(54, "placeholder", "处理结果显示在这里");
        builder.AddAttribute(55, "value", BindConverter.FormatValue(_output));
        builder.AddAttribute(56, "onchange", EventCallback.Factory.CreateBinder(this, value => _output = value ?? "", _output));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void SetInput(string value)
    {
        // Clearing output, error and notice along with the new text keeps the panel from showing a
        // result or message for text that has since changed.
        _input = value;
        _output = "";
        _error = null;
        _notice = null;
    }

    private void Clear() => SetInput("");

    /// <summary>
    /// The output is emptied before the conversion runs, so a failed conversion shows only its
    /// error and never a stale result.
    /// </summary>
    private void ConvertText(Func<string, string> conversion)
    {
        _output = "";
        _error = null;
        _notice = null;

        try
        {
            _output = conversion(_input);
        }
        catch (FormatException ex)
        {
            _error = ex.Message;
        }
    }

    /// <summary>
    /// Both messages are cleared first, so exactly one of notice or error describes the latest copy
    /// attempt. The clipboard service is imported on each call, and any exception is reported with
    /// a prefixed message instead of propagating.
    /// </summary>
    private async Task CopyOutput()
    {
        _notice = null;
        _error = null;
        try
        {
            await Mef.Import<IClipboard>().SetClipboardTextAsync(_output);
            _notice = "结果已复制。";
        }
        catch (Exception ex)
        {
            _error = "复制失败：" + ex.Message;
        }
    }
}
