/*
 * Drives the launcher page. The `_view` string picks what the markup shows: all, favorites, a
 * `category:` view, a `tool:` view, store, discovery or settings. Computed properties filter,
 * count and title entries from the launcher and extension services. Handlers copy data into local
 * fields for dialogs, then call async service methods. Failures go to `_dialogError` for dialogs
 * or to `_message` for the page. `Changed` handlers are attached in `OnInitialized` and detached
 * in `Dispose`, so outside changes re-render the page.
 */
using System.Text.Json;
using DevToys.Api;
using DevToys.Blazor.Launcher.Extensions;
using DevToys.Blazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using LauncherExtensions = DevToys.Blazor.Launcher.Extensions;

namespace DevToys.Blazor.Launcher;

public partial class LauncherPage : ComponentBase, IDisposable
{
    /// <summary>
    /// `_view` holds a fixed key or a prefixed one; the `category:` prefix is nine characters long,
    /// which is why members slice `[9..]` to get the name, e.g. `category:Games` gives `Games`.
    /// </summary>
    private string _view = "all", _query = "";
    private string _message = "", _dialogError = null;
    private bool _busy, _changingCardSize, _backgroundScan, _recursiveScan;
    private LauncherEntry _editing;
    private DevToys.Blazor.Launcher.Extensions.InstalledExtension _categoryExtension;
    private LauncherEntry _removeEntry;
    /// <summary>
    /// `_destinationCategory` is empty when no migration target is chosen, matching the disabled
    /// placeholder option in the remove dialog.
    /// </summary>
    private string _removeCategory, _renamingCategory, _destinationCategory = "", _categoryName = "";
    private bool _categoryDialog;
    private List<string> _scanDirectories = new();
    private static readonly (LauncherCardSize Size, string Name)[] CardSizes = [(LauncherCardSize.Small, "小"), (LauncherCardSize.Medium, "中"), (LauncherCardSize.Large, "大"), (LauncherCardSize.ExtraLarge, "超大")];

