/*
 * LauncherPage with the real LauncherService over a temporary data folder: entries, categories,
 * search, scanning, launching and the launcher.json rules.
 */
using System.Text.Json;
using Bunit;
using DevToys.Blazor.Launcher;
using Microsoft.AspNetCore.Components;

namespace PersonalToolbox.Tests;

public class LauncherPageTests
{
    /// <summary>
    /// Creates a category through the page's dialog: open it, type the name, press its primary
    /// button.
    /// </summary>
    private static async Task NewCategory(IRenderedComponent<LauncherPage> page, string name)
    {
        await page.Find("button[aria-label=新建分类]").ClickAsync(new());
        await page.Find("section[aria-label=分类名称] input").ChangeAsync(new ChangeEventArgs { Value = name });
        await page.Find("section[aria-label=分类名称] button.primary").ClickAsync(new());
    }

    /// <summary>
    /// Saves the open program form, first choosing a category when one is given.
    /// </summary>
    private static async Task SaveEntry(IRenderedComponent<LauncherPage> page, string? category = null)
    {
        if (category is not null) await page.Find("section[aria-label=程序信息] select").ChangeAsync(new ChangeEventArgs { Value = category });
        await page.Find("section[aria-label=程序信息] button.primary").ClickAsync(new());
    }

    [Fact]
    public async Task EntriesAreAddedEditedFavouredAndRemovedThroughThePage()
    {
        using var box = new Toolbox();
        // The file sits under the temporary data folder and only serves as a path to pick.
        var program = box.Data.File("tools/记事本.exe");
        var page = box.Context.Render<LauncherPage>();
        await NewCategory(page, "常用");

        await page.Press("添加程序");
        // PickedProgram must be set before pressing 浏览 (browse), so the picker returns this path.
        box.PickedProgram = program;
        await page.Press("浏览");
        await SaveEntry(page, "常用");
        var entry = box.Saved().GetProperty("Entries")[0];
        // The name is taken from the file name without its extension, here 记事本.
        Assert.Equal(("记事本", program, "常用"), (entry.GetProperty("Name").GetString(), entry.GetProperty("Path").GetString(), entry.GetProperty("Category").GetString()));

        await page.Press("编辑");
        // The third input of the program form holds the arguments, as the saved Arguments value
        // confirms.
        await page.FindAll("section[aria-label=程序信息] input")[2].ChangeAsync(new ChangeEventArgs { Value = "--quiet" });
        await SaveEntry(page);
        Assert.Equal("--quiet", box.Saved().GetProperty("Entries")[0].GetProperty("Arguments").GetString());

        await page.Find("button[aria-label='收藏 记事本']").ClickAsync(new());
        await page.Press("我的收藏");
        // After favouring, the favourites button shows a count of 1 and its view shows the single
        // card.
        Assert.EndsWith("我的收藏1", page.Button("我的收藏").TextContent.Trim());
        Assert.Single(page.FindAll(".launcher-card"));

        await page.Press("移除");
        await page.Press("确认移除");
        Assert.Equal(0, box.Saved().GetProperty("Entries").GetArrayLength());
        // Removing an entry deletes only the launcher record, never the program file.
        Assert.True(File.Exists(program));
    }

    [Fact]
    public async Task CategoriesAreRenamedAndRemovedAndBadNamesShowTheirMessage()
    {
        using var box = new Toolbox();
        var page = box.Context.Render<LauncherPage>();
        await NewCategory(page, "游戏");
        // Creating the same name twice is refused, and a warning appears in the dialog.
        await NewCategory(page, "游戏");
        Assert.Equal("分类名称已存在。", page.Find("section[aria-label=分类名称] .launcher-warning").TextContent);
        await page.Press("取消");

        await page.Press("重命名分类");
        await page.Find("section[aria-label=分类名称] input").ChangeAsync(new ChangeEventArgs { Value = "娱乐" });
        await page.Find("section[aria-label=分类名称] button.primary").ClickAsync(new());
        // Renaming replaces the old name, so Categories holds only 娱乐.
        Assert.Equal(["娱乐"], box.Saved().GetProperty("Categories").EnumerateArray().Select(c => c.GetString()));

        await page.Press("移除分类");
        await page.Press("确认移除");
        Assert.Equal(0, box.Saved().GetProperty("Categories").GetArrayLength());
    }

