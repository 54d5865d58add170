/*
 * The small tools as LauncherPage places them: Base64, JSON, four-byte text and INI, each with one
 * bad input, and the copy that reaches the clipboard through IMefProvider.
 */
using System.Text;
using Bunit;
using DevToys.Blazor.Launcher;
using Microsoft.AspNetCore.Components;

namespace PersonalToolbox.Tests;

public class SmallToolTests
{
    /// <summary>
    /// Types the input into the textarea named by inputLabel, presses the button with that text,
    /// then reads the value attribute of the result textarea; the result is null if that textarea
    /// has no value attribute.
    /// </summary>
    private static async Task<string?> Convert<T>(IRenderedComponent<T> tool, string input, string inputLabel, string button, string resultLabel) where T : IComponent
    {
        await tool.Find($"textarea[aria-label='{inputLabel}']").InputAsync(new ChangeEventArgs { Value = input });
        await tool.Press(button);
        return tool.Find($"textarea[aria-label='{resultLabel}']").GetAttribute("value");
    }

    /// <summary>
    /// Opens a small tool from the launcher page's navigation, as a user does.
    /// </summary>
    private static async Task<IRenderedComponent<LauncherPage>> Open(Toolbox box, string tool)
    {
        var page = box.Context.Render<LauncherPage>();
        await page.Press(tool);
        return page;
    }

    [Fact]
    public async Task Base64EncodesAndDecodesUtf8AndCopiesTheResult()
    {
        using var box = new Toolbox();
        var page = await Open(box, "Base64 转换器");
        // FindComponents returns tools in render order, so index 0 is the Base64 tool here and the
        // JSON test takes index 1.
        var tool = page.FindComponents<LauncherTextTool>()[0];

        Assert.Equal("5Liq5Lq65bel5YW3566xIG9r", await Convert(tool, "个人工具箱 ok", "Base64 输入", "编码", "Base64 结果"));
        await tool.Press("复制结果");
        // Converting alone never copies; only the press of 复制结果 adds this single entry.
        Assert.Equal(["5Liq5Lq65bel5YW3566xIG9r"], box.Clipboard.Copied);
        Assert.Equal("个人工具箱 ok", await Convert(tool, "5Liq5Lq65bel5YW3566xIG9r", "Base64 输入", "解码", "Base64 结果"));

        // A failed decode clears the result and shows its message in .launcher-warning.
        Assert.Equal("", await Convert(tool, "不是 Base64", "Base64 输入", "解码", "Base64 结果"));
        Assert.Equal("不是有效的 Base64 文本。", tool.Find(".launcher-warning").TextContent);
        // Valid Base64 whose bytes are not UTF-8 is its own error.
        await Convert(tool, "/w==", "Base64 输入", "解码", "Base64 结果");
        // "/w==" decodes to the one byte 0xFF, which is never valid in UTF-8, so the warning
        // switches to the UTF-8 message.
        Assert.Equal("Base64 解码结果不是有效的 UTF-8 文本。", tool.Find(".launcher-warning").TextContent);
    }

    [Fact]
    public async Task JsonIsIndentedAndBadJsonShowsTheParserPlace()
    {
        using var box = new Toolbox();
        var page = await Open(box, "JSON 格式化");
        var tool = page.FindComponents<LauncherTextTool>()[1];

        var result = await Convert(tool, "{\"a\":[1,2],\"名\":\"值\"}", "JSON 输入", "校验并格式化", "JSON 结果");
        // Two-space indentation with each array item on its own line; line endings are normalised
        // so the comparison holds on any platform.
        Assert.Equal("{\n  \"a\": [\n    1,\n    2\n  ],\n  \"名\": \"值\"\n}", result?.ReplaceLineEndings("\n"));

        // The value after "a": is missing, so parsing fails at the closing brace on the second
        // input line and the error text carries that position.
        Assert.Equal("", await Convert(tool, "{\"a\":\n}", "JSON 输入", "校验并格式化", "JSON 结果"));
        var error = tool.Find(".launcher-warning").TextContent;
        Assert.StartsWith("JSON 格式错误：", error);
        Assert.Contains("LineNumber: 1", error);
    }

    [Fact]
    public async Task FourByteTextConvertsBothWaysAndRefusesBadInput()
    {
        using var box = new Toolbox();
        var page = await Open(box, "256 进制转换器");
        var tool = page.FindComponent<LauncherFourByteTool>();

        // The four characters are read as big-endian bytes: 97·2^24 + 98·2^16 + 99·256 + 100 =
        // 1633837924.
        Assert.Equal("1633837924", await Convert(tool, "abcd", "256 进制输入", "字符串 → 整数", "256 进制结果"));
        // 74305 = 0x00012241 gives bytes 0, 1, 0x22 and 0x41; the unprintable ones become octal
        // escapes, the quote is backslash-escaped and 0x41 stays A.
        Assert.Equal("\"\\000\\001\\\"A\"", await Convert(tool, "74305", "256 进制输入", "整数 → 字符串", "256 进制结果"));
        Assert.Equal("74305", await Convert(tool, "\"\\000\\001\\\"A\"", "256 进制输入", "字符串 → 整数", "256 进制结果"));

        // Numbers outside the unsigned 32-bit range are refused and the result is cleared.
        Assert.Equal("", await Convert(tool, "-1", "256 进制输入", "整数 → 字符串", "256 进制结果"));
        Assert.Contains("0 到 4294967295", tool.Find(".launcher-warning").TextContent);
        // Three characters are not four bytes, so this direction reports an error too.
        await Convert(tool, "abc", "256 进制输入", "字符串 → 整数", "256 进制结果");
        Assert.NotEmpty(tool.Find(".launcher-warning").TextContent);
    }

    [Fact]
    public async Task IniListsSectionsAndMembersAndNamesTheBadLine()
    {
        using var box = new Toolbox();
        var page = await Open(box, "INI 格式转换器");
        var tool = page.FindComponent<LauncherIniTool>();
        var input = tool.Find("textarea[aria-label='INI 输入']");

        await input.InputAsync(new ChangeEventArgs { Value = "top=1\n; 注释\n[窗口]\n宽 = 800\n高=\n[窗口]\nx=a=b" });
        await tool.Press("解析 INI");
        var sections = tool.FindAll(".launcher-ini-section");
        // The repeated header opens a third section instead of merging into the first, and members
        // before any header form their own section.
        Assert.Equal(3, sections.Count);
        Assert.Contains("节外成员", sections[0].TextContent);
        Assert.Contains("[窗口]", sections[1].TextContent);
        Assert.Contains("（空值）", sections[1].TextContent);
        // Only the first = separates key from value, so x=a=b keeps a=b.
        Assert.Contains("a=b", sections[2].TextContent);
        await tool.Find("button[aria-label='复制第 4 行值']").ClickAsync(new());
        Assert.Equal(["800"], box.Clipboard.Copied);

        await input.InputAsync(new ChangeEventArgs { Value = "[a]\nno equals sign" });
        await tool.Press("解析 INI");
        Assert.Empty(tool.FindAll(".launcher-ini-section"));
        Assert.StartsWith("INI 第 2 行：", tool.Find(".launcher-ini-toast[data-kind=error]").TextContent);
    }
}
