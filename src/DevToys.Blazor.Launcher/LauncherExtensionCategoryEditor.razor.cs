/*
 * A modal dialog lets the user choose one of the launcher's configured categories for a single
 * extension and save that choice through the injected launcher service. When the component
 * initializes, it preselects the category the configuration already maps to ExtensionId, if there
 * is one. The select writes each change back into _category, and the component re-renders from
 * these fields. Save is enabled only when _category is one of the configured categories and no
 * save is running. A successful save invokes OnClose; a failure keeps the dialog open and shows
 * the exception message.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace DevToys.Blazor.Launcher;

public class LauncherExtensionCategoryEditor : ComponentBase
{
    [Inject]
    private ILauncherService Launcher { get; set; } = null!;

    [Parameter]
    public EventCallback OnClose { get; set; }

    [Parameter, EditorRequired]
    public string ExtensionId { get; set; } = "";

    [Parameter, EditorRequired]
    public string Name { get; set; } = "";

    /// <summary>
    /// Starts empty, which matches the placeholder option's empty value, so the placeholder shows
    /// and Save stays disabled until a real category is chosen.
    /// </summary>
    private string _category = "";
    /// <summary>
    /// Null hides the alert paragraph; it is set only when SetExtensionCategoryAsync throws.
    /// </summary>
    private string? _error;
    /// <summary>
    /// True while a save is awaited; it disables both buttons and guards Save against re-entry.
    /// </summary>
    private bool _saving;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "launcher-modal-overlay");
        builder.OpenElement(2, "section");
        builder.AddAttribute(3, "class", "launcher-modal");
        builder.AddAttribute(4, "role", "dialog");
        builder.AddAttribute(5, "aria-modal", "true");
        builder.AddAttribute(6, "aria-label", "编辑扩展分类");
        builder.AddMarkupContent(7, "<h2>编辑扩展分类</h2>\n    ");
        builder.OpenElement(8, "p");
        builder.AddContent(9, Name);
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n    ");

        builder.OpenElement(11, "label");
        builder.AddMarkupContent(12, "分类（必选）");
        builder.OpenElement(13, "select");
        builder.AddAttribute(14, "aria-label", "扩展所属分类");
        builder.AddAttribute(15, "value", BindConverter.FormatValue(_category));
        // The binder stores a null value as an empty string, so _category is never null.
        builder.AddAttribute(16, "onchange", EventCallback.Factory.CreateBinder(this, value => _category = value ?? "", _category));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(17, "option");
        // The placeholder carries an empty value and is disabled, so it can show as the current
        // choice but cannot be picked again.
        builder.AddAttribute(18, "value");
        builder.AddAttribute(19, "disabled");
        builder.AddMarkupContent(20, "请选择分类");
        builder.CloseElement();
        // Each option uses the category string as both its value and its text, so the bound value
        // equals the configured name.
        foreach (var category in Launcher.Configuration.Categories)
        {
            builder.OpenElement(21, "option");
            builder.AddAttribute(22, "value", category);
            builder.AddContent(23, category);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // With no categories, only the placeholder exists and Save can never be enabled, so this
        // hint explains why.
        if (Launcher.Configuration.Categories.Count == 0)
        {
            builder.AddMarkupContent(24, "<p>还没有分类，请关闭此窗口，在侧栏新建分类后再分配。</p>");
        }
        builder.AddMarkupContent(25, "<p>只改变本机分类，不移动程序文件，也不修改商店中的分类。</p>");

        if (_error != null)
        {
            builder.OpenElement(26, "p");
            builder.AddAttribute(27, "class", "launcher-warning");
            builder.AddAttribute(28, "role", "alert");
            builder.AddContent(29, _error);
            builder.CloseElement();
        }

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "launcher-modal-footer");
        builder.OpenElement(32, "button");
        builder.AddAttribute(33, "disabled", _saving);
        builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddMarkupContent(35, "取消");
        builder.CloseElement();
        builder.OpenElement(36, "button");
        builder.AddAttribute(37, "class", "primary");
        // Contains is checked against the live list. If a stored category is no longer in
        // Categories, the preselected value doesn't match and Save stays disabled until the user
        // picks a listed one.
        builder.AddAttribute(38, "disabled", _saving || !Launcher.Configuration.Categories.Contains(_category));
        builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        builder.AddContent(40, _saving ? "保存中…" : "保存");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // If ExtensionId has no entry, _category stays empty and the placeholder is shown.
        if (Launcher.Configuration.ExtensionCategories.TryGetValue(ExtensionId, out var category))
        {
            _category = category;
        }
    }

    private Task Close() => OnClose.InvokeAsync();

    private async Task Save()
    {
        // A second click that arrives while a save is awaited returns here instead of issuing
        // another service call.
        if (_saving)
        {
            return;
        }
        _saving = true;
        try
        {
            await Launcher.SetExtensionCategoryAsync(ExtensionId, _category);
            // Close runs only after the service call succeeds, so a failed save leaves the dialog
            // open with its error.
            await Close();
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            // Resetting in finally re-enables the buttons after a failure, so the user can retry
            // or cancel.
            _saving = false;
        }
    }
}
