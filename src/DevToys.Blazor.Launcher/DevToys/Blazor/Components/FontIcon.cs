/*
 * Renders one icon-font glyph as a span holding the character for the Glyph code point. Width and
 * Height, when set, size the span in pixels and its font size follows the height; Style is added
 * after them, so it can override both.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace DevToys.Blazor.Components;

public class FontIcon : ComponentBase
{
    [Parameter]
    public int Glyph { get; set; }

    [Parameter]
    public int? Width { get; set; }

    [Parameter]
    public int? Height { get; set; }

    [Parameter]
    public string? Style { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        string size = (Width is null ? "" : $"width: {Width}px; ") + (Height is null ? "" : $"height: {Height}px; font-size: {Height}px; line-height: {Height}px; ");
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "font-icon");
        builder.AddAttribute(2, "aria-hidden", "true");
        builder.AddAttribute(3, "style", size + Style);
        builder.AddContent(4, char.ConvertFromUtf32(Glyph));
        builder.CloseElement();
    }
}
