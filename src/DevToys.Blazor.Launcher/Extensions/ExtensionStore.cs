/*
 * Shows a catalogue of standalone extension programs in three views: the server's paged browse
 * results, the installed list, and installed entries whose server version is newer. Every action
 * sets private fields. The render tree then decides from which of those fields are non-null
 * whether to show the card grid, the detail dialog, the category editor, the install confirmation
 * or the removal dialog. Load rebuilds _items from the current tab, search text, category and
 * page. Installs go ConfirmInstall, then Install; removals go BeginRemoval, PreviewRemoval, then
 * Remove. Store.Changed triggers a re-render, and _lifetime cancels outstanding service calls when
 * the component is disposed.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DevToys.Blazor.Components;
using DevToys.Extensions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace DevToys.Blazor.Launcher.Extensions;

/// <summary>
/// Independent-program catalog.
/// </summary>
public class ExtensionStore : ComponentBase, IDisposable
{
    #region Injected objects

    /// <summary>
    /// Used only to read icon data from an installed program's executable when drawing its card.
    /// </summary>
    [Inject]
    private ILauncherService Launcher { get; set; } = null!;

    /// <summary>
    /// Supplies catalogue queries, the installed list, the machine's platform string, install,
    /// launch and removal operations, and the Changed event this component listens to.
    /// </summary>
    [Inject]
    private IExtensionStoreService Store { get; set; } = null!;

    #endregion

    #region State

    /// <summary>
    /// Used only here, to decide whether pagination shows and whether Next is enabled. BrowseAsync
    /// receives just the page number, so the button states match the server only if it also pages
    /// by this size.
    /// </summary>
    private const int PageSize = 24;

    /// <summary>
    /// Its token goes to the category, browse, detail, version-check and install calls. Dispose
    /// cancels it so those awaits stop after the component is gone.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// One of "all", "installed" or "updates". Every branch compares against these literals, so a
    /// new tab needs matching cases in Load, EmptyTitle, EmptyDescription and the toolbar.
    /// </summary>
    private string _tab = "all";
    /// <summary>
    /// An empty string matches every installed item, since Contains("") is true for any name or id.
    /// </summary>
    private string _search = "";
    /// <summary>
    /// Empty means no category filter. The select's blank option maps to this value.
    /// </summary>
    private string _category = "";
    /// <summary>
    /// _error is drawn as a page-level alert and _message as a status line. Each is rendered only
    /// when non-empty, and both can show at once.
    /// </summary>
    private string _error = "";
    private string _message = "";
    /// <summary>
    /// Options for the category select, filled by Refresh.
    /// </summary>
    private string[] _categories = [];
    /// <summary>
    /// The cards for the current tab and page. Load replaces the array rather than editing it.
    /// </summary>
    private StoreExtension[] _items = [];
    private int _page = 1;
    /// <summary>
    /// Set for the whole of Load. A second Load call while it is set is dropped, which is why the
    /// tab, search and refresh buttons are disabled on it.
    /// </summary>
    private bool _loading;
    private bool _removing;
    /// <summary>
    /// Only updated on the "all" tab. It drives the pagination text and the Next button.
    /// </summary>
    private int _total;
    /// <summary>
    /// A non-null value opens the detail dialog for that extension.
    /// </summary>
    private StoreExtension? _detail;
    /// <summary>
    /// Set together with _pendingVersion by ConfirmInstall and cleared together by CancelInstall. A
    /// non-null value opens the install confirmation.
    /// </summary>
    private StoreExtension? _pendingInstall;
    private StoreVersion? _pendingVersion;
    /// <summary>
    /// Id of the extension currently installing. While it is non-null, every other install or
    /// update button and the Refresh button are disabled, so the UI starts one install at a time.
    /// </summary>
    private string? _installing;
    private string _progressMessage = "";
    /// <summary>
    /// Error text shown inside whichever dialog is open, kept apart from the page-level _error.
    /// </summary>
    private string? _dialogError;
    /// <summary>
    /// A non-null value opens the removal dialog. The preview in _removal is fetched for this id.
    /// </summary>
    private string? _removalId;
    /// <summary>
    /// Drives the card's progress bar. It starts at zero, with the total taken from the package
    /// size until the first progress report arrives.
    /// </summary>
    private long _progressBytes;
    private long _progressTotal;
    /// <summary>
    /// Preview of what removal will delete. The confirm button stays disabled while this is null.
    /// </summary>
    private RemovalPreview? _removal;
    /// <summary>
    /// Bound to the removal dialog's checkbox. It is reset to false, meaning keep user data, each
    /// time a removal begins.
    /// </summary>
    private bool _deleteData;
    /// <summary>
    /// A non-null value mounts the category editor for that installed extension.
    /// </summary>
    private InstalledExtension? _categoryExtension;

    #endregion

    #region Loading

    /// <summary>
    /// Subscribes before the first Refresh, so service changes raised while loading still cause a
    /// re-render.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Store.Changed += OnChanged;
        await Refresh();
    }

    private void OnChanged(object? sender, EventArgs args)
    {
        // Changed may be raised outside the renderer's context, so the re-render is marshalled
        // through InvokeAsync. The task is discarded so the raiser is not kept waiting.
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Picks the version built for this machine's platform. Returns null when none matches, which
    /// gives the disabled no-version button; SingleOrDefault throws if two entries share the
    /// platform.
    /// </summary>
    private StoreVersion? Current(StoreExtension extension) =>
        extension.CurrentVersions.SingleOrDefault(version => version.Platform == Store.Platform);

    private static bool IsNewer(StoreVersion version, InstalledExtension local)
    {
        // Requires strictly greater, so a server version equal to the local one is never offered
        // as an update.
        return ExtensionContract.CompareVersions(version.Version, local.Version) > 0;
    }

    /// <summary>
    /// Heading for the empty state, chosen by tab, with the default case covering "all".
    /// </summary>
    private string EmptyTitle => _tab switch
    {
        "installed" => "尚未安装扩展",
        "updates" => "没有已确认的可更新扩展",
        _ => "没有匹配的扩展"
    };

    /// <summary>
    /// Explanation under the empty-state heading. On the updates tab it makes clear that failed
    /// checks are not treated as up to date.
    /// </summary>
    private string EmptyDescription => _tab switch
    {
        "installed" => "在全部扩展中安装程序后，可以在这里管理，也可以在全部程序中打开。",
        "updates" => "仅依据本次成功查询的同架构版本判断；请求失败不等于已经是最新版。",
        _ => "试试调整搜索或分类，或刷新服务端列表。"
    };

    /// <summary>
    /// Goes back to page 1, because a new search or category can leave fewer pages than the current
    /// page number.
    /// </summary>
    private async Task Search()
    {
        _page = 1;
        await Load();
    }

    private async Task SwitchTab(string tab)
    {
        _tab = tab;
        _page = 1;
        await Load();
    }

    /// <summary>
    /// Never reached below page 1 from the UI, because the Previous button is disabled at page 1.
    /// </summary>
    private async Task Previous()
    {
        _page--;
        await Load();
    }

    /// <summary>
    /// The Next button is disabled once _page * PageSize reaches _total, which bounds this
    /// increment.
    /// </summary>
    private async Task Next()
    {
        _page++;
        await Load();
    }

    /// <summary>
    /// A category failure is reported but does not stop the list from loading. _error is cleared
    /// first, and Load may overwrite it with its own failure.
    /// </summary>
    private async Task Refresh()
    {
        _error = "";
        try { _categories = await Store.CategoriesAsync(_lifetime.Token); }
        catch (Exception ex) { _error = $"分类读取失败：{ex.Message}"; }
        await Load();
    }

    /// <summary>
    /// Rebuilds _items for the current tab. "all" asks the server for one page; the other tabs
    /// filter the local installed list, and "updates" checks each match against the server.
    /// </summary>
    private async Task Load()
    {
        // Drops overlapping calls instead of queueing them. Any page or tab change the caller
        // already made stays in place.
        if (_loading) return;
        _loading = true;
        // Clearing _message here means any success text must be set after Load returns; Remove
        // relies on this.
        _message = "";
        // Emptied up front, so a failed load shows the empty state rather than stale cards from
        // the previous view.
        _items = [];
        try
        {
            if (_tab == "all")
            {
                var result = await Store.BrowseAsync(_search, _category, _page, _lifetime.Token);
                _items = result.Items;
                _total = result.Total;
                // Returning inside try still runs the finally, so _loading is cleared on this path
                // too.
                return;
            }

            // The installed and updates tabs have no paging: every matching installed entry lands
            // in one list.
            var local = new List<StoreExtension>();
            var failures = new List<string>();
            foreach (var item in Store.Installed)
            {
                // Category must match exactly. The search text matches the name ignoring case
                // under the current culture, or the id ignoring case ordinally. Example: search
                // "ab" matches the id "X.AB.Tool" even when the name lacks it.
                if ((_category.Length == 0 || item.Category == _category) &&
                    (item.Name.Contains(_search, StringComparison.CurrentCultureIgnoreCase) ||
                     item.Id.Contains(_search, StringComparison.OrdinalIgnoreCase)))
                {
                    // The installed tab needs no network and shows local summaries only.
                    if (_tab == "installed") local.Add(LocalSummary(item));
                    else
                    {
                        // One server request per matching installed item, run one after another. A
                        // failure is collected and the loop carries on, so one bad item does not
                        // hide the rest.
                        try
                        {
                            StoreVersion current = await Store.CurrentAsync(item.Id, _lifetime.Token);
                            // Only strictly newer versions are listed. Replacing the version list
                            // with the one fetched lets the card's Current() find it and show
                            // Update, but only if its Platform equals Store.Platform.
                            if (IsNewer(current, item))
                                local.Add(LocalSummary(item) with { CurrentVersions = [current] });
                        }
                        catch (Exception ex) { failures.Add($"{item.Name}：{ex.Message}"); }
                    }
                }
            }
            _items = local.ToArray();
            // Names every item whose check failed, joined into one alert, while the items that
            // succeeded still show.
            if (failures.Count > 0) _error = $"以下扩展未完成更新检查：{string.Join("；", failures)}";
        }
        catch (Exception ex) { _error = ex.Message; }
        finally { _loading = false; }
    }

    /// <summary>
    /// Builds a catalogue entry from the local install record. The summary text depends on whether
    /// removal was left pending, and the remaining fields get null or empty values because no
    /// server data is involved.
    /// </summary>
    private StoreExtension LocalSummary(InstalledExtension local) => new(
        local.Id,
        local.Name,
        local.RemovalPending ? "卸载尚未完成，启动已禁用。进入管理重新确认并完成卸载。" : "已安装的独立程序。点击打开，或进入管理查看详情与卸载。",
        local.Category,
        null,
        [],
        "",
        null);

    /// <summary>
    /// On the installed tab a known local entry is shown without a server call. Otherwise the full
    /// detail is fetched, and a failure goes to the page alert because no dialog is open yet.
    /// </summary>
    private async Task ShowDetail(string id)
    {
        _dialogError = null;
        InstalledExtension? local = Store.Installed.FirstOrDefault(item => item.Id == id);
        if (_tab == "installed" && local != null)
        {
            _detail = LocalSummary(local);
            return;
        }

        try
        {
            _detail = await Store.DetailAsync(id, _lifetime.Token);
        }
        catch (Exception ex) { _error = ex.Message; }
    }

    private void CloseDetail()
    {
        _detail = null;
        _dialogError = null;
    }

    /// <summary>
    /// Closes the detail dialog first so only the category editor overlay is shown.
    /// </summary>
    private void EditCategory(InstalledExtension local)
    {
        _detail = null;
        _categoryExtension = local;
    }

    /// <summary>
    /// Stores the chosen extension and version for the confirmation dialog and closes the detail
    /// dialog, so two overlays are never open at once from this path.
    /// </summary>
    private void ConfirmInstall(StoreExtension extension, StoreVersion version)
    {
        _pendingInstall = extension;
        _pendingVersion = version;
        _detail = null;
    }

    private void CancelInstall()
    {
        _pendingInstall = null;
        _pendingVersion = null;
    }

    private async Task Install()
    {
        // The pending fields are captured before CancelInstall clears them. Clearing them closes
        // the confirmation dialog while the install runs.
        StoreExtension extension = _pendingInstall!;
        StoreVersion version = _pendingVersion!;
        CancelInstall();
        _installing = extension.Id;
        // The chained assignment clears both banners at once.
        _error = _message = "";
        _progressBytes = 0;
        // Gives the bar a maximum before the first progress report arrives.
        _progressTotal = version.Size;
        // Each report is applied through InvokeAsync and followed by StateHasChanged, so the bar
        // moves during the long install await and not only when it ends.
        var progress = new Progress<ExtensionProgress>(value => InvokeAsync(() =>
        {
            _progressBytes = value.ReceivedBytes;
            _progressTotal = value.TotalBytes;
            _progressMessage = value.Message;
            StateHasChanged();
        }));
        try
        {
            await Store.InstallAsync(extension, version, progress, _lifetime.Token);
            // The message states the program was not launched; the install only places it on disk.
            _message = $"{extension.Name}已安装，可以点击打开。程序没有自动启动。";
        }
        catch (Exception ex) { _error = ex.Message; }
        finally { _installing = null; }
    }

    /// <summary>
    /// Can be reached from a card or from the detail dialog, so a failure is written to both the
    /// page alert and the dialog error.
    /// </summary>
    private async Task Open(string id)
    {
        try
        {
            await Store.LaunchAsync(id);
            _message = "已请求启动程序。";
        }
        catch (Exception ex)
        {
            _error = ex.Message;
            _dialogError = ex.Message;
        }
    }

    /// <summary>
    /// Closes the detail dialog, defaults to keeping user data, and fetches the matching preview.
    /// </summary>
    private async Task BeginRemoval(string id)
    {
        _detail = null;
        _removalId = id;
        _deleteData = false;
        await PreviewRemoval();
    }

    private async Task ChangeRemovalMode(ChangeEventArgs args)
    {
        // A checkbox change carries a boxed bool. Anything other than true, including null, counts
        // as unchecked.
        _deleteData = args.Value is true;
        await PreviewRemoval();
    }

    /// <summary>
    /// The preview depends on _deleteData, so it is fetched again on every mode change. Clearing it
    /// first keeps the confirm button disabled until the new preview arrives. A preview or error
    /// that arrives after the id or mode has changed again is dropped, so a slower older request
    /// cannot make confirm remove with the other mode.
    /// </summary>
    private async Task PreviewRemoval()
    {
        _removal = null;
        _dialogError = null;
        string id = _removalId!;
        bool deleteData = _deleteData;
        try
        {
            var preview = await Store.PreviewRemovalAsync(id, deleteData);
            if (id == _removalId && deleteData == _deleteData) _removal = preview;
        }
        catch (Exception ex) { if (id == _removalId && deleteData == _deleteData) _dialogError = ex.Message; }
    }

    private void CancelRemoval()
    {
        _removalId = null;
        _removal = null;
    }

    private async Task Remove()
    {
        _removing = true;
        try
        {
            // Passes the preview object itself, so the removal acts on the previewed result and
            // not on a fresh lookup.
            await Store.RemoveAsync(_removal!);
            CancelRemoval();
            await Load();
            // Set after Load, because Load clears _message.
            _message = "扩展已卸载。";
        }
        catch (Exception ex) { _dialogError = ex.Message; }
        finally { _removing = false; }
    }

    /// <summary>
    /// Unsubscribing stops the service from re-rendering a disposed component. Cancelling before
    /// disposing stops pending awaits that used the token.
    /// </summary>
    public void Dispose()
    {
        Store.Changed -= OnChanged;
        _lifetime.Cancel();
        _lifetime.Dispose();
    }

    #endregion

    #region Rendering

    /// <summary>
    /// Sequence numbers are fixed per call site and reused inside loops, because Blazor's diff
    /// pairs frames by them. Each helper owns its own range: toolbar 3–59, page body 60–78 and
    /// 166–169, card 79–149, pagination 150–165, detail 170–234, editor 235–238, confirmation
    /// 239–265, removal 266–302. New output needs a number not already used in this component.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "extension-store");
        builder.AddAttribute(2, "aria-label", "扩展商店");

        RenderToolbar(builder);

        if (!string.IsNullOrEmpty(_error))
        {
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "launcher-message");
            builder.AddAttribute(62, "role", "alert");
            builder.AddContent(63, _error);
            builder.CloseElement();
        }
        if (!string.IsNullOrEmpty(_message))
        {
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "launcher-message");
            builder.AddAttribute(66, "role", "status");
            builder.AddContent(67, _message);
            builder.CloseElement();
        }

        // While loading, the placeholder replaces both the grid and the empty state.
        if (_loading)
        {
            builder.AddMarkupContent(68, "<div class=\"extension-empty\" role=\"status\">正在读取扩展信息…</div>");
        }
        else if (_items.Length == 0)
        {
            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "extension-empty");
            builder.OpenComponent<FontIcon>(71);
            builder.AddComponentParameter(72, "Glyph", 0xE9E8);
            builder.CloseComponent();
            builder.OpenElement(73, "h2");
            builder.AddContent(74, EmptyTitle);
            builder.CloseElement();
            builder.OpenElement(75, "p");
            builder.AddContent(76, EmptyDescription);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(77, "div");
            builder.AddAttribute(78, "class", "extension-grid");
            foreach (StoreExtension item in _items)
                RenderCard(builder, item);
            builder.CloseElement();
        }

        // Shown only on the "all" tab, and only when there is more than one page. Example: a
        // _total of 24 shows none, while 25 shows the controls.
        if (_tab == "all" && _total > PageSize)
            RenderPagination(builder);

        builder.OpenElement(166, "p");
        builder.AddAttribute(167, "class", "extension-footnote");
        builder.AddMarkupContent(168, "独立程序在自己的窗口运行 · 不自动启动、不后台自动更新 · 安装目录：");
        builder.AddContent(169, Store.InstallationDirectory);
        builder.CloseElement();
        // Closes the page section. The dialogs below are siblings drawn after it, so they layer
        // over the page.
        builder.CloseElement();

        if (_detail != null)
            RenderDetail(builder, _detail);

        if (_categoryExtension != null)
        {
            // The editor closes itself through OnClose, which clears _categoryExtension. The
            // callback is created on this component, so it re-renders afterwards.
            builder.OpenComponent<LauncherExtensionCategoryEditor>(235);
            builder.AddComponentParameter(236, "ExtensionId", _categoryExtension.Id);
            builder.AddComponentParameter(237, "Name", _categoryExtension.Name);
            builder.AddComponentParameter(238, "OnClose", EventCallback.Factory.Create(this, () => { _categoryExtension = null; }));
            builder.CloseComponent();
        }

        if (_pendingInstall != null)
            RenderInstallConfirmation(builder, _pendingInstall, _pendingVersion!);

        if (_removalId != null)
            RenderRemoval(builder);
    }

    /// <summary>
    /// Draws the tab buttons, the search form with its category select, and the refresh button.
    /// </summary>
    private void RenderToolbar(RenderTreeBuilder builder)
    {
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "extension-toolbar");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "extension-tabs");
        builder.AddAttribute(7, "role", "group");
        builder.AddAttribute(8, "aria-label", "扩展视图");

        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "class", _tab == "all" ? "selected" : "");
        // Tab buttons are disabled during a load, because Load would drop the switch while
        // SwitchTab still changed _tab.
        builder.AddAttribute(11, "disabled", _loading);
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchTab("all")));
        builder.AddMarkupContent(13, "全部扩展");
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n            ");

        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "class", _tab == "installed" ? "selected" : "");
        builder.AddAttribute(17, "disabled", _loading);
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchTab("installed")));
        builder.AddMarkupContent(19, "已安装 ");
        builder.OpenElement(20, "span");
        // The badge counts every installed entry, whatever search or category filter is active.
        builder.AddContent(21, Store.Installed.Count);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(22, "\n            ");

        builder.OpenElement(23, "button");
        builder.AddAttribute(24, "class", _tab == "updates" ? "selected" : "");
        builder.AddAttribute(25, "disabled", _loading);
        builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchTab("updates")));
        builder.AddMarkupContent(27, "可更新");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(28, "\n        ");

        builder.OpenElement(29, "form");
        builder.AddAttribute(30, "class", "extension-search");
        // Submitting the form runs Search. The preventDefault attribute below stops the browser
        // from posting and navigating away.
        builder.AddAttribute(31, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, Search));
        builder.AddEventPreventDefaultAttribute(32, "onsubmit", true);

        builder.OpenElement(33, "input");
        builder.AddAttribute(34, "aria-label", "搜索扩展");
        builder.AddAttribute(35, "placeholder", "搜索名称或扩展 ID");
        builder.AddAttribute(36, "maxlength", "100");
        builder.AddAttribute(37, "value", BindConverter.FormatValue(_search));
        // The binder writes _search on the input's change event, not on every keystroke. The list
        // only reloads on a search submit or a tab switch.
        builder.AddAttribute(38, "onchange", EventCallback.Factory.CreateBinder(this, value => { _search = value; }, _search));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(39, "\n            ");

        builder.OpenElement(40, "select");
        builder.AddAttribute(41, "aria-label", "扩展分类");
        builder.AddAttribute(42, "value", BindConverter.FormatValue(_category));
        // Changing the category does not reload by itself. It takes effect on the next search, tab
        // switch or refresh.
        builder.AddAttribute(43, "onchange", EventCallback.Factory.CreateBinder(this, value => { _category = value; }, _category));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(44, "option");
        builder.AddAttribute(45, "value");
        builder.AddMarkupContent(46, "全部分类");
        builder.CloseElement();
        foreach (string category in _categories)
        {
            builder.OpenElement(47, "option");
            builder.AddAttribute(48, "value", category);
            builder.AddContent(49, category);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(50, "\n            ");

        builder.OpenElement(51, "button");
        builder.AddAttribute(52, "disabled", _loading);
        builder.AddAttribute(53, "type", "submit");
        builder.AddMarkupContent(54, "搜索");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(55, "\n        ");

        builder.OpenElement(56, "button");
        // Also disabled during an install, so the list is not rebuilt under the card showing
        // progress.
        builder.AddAttribute(57, "disabled", _loading || _installing != null);
        builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Refresh));
        builder.AddMarkupContent(59, "刷新");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Matches the item to an installed record by id. That record decides the icon source, the
    /// label, the primary button and whether a Manage button appears.
    /// </summary>
    private void RenderCard(RenderTreeBuilder builder, StoreExtension item)
    {
        InstalledExtension? local = Store.Installed.FirstOrDefault(entry => entry.Id == item.Id);
        // Installed items take their icon from the local executable. The server icon is used only
        // when the item is not installed.
        string? icon = local == null ? null : Launcher.GetIconData(local.ExecutablePath);
        StoreVersion? current = Current(item);
        // An update needs a local install, a version for this platform, and a strictly newer
        // version number.
        bool updatable = local != null && current != null && IsNewer(current, local);

        builder.OpenElement(79, "article");
        builder.AddAttribute(80, "class", "extension-card");
        // Keying by id keeps each card element tied to the same extension when the list is rebuilt
        // or reordered.
        builder.SetKey(item.Id);

        builder.OpenElement(81, "div");
        builder.AddAttribute(82, "class", "extension-card-top");

        builder.OpenElement(83, "button");
        builder.AddAttribute(84, "class", "extension-card-identity");
        builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowDetail(item.Id)));
        builder.AddAttribute(86, "aria-label", "查看 " + item.Name);

        builder.OpenElement(87, "div");
        builder.AddAttribute(88, "class", "extension-icon");
        // Icon order: the local executable's icon, then the server icon for items not installed,
        // then a generic font glyph. An installed item whose icon data is null gets the glyph, not
        // the server icon.
        if (local != null && icon != null)
        {
            builder.OpenElement(89, "img");
            builder.AddAttribute(90, "src", icon);
            builder.AddAttribute(91, "alt");
            builder.CloseElement();
        }
        else if (local == null && item.IconUrl != null)
        {
            builder.OpenElement(92, "img");
            builder.AddAttribute(93, "src", Store.AssetUrl(item.IconUrl));
            builder.AddAttribute(94, "alt");
            builder.CloseElement();
        }
        else
        {
            builder.OpenComponent<FontIcon>(95);
            builder.AddComponentParameter(96, "Glyph", 0xF150);
            builder.AddComponentParameter(97, "Width", 28);
            builder.AddComponentParameter(98, "Height", 28);
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.AddMarkupContent(99, "\n                            ");

        builder.OpenElement(100, "div");
        builder.OpenElement(101, "h2");
        builder.AddContent(102, item.Name);
        builder.CloseElement();
        builder.OpenElement(103, "span");
        builder.AddAttribute(104, "class", "extension-source-label");
        builder.AddContent(105, local == null ? "商店扩展" : "已安装到本机");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Button chain: an installing item gets a disabled placeholder. An installed one gets
        // Update if newer, else Open. An item not installed gets a disabled button for no platform
        // version, schema 0 or a schema other than 2; otherwise Install. Example: SchemaVersion 1
        // shows the repack notice.
        if (_installing == item.Id)
        {
            builder.AddMarkupContent(106, "<button class=\"extension-primary\" disabled>安装中…</button>");
        }
        else if (local != null)
        {
            if (updatable)
            {
                builder.OpenElement(107, "button");
                builder.AddAttribute(108, "class", "extension-primary");
                // A newer version in a format other than v2 still shows Update, but it cannot be
                // clicked.
                builder.AddAttribute(109, "disabled", _installing != null || current!.SchemaVersion != 2);
                builder.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmInstall(item, current!)));
                builder.AddMarkupContent(111, "更新");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(112, "button");
                builder.AddAttribute(113, "class", "extension-primary");
                builder.AddAttribute(114, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(item.Id)));
                builder.AddMarkupContent(115, "打开");
                builder.CloseElement();
            }
        }
        else if (current == null)
        {
            builder.AddMarkupContent(116, "<button disabled>无适配版本</button>");
        }
        else if (current.SchemaVersion == 0)
        {
            builder.AddMarkupContent(117, "<button disabled title=\"服务端未声明包格式，请先更新服务端公开接口\">版本信息不全</button>");
        }
        else if (current.SchemaVersion != 2)
        {
            builder.AddMarkupContent(118, "<button disabled title=\"需要作者重新打包为格式 v2\">需重新打包</button>");
        }
        else
        {
            builder.OpenElement(119, "button");
            builder.AddAttribute(120, "class", "extension-primary");
            builder.AddAttribute(121, "disabled", _installing != null);
            builder.AddAttribute(122, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmInstall(item, current)));
            builder.AddMarkupContent(123, "安装");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(124, "\n                    ");

        builder.OpenElement(125, "button");
        builder.AddAttribute(126, "class", "extension-description");
        builder.AddAttribute(127, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowDetail(item.Id)));
        builder.AddContent(128, item.Summary);
        builder.CloseElement();
        builder.AddMarkupContent(129, "\n                    ");

        builder.OpenElement(130, "div");
        builder.AddAttribute(131, "class", "extension-card-meta");
        builder.OpenElement(132, "span");
        builder.AddContent(133, item.Category.Length == 0 ? "未分类" : item.Category);
        builder.CloseElement();
        builder.OpenElement(134, "span");
        builder.AddContent(135, "v");
        // Shows the local version first, then the server version for this platform, then a dash.
        builder.AddContent(136, local?.Version ?? current?.Version ?? "—");
        builder.CloseElement();
        builder.OpenElement(137, "span");
        // Only the prefix text is removed. A platform string without it is shown unchanged.
        builder.AddContent(138, Store.Platform.Replace("windows-", ""));
        builder.CloseElement();
        if (local != null)
        {
            builder.OpenElement(139, "button");
            builder.AddAttribute(140, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowDetail(item.Id)));
            builder.AddMarkupContent(141, "管理");
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_installing == item.Id)
        {
            builder.OpenElement(142, "div");
            builder.AddAttribute(143, "class", "extension-progress");
            builder.AddAttribute(144, "role", "status");
            builder.OpenElement(145, "progress");
            // Keeps the progress maximum at least 1. Example: a reported total of 0 gives max 1
            // rather than an invalid zero.
            builder.AddAttribute(146, "max", Math.Max(1L, _progressTotal));
            builder.AddAttribute(147, "value", _progressBytes);
            builder.CloseElement();
            builder.OpenElement(148, "span");
            builder.AddContent(149, _progressMessage);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderPagination(RenderTreeBuilder builder)
    {
        builder.OpenElement(150, "div");
        builder.AddAttribute(151, "class", "extension-pagination");
        builder.OpenElement(152, "button");
        builder.AddAttribute(153, "disabled", _page <= 1 || _loading);
        builder.AddAttribute(154, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Previous));
        builder.AddMarkupContent(155, "上一页");
        builder.CloseElement();
        builder.OpenElement(156, "span");
        builder.AddMarkupContent(157, "第 ");
        builder.AddContent(158, _page);
        builder.AddMarkupContent(159, " 页 · 共 ");
        builder.AddContent(160, _total);
        builder.AddMarkupContent(161, " 个扩展");
        builder.CloseElement();
        builder.OpenElement(162, "button");
        // Next is disabled once the current page reaches the total. Example with _total 50: page 2
        // gives 48 < 50, so it is enabled; page 3 gives 72 ≥ 50, so it is disabled.
        builder.AddAttribute(163, "disabled", _page * PageSize >= _total || _loading);
        builder.AddAttribute(164, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Next));
        builder.AddMarkupContent(165, "下一页");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The local record and the platform version are looked up again at render time, so the dialog
    /// follows installs and removals made while it is open.
    /// </summary>
    private void RenderDetail(RenderTreeBuilder builder, StoreExtension detail)
    {
        InstalledExtension? local = Store.Installed.FirstOrDefault(item => item.Id == detail.Id);
        StoreVersion? version = Current(detail);

        builder.OpenElement(170, "div");
        builder.AddAttribute(171, "class", "launcher-modal-overlay");
        builder.OpenElement(172, "section");
        builder.AddAttribute(173, "class", "launcher-modal extension-detail");
        builder.AddAttribute(174, "role", "dialog");
        builder.AddAttribute(175, "aria-modal", "true");
        builder.AddAttribute(176, "aria-label", "扩展详情");

        builder.OpenElement(177, "header");
        builder.OpenElement(178, "div");
        builder.OpenElement(179, "h2");
        builder.AddContent(180, detail.Name);
        builder.CloseElement();
        builder.OpenElement(181, "p");
        builder.AddContent(182, detail.Id);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(183, "button");
        builder.AddAttribute(184, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDetail));
        builder.AddMarkupContent(185, "关闭");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(186, "\n        ");

        builder.OpenElement(187, "p");
        builder.AddAttribute(188, "class", "extension-detail-description");
        builder.AddContent(189, detail.Description);
        builder.CloseElement();

        // Screenshots are skipped when the list is null. Each URL is resolved through AssetUrl and
        // loaded lazily.
        if (detail.ScreenshotUrls != null)
        {
            builder.OpenElement(190, "div");
            builder.AddAttribute(191, "class", "extension-screenshots");
            foreach (string screenshot in detail.ScreenshotUrls)
            {
                builder.OpenElement(192, "img");
                builder.AddAttribute(193, "src", Store.AssetUrl(screenshot));
                builder.AddAttribute(194, "alt", "扩展截图");
                builder.AddAttribute(195, "loading", "lazy");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        if (local != null)
        {
            builder.OpenElement(196, "p");
            builder.AddMarkupContent(197, "本地版本：");
            builder.AddContent(198, local.Version);
            builder.CloseElement();
            builder.OpenElement(199, "p");
            builder.AddAttribute(200, "class", "extension-path");
            builder.AddMarkupContent(201, "安装位置：");
            builder.AddContent(202, local.Directory);
            builder.CloseElement();
        }

        if (version != null)
        {
            builder.OpenElement(203, "h3");
            builder.AddMarkupContent(204, "当前公开版本 ");
            builder.AddContent(205, version.Version);
            builder.CloseElement();
            builder.OpenElement(206, "p");
            builder.AddMarkupContent(207, "安装包 ");
            // Converts bytes to MiB with one decimal. Example: 5,242,880 bytes shows as 5.0.
            builder.AddContent(208, (version.Size / 1024d / 1024d).ToString("F1"));
            builder.AddMarkupContent(209, " MiB · 包格式 ");
            // A schema of 0 is shown as undeclared instead of "v0".
            builder.AddContent(210, version.SchemaVersion != 0 ? "v" + version.SchemaVersion : "未声明");
            builder.CloseElement();
            builder.OpenElement(211, "p");
            builder.AddAttribute(212, "class", "extension-detail-description");
            builder.AddContent(213, version.Notes);
            builder.CloseElement();
        }

        // Explains that the installed tab's detail holds local data only, with no server version.
        if (_tab == "installed")
            builder.AddMarkupContent(214, "<p>当前展示本地安装记录；可切换“可更新”查询服务端版本。</p>");

        if (!string.IsNullOrEmpty(_dialogError))
        {
            builder.OpenElement(215, "p");
            builder.AddAttribute(216, "role", "alert");
            builder.AddContent(217, _dialogError);
            builder.CloseElement();
        }

        builder.OpenElement(218, "div");
        builder.AddAttribute(219, "class", "launcher-modal-footer");
        if (local != null)
        {
            builder.OpenElement(220, "button");
            builder.AddAttribute(221, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(local.Id)));
            builder.AddMarkupContent(222, "打开");
            builder.CloseElement();
            builder.OpenElement(223, "button");
            builder.AddAttribute(224, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditCategory(local)));
            builder.AddMarkupContent(225, "编辑分类");
            builder.CloseElement();
            builder.OpenElement(226, "button");
            builder.AddAttribute(227, "disabled", _installing != null);
            builder.AddAttribute(228, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BeginRemoval(local.Id)));
            builder.AddMarkupContent(229, "卸载");
            builder.CloseElement();
        }
        // Offered only for a v2 package that is not installed or is strictly newer. A null version
        // makes the comparison false, so no button appears.
        if (version?.SchemaVersion == 2 && (local == null || IsNewer(version, local)))
        {
            builder.OpenElement(230, "button");
            builder.AddAttribute(231, "class", "primary");
            builder.AddAttribute(232, "disabled", _installing != null);
            builder.AddAttribute(233, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmInstall(detail, version)));
            builder.AddContent(234, local == null ? "安装" : "更新");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Confirming calls Install, which reads the pending fields this dialog was opened with.
    /// </summary>
    private void RenderInstallConfirmation(RenderTreeBuilder builder, StoreExtension extension, StoreVersion version)
    {
        builder.OpenElement(239, "div");
        builder.AddAttribute(240, "class", "launcher-modal-overlay");
        builder.OpenElement(241, "section");
        builder.AddAttribute(242, "class", "launcher-modal");
        builder.AddAttribute(243, "role", "dialog");
        builder.AddAttribute(244, "aria-modal", "true");
        builder.AddAttribute(245, "aria-label", "确认安装扩展");
        builder.OpenElement(246, "h2");
        builder.AddMarkupContent(247, "确认安装 ");
        builder.AddContent(248, extension.Name);
        builder.CloseElement();
        builder.OpenElement(249, "p");
        builder.AddMarkupContent(250, "版本 ");
        builder.AddContent(251, version.Version);
        builder.AddMarkupContent(252, " · ");
        builder.AddContent(253, version.Platform);
        builder.CloseElement();
        builder.AddMarkupContent(254, "\n        ");
        builder.AddMarkupContent(255, "<p>这是独立的本地程序，不在工具箱沙箱中运行。确认你信任商店来源；安装完成后不会自动启动。</p>\n        ");
        builder.AddMarkupContent(256, "<p>更新会保留作者声明的数据。请先关闭该程序；不会强制结束进程。旧程序目录保留，不自动回退或清理。</p>\n        ");
        builder.OpenElement(257, "div");
        builder.AddAttribute(258, "class", "launcher-modal-footer");
        builder.OpenElement(259, "button");
        builder.AddAttribute(260, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelInstall));
        builder.AddMarkupContent(261, "取消");
        builder.CloseElement();
        builder.OpenElement(262, "button");
        builder.AddAttribute(263, "class", "primary");
        builder.AddAttribute(264, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Install));
        builder.AddMarkupContent(265, "确认安装");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The checkbox re-fetches the preview, and the list shows exactly the files the preview
    /// reports.
    /// </summary>
    private void RenderRemoval(RenderTreeBuilder builder)
    {
        builder.OpenElement(266, "div");
        builder.AddAttribute(267, "class", "launcher-modal-overlay");
        builder.OpenElement(268, "section");
        builder.AddAttribute(269, "class", "launcher-modal extension-detail");
        builder.AddAttribute(270, "role", "dialog");
        builder.AddAttribute(271, "aria-modal", "true");
        builder.AddAttribute(272, "aria-label", "确认卸载扩展");
        builder.AddMarkupContent(273, "<h2>卸载扩展</h2>");
        builder.AddMarkupContent(274, "<p>默认保留声明的用户数据。不会删除手动添加的外部程序；未声明的文件会列入清理范围。</p>\n        ");

        builder.OpenElement(275, "label");
        builder.AddAttribute(276, "class", "launcher-check");
        builder.OpenElement(277, "input");
        builder.AddAttribute(278, "type", "checkbox");
        builder.AddAttribute(279, "checked", _deleteData);
        builder.AddAttribute(280, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeRemovalMode));
        builder.CloseElement();
        builder.AddMarkupContent(281, "同时删除该扩展的用户数据");
        builder.CloseElement();

        if (_removal != null)
        {
            builder.OpenElement(282, "p");
            builder.AddMarkupContent(283, "将删除以下 ");
            builder.AddContent(284, _removal.Files.Length);
            builder.AddMarkupContent(285, " 个文件：");
            builder.CloseElement();
            builder.OpenElement(286, "pre");
            builder.AddAttribute(287, "class", "extension-removal-paths");
            builder.AddContent(288, string.Join("\n", _removal.Files));
            builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(_dialogError))
        {
            builder.OpenElement(289, "p");
            builder.AddAttribute(290, "role", "alert");
            builder.AddContent(291, _dialogError);
            builder.CloseElement();
        }

        builder.OpenElement(292, "div");
        builder.AddAttribute(293, "class", "launcher-modal-footer");
        builder.OpenElement(294, "button");
        builder.AddAttribute(295, "disabled", _removing);
        builder.AddAttribute(296, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelRemoval));
        builder.AddMarkupContent(297, "取消");
        builder.CloseElement();
        builder.OpenElement(298, "button");
        builder.AddAttribute(299, "class", "primary");
        // Confirm stays disabled until a preview exists and while a removal is running. Cancel is
        // also disabled during removal, so the dialog cannot close mid-operation.
        builder.AddAttribute(300, "disabled", _removal == null || _removing);
        builder.AddAttribute(301, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Remove));
        builder.AddMarkupContent(302, "确认卸载");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    #endregion
}
