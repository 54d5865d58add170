/*
 * The extension store through ExtensionStoreService against the running stand-in, with packages
 * the tests publish into its folder.
 */
using System.Reflection;
using Bunit;
using DevToys.Blazor.Launcher;
using DevToys.Blazor.Launcher.Extensions;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace PersonalToolbox.Tests;

public class ExtensionStoreTests
{
    [Fact]
    public async Task BrowseSearchesFiltersPagesAndShowsDetail()
    {
        using var box = new Toolbox();
        // The category and all 25 ids come from StoreServer.NewId. The test relies on those values
        // differing from anything else in the shared packages folder, because the category filter
        // and the search text are what single out this test's packages.
        var category = "分类" + StoreServer.NewId();
        // The ids are sorted with the ordinal comparer the server uses to order extensions. That
        // lets ids[n] stand for the n-th extension in the browse results.
        var ids = Enumerable.Range(0, 25).Select(_ => StoreServer.NewId()).Order(StringComparer.Ordinal).ToList();
        // Only ids[3] gets a summary, and the summary embeds the category, so the later search can
        // match exactly one package.
        foreach (var id in ids) StoreServer.Publish(id, "1.0.0", box.Store.Platform, category, id == ids[3] ? "独特摘要" + category : "");

        // The categories endpoint lists each non-empty category once, so the new category must
        // appear after publishing.
        Assert.Contains(category, await box.Store.CategoriesAsync(default));
        // With the server's default of 24 per page, 25 extensions split into ids[0]..ids[23] on
        // page 1 and ids[24] alone on page 2.
        var second = await box.Store.BrowseAsync("", category, 2, default);
        // Total counts all 25 matching extensions, not just those on the requested page.
        Assert.Equal((25, 2), (second.Total, second.Page));
        Assert.Equal(ids[24], Assert.Single(second.Items).Id);
        // The search matches on id, name or summary, case-insensitively; here only the summary of
        // ids[3] contains the text.
        var found = await box.Store.BrowseAsync("独特摘要" + category, "", 1, default);
        Assert.Equal(ids[3], Assert.Single(found.Items).Id);
        var detail = await box.Store.DetailAsync(ids[3], default);
        // Only one platform was published, so the detail holds a single current version, 1.0.0.
        Assert.Equal(("扩展 " + ids[3], "1.0.0"), (detail.Name, Assert.Single(detail.CurrentVersions).Version));

        var store = box.Context.Render<ExtensionStore>();
        // The same unique search text goes through the page's search box and form submit instead
        // of the service.
        await store.Find("input[aria-label=搜索扩展]").ChangeAsync(new ChangeEventArgs { Value = "独特摘要" + category });
        await store.Find("form").SubmitAsync();
        // Results load asynchronously after submit, so the assertion is retried until exactly one
        // card shows the expected name.
        store.WaitForAssertion(() => Assert.Contains("扩展 " + ids[3], Assert.Single(store.FindAll(".extension-card")).TextContent));
    }

    [Fact]
    public async Task InstallChecksThePackageLaunchesAndUpdatesKeepingData()
    {
        using var box = new Toolbox();
        var id = StoreServer.NewId();
        StoreServer.Publish(id, "1.0.0", box.Store.Platform);
        var extension = await box.Store.DetailAsync(id, default);
        var version = (await box.Store.CurrentAsync(id, default))!;

        // Only the expected hash is replaced. The downloaded package then fails its check, so the
        // install must throw and record nothing.
        var forged = version with { Sha256 = new string('0', 64) };
        await Assert.ThrowsAnyAsync<Exception>(() => box.Store.InstallAsync(extension, forged, new Progress<ExtensionProgress>(), default));
        Assert.Empty(box.Store.Installed);

        await box.Store.InstallAsync(extension, version, new Progress<ExtensionProgress>(), default);
        var installed = Assert.Single(box.Store.Installed);
        // "tool 1.0.0" is the executable's content for version 1.0.0, which tells the two installs
        // apart later.
        Assert.Equal("tool 1.0.0", File.ReadAllText(installed.ExecutablePath));
        // The install is also recorded by id in installed.json inside the installation folder.
        Assert.Contains(id, File.ReadAllText(Path.Combine(box.Store.InstallationDirectory, "installed.json")));
        // Launching goes through the Toolbox's Started list rather than a real process. It passes
        // exactly one argument, --from-store.
        await box.Store.LaunchAsync(id);
        var started = Assert.Single(box.Started);
        Assert.Equal((installed.ExecutablePath, "--from-store"), (started.FileName, started.ArgumentList.Single()));

        // The card on the launcher page, with its category editor.
        await box.Launcher.AddCategoryAsync("扩展");
        // The category "扩展" is added beforehand so the category select on the card can offer it.
        var page = box.Context.Render<LauncherPage>();
        Assert.Contains("扩展 " + id, page.Find(".launcher-card").TextContent);
        await page.Press("编辑分类");
        await page.Find("select[aria-label=扩展所属分类]").ChangeAsync(new ChangeEventArgs { Value = "扩展" });
        await page.Find("[aria-label=编辑扩展分类] button.primary").ClickAsync(new());
        // The chosen category is saved in launcher.json under ExtensionCategories, keyed by the
        // extension id.
        Assert.Equal("扩展", box.Saved().GetProperty("ExtensionCategories").GetProperty(id).GetString());

        // A newer version installs over the old one and carries the kept data over.
        Directory.CreateDirectory(Path.Combine(installed.Directory, "app", "data"));
        // A file under app/data stands for user data that an update must carry over.
        File.WriteAllText(Path.Combine(installed.Directory, "app", "data", "keep.txt"), "我的数据");
        // The server reports the highest version per platform as current, so publishing 1.1.0
        // makes CurrentAsync return it.
        StoreServer.Publish(id, "1.1.0", box.Store.Platform);
        var newer = (await box.Store.CurrentAsync(id, default))!;
        Assert.Equal("1.1.0", newer.Version);
        await box.Store.InstallAsync(extension, newer, new Progress<ExtensionProgress>(), default);
        // The update replaces the old install rather than adding a second one.
        var updated = Assert.Single(box.Store.Installed);
        Assert.Equal("tool 1.1.0", File.ReadAllText(updated.ExecutablePath));
        Assert.Equal("我的数据", File.ReadAllText(Path.Combine(updated.Directory, "app", "data", "keep.txt")));
    }

