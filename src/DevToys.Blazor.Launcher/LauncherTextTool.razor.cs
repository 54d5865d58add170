/*
 * One panel serves two small tools: with IsBase64 it encodes text as UTF-8 Base64 and decodes it
 * back, otherwise it checks JSON and rewrites it with indentation. The user types into the input
 * box and picks an action; the result or the failure message replaces any earlier one, and every
 * edit clears both, as in the four-byte tool. Copying sends the output to the clipboard service
 * imported from the MEF provider.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using DevToys.Api;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace DevToys.Blazor.Launcher;

public class LauncherTextTool : ComponentBase
{
    /// <summary>
    /// Strict UTF-8: decoded bytes that are not valid UTF-8 throw instead of becoming U+FFFD.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// Relaxed escaping keeps Chinese and other non-ASCII text readable in the indented output.
    /// </summary>
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    [Inject]
    private IMefProvider Mef { get; set; } = null!;

    [Parameter]
    public bool IsBase64 { get; set; }

    /// <summary>
    /// The page keeps the panel rendered while another view is shown; a copy notice does not
    /// outlive the panel being hidden.
    /// </summary>
    [Parameter]
    public bool IsVisible { get; set; }

    private string _input = "";
    private string _output = "";
    private string? _error;
    private string? _notice;

    protected override void OnParametersSet()
    {
        if (!IsVisible) _notice = null;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "launcher-text-tool");
        builder.AddAttribute(2, "aria-label", IsBase64 ? "Base64 编码与解码" : "JSON 校验与格式化");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "launcher-actions");
        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "class", "primary");
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConvertText(IsBase64 ? Encode : Indent)));
        builder.AddContent(8, IsBase64 ? "编码" : "校验并格式化");
        builder.CloseElement();
        if (IsBase64)
        {
            builder.AddMarkupContent(9, "\n        ");
            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConvertText(Decode)));
            builder.AddMarkupContent(12, "解码");
            builder.CloseElement();
        }
        builder.AddMarkupContent(13, "\n        ");
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetInput("")));
        builder.AddMarkupContent(16, "清空");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n    ");

        builder.AddMarkupContent(18, IsBase64
            ? "<p class=\"launcher-tool-help\">编码按 UTF-8 处理文本；解码要求标准 Base64，结果须为有效的 UTF-8 文本。内容只留在本次窗口中，不上传、不写入配置。</p>"
            : "<p class=\"launcher-tool-help\">校验 JSON 语法，通过后以两个空格缩进输出；格式错误会显示出错的行和位置。内容只留在本次窗口中，不上传、不写入配置。</p>");

        if (_error != null)
        {
            builder.OpenElement(19, "p");
            builder.AddAttribute(20, "class", "launcher-warning");
            builder.AddAttribute(21, "role", "alert");
            builder.AddContent(22, _error);
            builder.CloseElement();
        }
        if (_notice != null)
        {
            builder.OpenElement(23, "p");
            builder.AddAttribute(24, "role", "status");
            builder.AddContent(25, _notice);
            builder.CloseElement();
        }

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "launcher-tool-editors");

        builder.OpenElement(28, "label");
        builder.AddAttribute(29, "class", "launcher-tool-editor");
        builder.AddMarkupContent(30, "<span>输入</span>");
        builder.OpenElement(31, "textarea");
        builder.AddAttribute(32, "aria-label", IsBase64 ? "Base64 输入" : "JSON 输入");
        builder.AddAttribute(33, "spellcheck", "false");
        builder.AddAttribute(34, "placeholder", IsBase64 ? "输入要编码的文本或要解码的 Base64" : "粘贴要校验的 JSON");
        builder.AddAttribute(35, "value", BindConverter.FormatValue(_input));
        builder.AddAttribute(36, "oninput", EventCallback.Factory.CreateBinder(this, value => SetInput(value ?? ""), _input));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(37, "\n        ");

        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "launcher-tool-editor");
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "launcher-tool-output-heading");
        builder.AddMarkupContent(42, IsBase64 ? "<label for=\"base64-output\">结果</label>" : "<label for=\"json-output\">结果</label>");
        builder.OpenElement(43, "button");
        builder.AddAttribute(44, "disabled", string.IsNullOrEmpty(_output));
        builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyOutput));
        builder.AddMarkupContent(46, "复制结果");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(47, "\n            ");
        builder.OpenElement(48, "textarea");
        builder.AddAttribute(49, "id", IsBase64 ? "base64-output" : "json-output");
        builder.AddAttribute(50, "aria-label", IsBase64 ? "Base64 结果" : "JSON 结果");
        builder.AddAttribute(51, "spellcheck", "false");
        builder.AddAttribute(52, "readonly");
        builder.AddAttribute(53, "placeholder", "处理结果显示在这里");
        builder.AddAttribute(54, "value", BindConverter.FormatValue(_output));
        builder.AddAttribute(55, "onchange", EventCallback.Factory.CreateBinder(this, value => _output = value ?? "", _output));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private static string Encode(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Surrounding whitespace is ignored; both failures become FormatException so ConvertText
    /// shows them the same way.
    /// </summary>
    private static string Decode(string text)
    {
        byte[] bytes;
        try { bytes = Convert.FromBase64String(text.Trim()); }
        catch (FormatException) { throw new FormatException("不是有效的 Base64 文本。"); }
        try { return Utf8.GetString(bytes); }
        catch (ArgumentException) { throw new FormatException("Base64 解码结果不是有效的 UTF-8 文本。"); }
    }

    /// <summary>
    /// The parser's message already names the line and byte position, counted from zero.
    /// </summary>
    private static string Indent(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            return JsonSerializer.Serialize(document.RootElement, Indented);
        }
        catch (JsonException ex) { throw new FormatException("JSON 格式错误：" + ex.Message); }
    }

    private void SetInput(string value)
    {
        _input = value;
        _output = "";
        _error = null;
        _notice = null;
    }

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