    private bool IsSmallTool => _view is "tool:base64" or "tool:json" or "tool:fourbyte" or "tool:ini";
    /// <summary>
    /// True when the category being removed still holds entries or is mapped to any extension, so
    /// its removal needs a destination.
    /// </summary>
    private bool CategoryHasEntries => _removeCategory is not null && (Launcher.Configuration.Entries.Any(e => e.Category == _removeCategory) || Launcher.Configuration.ExtensionCategories.ContainsValue(_removeCategory));
    /// <summary>
    /// Entry removal only needs the page not to be busy. Category removal also needs an empty
    /// category, or a destination that differs from it and exists in `Categories`. Example:
    /// removing `A` with entries while the destination is still `A` stays disabled.
    /// </summary>
    private bool CanConfirmRemove => !_busy && (_removeEntry is not null || _removeCategory is not null && (!CategoryHasEntries || (_destinationCategory != _removeCategory && Launcher.Configuration.Categories.Contains(_destinationCategory))));
    /// <summary>
    /// Filters by view, then by search text, then sorts by name ignoring case; settings, store,
    /// discovery and tool views match no entry here.
    /// </summary>
    private IEnumerable<LauncherEntry> VisibleEntries => Launcher.Configuration.Entries.Where(e => _view is "all" || (_view is "favorites" && e.Favorite) || _view == "category:" + e.Category).Where(e => Matches(e.Name, e.Path)).OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase);
    /// <summary>
    /// Extensions show only in the all view or in a category view equal to their mapped category,
    /// never under favorites.
    /// </summary>
    private IEnumerable<LauncherExtensions.InstalledExtension> VisibleExtensions => Extensions.Installed.Where(e => _view is "all" || (_view.StartsWith("category:", StringComparison.Ordinal) && Launcher.Configuration.ExtensionCategories.TryGetValue(e.Id, out var c) && _view == "category:" + c)).Where(e => Matches(e.Name, e.Directory)).OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase);
    [Inject] private LauncherExtensions.IExtensionStoreService Extensions { get; set; }
    [Inject] private ILauncherService Launcher { get; set; }
    /// <summary>
    /// Sums entries and installed extensions mapped to the category, the same two sources the card
    /// grid shows.
    /// </summary>
    private int CategoryCount(string category) => Launcher.Configuration.Entries.Count(e => e.Category == category) + Extensions.Installed.Count(e => Launcher.Configuration.ExtensionCategories.TryGetValue(e.Id, out var c) && c == category);
    private string ExtensionCategory(LauncherExtensions.InstalledExtension extension) => Launcher.Configuration.ExtensionCategories.TryGetValue(extension.Id, out var category) ? category : "未分配本地分类";
    /// <summary>
    /// The default arm strips the `category:` prefix to title a category view.
    /// </summary>
    private string Heading => _view switch { "all" => "全部程序", "favorites" => "我的收藏", "settings" => "设置", "discovery" => "待添加程序", "store" => "扩展商店", "tool:base64" => "Base64 转换器", "tool:json" => "JSON 格式化", "tool:fourbyte" => "256 进制转换器", "tool:ini" => "INI 格式转换器", _ => _view[9..] };
    private string Subtitle => _view switch { "settings" => "按你的习惯，安排工具箱", "discovery" => "发现后由你确认，不自动运行或收录", "store" => "发现独立小工具，安装后立即使用", "tool:base64" => "UTF-8 文本编码与解码，只在本机处理", "tool:fourbyte" => "四字节字符串与整数互转，对应 Lua 的 >I4", "tool:ini" => "按节列出全部成员和值，只在本机处理", "tool:json" => "校验 JSON 并整理缩进，只在本机处理", _ => "你的程序，一个地方，一键启动" };

    protected override void OnInitialized()
    {
        Launcher.Changed += OnChanged;
        Extensions.Changed += OnChanged;
    }

    /// <summary>
    /// Service events may fire off the render context, so `StateHasChanged` is marshalled through
    /// `InvokeAsync`.
    /// </summary>
    private void OnChanged(object sender, EventArgs e) => InvokeAsync(StateHasChanged);
    public void Dispose()
    {
        Launcher.Changed -= OnChanged;
        Extensions.Changed -= OnChanged;
    }
    private string Selected(string view) => _view == view ? "selected" : "";
    /// <summary>
    /// An empty query matches everything, since `Contains("")` is true.
    /// </summary>
    private bool Matches(string name, string path) => name.Contains(_query, StringComparison.CurrentCultureIgnoreCase) || path.Contains(_query, StringComparison.CurrentCultureIgnoreCase);
    private void Select(string view) { _view = view; _message = ""; }
    private async Task ChangeCardSize(LauncherCardSize size)
    {
        // Drops clicks while a change is in flight or when the size is already current; the same
        // flag disables the size buttons.
        if (_changingCardSize || size == Launcher.Configuration.CardSize) return;
        _changingCardSize = true;
        try { await Run(() => Launcher.SetCardSizeAsync(size)); }
        finally { _changingCardSize = false; }
    }
    private void Edit(LauncherEntry entry)
    {
        // The JSON round trip yields a separate copy, so dialog edits leave the stored entry
        // untouched until `SaveEntry`, and cancelling simply drops the copy.
        _editing = JsonSerializer.Deserialize<LauncherEntry>(JsonSerializer.Serialize(entry));
        // A new entry, whose `Id` is not yet in the configuration, opened from a category view is
        // prefilled with that category.
        if (!Launcher.Configuration.Entries.Any(e => e.Id == entry.Id) && _view.StartsWith("category:", StringComparison.Ordinal)) _editing.Category = _view[9..];
        _dialogError = null;
    }
    private async Task BrowseProgram()
    {
        try
        {
            var path = await Launcher.PickProgramAsync();
            // A null path means the picker was cancelled; `_editing` may also have been cleared
            // while the picker was open.
            if (path is null || _editing is null) return;
            _editing.Path = path;
            // Fills the name only when blank, so a typed name is kept.
            if (string.IsNullOrWhiteSpace(_editing.Name)) _editing.Name = System.IO.Path.GetFileNameWithoutExtension(path);
        }
        catch (Exception ex) { _dialogError = ex.Message; }
    }
    private async Task SaveEntry()
    {
        if (_busy || _editing is null) return;
        _busy = true;
        // `_editing` is cleared only on success, so a failure keeps the dialog open and shows the
        // error.
        try { await Launcher.SaveEntryAsync(_editing); _editing = null; _message = "程序入口已保存。"; }
        catch (Exception ex) { _dialogError = ex.Message; }
        finally { _busy = false; }
    }
    private async Task Launch(LauncherEntry entry) => await Run(async () => { await Launcher.LaunchAsync(entry.Id); _message = "已请求启动：" + entry.Name; });
    private void NewCategory() { _renamingCategory = null; _categoryName = ""; _dialogError = null; _categoryDialog = true; }
    private void RenameCategory() { _renamingCategory = _view[9..]; _categoryName = _renamingCategory; _dialogError = null; _categoryDialog = true; }
    private async Task SaveCategory()
    {
        try
        {
            if (_renamingCategory is null) await Launcher.AddCategoryAsync(_categoryName);
            else await Launcher.RenameCategoryAsync(_renamingCategory, _categoryName);
            // Opened on its own, the dialog then switches to the new or renamed category. Opened
            // from the entry dialog, the view stays, and the entry dialog, hidden while this one
            // is open, reappears.
            if (_editing is null) _view = "category:" + _categoryName.Trim();
            _categoryDialog = false;
        }
        catch (Exception ex) { _dialogError = ex.Message; }
    }
    private void BeginRemoveCategory() { _removeEntry = null; _removeCategory = _view[9..]; _destinationCategory = ""; _dialogError = null; }
    private void BeginRemoveEntry(LauncherEntry entry) { _removeEntry = entry; _removeCategory = null; _dialogError = null; }
    private void CancelRemove() { _removeEntry = null; _removeCategory = null; _destinationCategory = ""; _dialogError = null; }
    private async Task ConfirmRemove()
    {
        if (!CanConfirmRemove) return;
        _busy = true;
        try
        {
            if (_removeEntry is not null) await Launcher.RemoveEntryAsync(_removeEntry.Id);
            else if (_removeCategory is not null) { await Launcher.RemoveCategoryAsync(_removeCategory, _destinationCategory); _view = "all"; }
            CancelRemove(); _message = "已移除，实际程序未删除。";
        }
        catch (Exception ex) { _dialogError = ex.Message; }
        finally { _busy = false; }
    }
    /// <summary>
    /// Copies the saved scan settings into local fields, so edits stay local until
    /// `SaveScanSettings`.
    /// </summary>
    private void OpenSettings() { _scanDirectories = Launcher.Configuration.ScanDirectories.ToList(); _backgroundScan = Launcher.Configuration.BackgroundScan; _recursiveScan = Launcher.Configuration.ScanSubdirectories; Select("settings"); }
    /// <summary>
    /// `args.Value is true` holds only for a boxed boolean true. The message reads
    /// `StartWithWindows` after the call, so it reports the resulting state.
    /// </summary>
    private Task ToggleStartup(ChangeEventArgs args) => Run(async () => { await Launcher.SetStartWithWindowsAsync(args.Value is true); _message = Launcher.StartWithWindows ? "开机启动已开启，下次登录 Windows 后以悬浮球模式启动。" : "开机启动已关闭。"; });
    /// <summary>
    /// The duplicate check ignores case, so `C:\Tools` and `c:\tools` count as one directory.
    /// </summary>
    private async Task AddScanDirectory() => await Run(async () => { var path = await Launcher.PickDirectoryAsync(); if (path is not null && !_scanDirectories.Contains(path, StringComparer.OrdinalIgnoreCase)) _scanDirectories.Add(path); });
    private Task SaveScanSettings() => Run(async () => { await Launcher.SaveScanSettingsAsync(_scanDirectories, _backgroundScan, _recursiveScan); _message = "扫描设置已保存。"; });
    private Task Scan() => Run(async () => { await Launcher.ScanAsync(); _view = "discovery"; _message = $"扫描完成，发现 {Launcher.Candidates.Count} 个待添加入口。"; });
    /// <summary>
    /// Shows any exception in the page message instead of letting it escape the event handler.
    /// </summary>
    private async Task Run(Func<Task> action) { try { await action(); } catch (Exception ex) { _message = ex.Message; } }
}