    [Fact]
    public async Task RemovalPreviewsAndRefusesWhileRunningOrAfterChanges()
    {
        using var box = new Toolbox();
        var id = StoreServer.NewId();
        StoreServer.Publish(id, "1.0.0", box.Store.Platform);
        await box.Store.InstallAsync(await box.Store.DetailAsync(id, default), (await box.Store.CurrentAsync(id, default))!, new Progress<ExtensionProgress>(), default);
        var directory = box.Store.Installed.Single().Directory;
        Directory.CreateDirectory(Path.Combine(directory, "app", "data"));
        File.WriteAllText(Path.Combine(directory, "app", "data", "keep.txt"), "我的数据");

        // Two previews are taken: one keeping user data and one deleting it. Only the second lists
        // files under app/data.
        var keep = await box.Store.PreviewRemovalAsync(id, false);
        var delete = await box.Store.PreviewRemovalAsync(id, true);
        Assert.DoesNotContain(keep.Files, file => file.Contains("keep.txt"));
        Assert.Contains(delete.Files, file => file.Contains("keep.txt"));

        // While Running is set, removal is refused with a message saying the extension is still
        // running.
        box.Running = true;
        var running = await Assert.ThrowsAnyAsync<Exception>(() => box.Store.RemoveAsync(keep));
        Assert.Contains("仍在运行", running.Message);
        box.Running = false;

        // The keep preview was taken before new.txt existed. Removing with it must now fail
        // because the folder has changed since the preview.
        File.WriteAllText(Path.Combine(directory, "app", "new.txt"), "变化");
        var changed = await Assert.ThrowsAnyAsync<Exception>(() => box.Store.RemoveAsync(keep));
        Assert.Contains("已变化", changed.Message);

        // Through the removal dialog: the delete-data preview, answered after the box is unchecked
        // again, must not replace the keep-data one that confirm then uses.
        var held = DispatchProxy.Create<IExtensionStoreService, HeldDeletePreviews>();
        ((HeldDeletePreviews)held).Store = box.Store;
        // The proxy is registered as IExtensionStoreService, so the rendered store page calls it
        // instead of the real service.
        box.Context.Services.AddSingleton(held);
        var store = box.Context.Render<ExtensionStore>();
        store.WaitForAssertion(() => Assert.NotEmpty(store.FindAll(".extension-card")));
        await store.Press("已安装");
        await store.Press("管理");
        await store.Press("卸载");
        // Ticking the box asks for a delete-data preview that the proxy holds. The task is kept
        // rather than awaited so the box can be unticked first.
        var late = store.Find("input[type=checkbox]").ChangeAsync(new ChangeEventArgs { Value = true });
        // Unticking asks for a keep-data preview, which the proxy passes straight through.
        await store.Find("input[type=checkbox]").ChangeAsync(new ChangeEventArgs { Value = false });
        ((HeldDeletePreviews)held).Release.SetResult();
        // Only after release does the delete-data preview finish. The page must ignore it as
        // stale, so confirmation uses the keep-data preview and app/data/keep.txt survives.
        await late;
        await store.Press("确认卸载");
        Assert.Empty(box.Store.Installed);
        Assert.Equal("我的数据", File.ReadAllText(Path.Combine(directory, "app", "data", "keep.txt")));
    }
}

/// <summary>
/// Hands every call on to the store, holding the delete-data previews until Release is set.
/// </summary>
public class HeldDeletePreviews : DispatchProxy
{
    /// <summary>
    /// This must be set before the first call, since every call other than a held preview is
    /// forwarded to it.
    /// </summary>
    public IExtensionStoreService Store = null!;
    public TaskCompletionSource Release { get; } = new();

    /// <summary>
    /// Only PreviewRemovalAsync with true as its second argument, the delete-data case, is held.
    /// Every other call is forwarded to Store by reflection with the same arguments.
    /// </summary>
    protected override object? Invoke(MethodInfo? method, object?[]? args) =>
        method!.Name == nameof(IExtensionStoreService.PreviewRemovalAsync) && args![1] is true ? Held((string)args[0]!) : method.Invoke(Store, args);

    private async Task<RemovalPreview> Held(string id)
    {
        // The preview is requested from the real store only after Release completes, so its result
        // arrives after anything the page did in the meantime.
        await Release.Task;
        return await Store.PreviewRemovalAsync(id, true);
    }
}