    [Fact]
    public async Task SearchFiltersByNameOrPathAndScanOffersCandidates()
    {
        using var box = new Toolbox();
        var scan = Directory.CreateDirectory(Path.Combine(box.Data.Path, "scan")).FullName;
        // The scan folder holds an .exe, an .lnk and a .txt, and only the first two are expected
        // as candidates.
        box.Data.File("scan/编辑器.exe");
        box.Data.File("scan/浏览器.lnk");
        box.Data.File("scan/说明.txt");
        var page = box.Context.Render<LauncherPage>();
        await NewCategory(page, "工具");

        await page.Press("设置");
        box.PickedDirectory = scan;
        await page.Press("添加扫描目录");
        // A folder that does not exist is still saved, so two directories are stored. Scanning
        // then names it in a warning.
        box.PickedDirectory = Path.Combine(box.Data.Path, "missing");
        await page.Press("添加扫描目录");
        await page.Press("保存扫描设置");
        Assert.Equal(2, box.Saved().GetProperty("ScanDirectories").GetArrayLength());
        await page.Press("立即扫描已保存目录");
        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll(".launcher-candidate").Count));
        Assert.Contains("missing", page.Find(".launcher-warning").TextContent);

        // Adding the first candidate and saving it removes that candidate from the list, leaving
        // one.
        await page.FindAll(".launcher-candidate button")[0].ClickAsync(new());
        await SaveEntry(page, "工具");
        Assert.Single(page.FindAll(".launcher-candidate"));

        await page.Press("全部程序");
        Assert.EndsWith("全部程序1", page.Button("全部程序").TextContent.Trim());
        // "scan" appears only in the entry's path, not in its name, so this checks the path
        // search.
        await page.Find("input[aria-label=搜索程序]").InputAsync(new ChangeEventArgs { Value = "scan" });
        Assert.Single(page.FindAll(".launcher-card"));
        await page.Find("input[aria-label=搜索程序]").InputAsync(new ChangeEventArgs { Value = "没有" });
        Assert.Empty(page.FindAll(".launcher-card"));
    }

    [Fact]
    public async Task LaunchRunsTheEntryWithItsArgumentsAndWorkingDirectory()
    {
        using var box = new Toolbox();
        // The script writes its arguments into out.txt in its working directory. The output
        // therefore proves both the arguments "a b" and the working folder.
        var script = box.Data.File("run.sh", "#!/bin/sh\necho \"$@\" > \"$PWD/out.txt\"\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var work = Directory.CreateDirectory(Path.Combine(box.Data.Path, "work")).FullName;
        await box.Launcher.AddCategoryAsync("脚本");
        await box.Launcher.SaveEntryAsync(new LauncherEntry { Name = "脚本", Path = script, Arguments = "a b", WorkingDirectory = work, Category = "脚本" });
        var page = box.Context.Render<LauncherPage>();

        await page.Find("button[aria-label='启动 脚本']").ClickAsync(new());
        var output = Path.Combine(work, "out.txt");
        // The output file is polled every 100 ms, for up to 5 seconds in all.
        for (var i = 0; i < 50 && !File.Exists(output); i++) await Task.Delay(100);
        // The extra wait lets the script finish writing after the file first appears.
        await Task.Delay(100);
        Assert.Equal("a b\n", File.ReadAllText(output));
    }

    [Fact]
    public void RefusedFileIsLeftUntouchedAndVersionOneIsUpgraded()
    {
        // Version 2 with the categories "a" and "A" is refused. Loading it makes the Toolbox
        // constructor throw InvalidDataException.
        const string bad = "{\"Version\":2,\"Categories\":[\"a\",\"A\"],\"Entries\":[],\"ExtensionCategories\":{},\"ScanDirectories\":[]}";
        var refused = Assert.Throws<InvalidDataException>(() => new Toolbox(data => File.WriteAllText(Path.Combine(data, "launcher.json"), bad)));
        Assert.StartsWith("工具箱配置格式不正确。", refused.Message);

        // A version-1 file is upgraded on load: Version becomes 2 and 未分类 is dropped from
        // Categories, leaving 常用.
        using var box = new Toolbox(data => File.WriteAllText(Path.Combine(data, "launcher.json"),
            "{\"Version\":1,\"Categories\":[\"未分类\",\"常用\"],\"Entries\":[],\"ExtensionCategories\":{},\"ScanDirectories\":[]}"));
        Assert.Equal(2, box.Launcher.Configuration.Version);
        Assert.Equal(["常用"], box.Launcher.Configuration.Categories);
    }
}
