/*
 * Draws the category tree as a flat `ul` list. It starts with an optional "all" entry, followed by
 * one `li` for each row that `VisibleRows` yields. Each row is indented by its depth and has a
 * collapse toggle (or an empty spacer), the name with its full name as a tooltip, an optional
 * visibility icon and a product-count badge. Clicking a row passes its id to `SelectAsync`.
 * Clicking the toggle changes only `_collapsed`, which hides or shows descendants on the next
 * render.
 */
namespace PrileNix.Catalog.Client.Components
{
    using System;
    using System.Linq;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Web;
    using PrileNix.Contracts.Client;
    using PrileNix.Catalog.Contracts;

    public partial class CategoryTree : PluginComponentBase
    {
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "ul");
            __builder.AddAttribute(1, "class", "app-node-tree");
            if (AllLabelKey != null)
            {
                __builder.OpenElement(2, "li");
                global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2 = __builder;
                int __seq0 = 3;
                string __seq1 = "class";
                // This entry is highlighted when `SelectedId` is null, which is the same value its
                // click sends through `SelectAsync(null)`.
                __builder2.AddAttribute(__seq0, __seq1, "app-node " + (SelectedId is null ? "app-node-selected" : ""));
                __builder.AddAttribute(4, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SelectAsync(null)));
                __builder.AddMarkupContent(5, "<span class=\"app-node-toggle\"></span>\n            ");
                __builder.OpenElement(6, "span");
                __builder.AddAttribute(7, "class", "app-node-name");
                __builder.AddContent(8, L[AllLabelKey]);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            // Rows arrive in `Categories` order, and descendants of collapsed nodes have already
            // been left out, so each row only needs its own level for indentation.
            foreach (var (c, level) in VisibleRows())
            {
                // Copying the id into a per-iteration local gives each click lambda the id of its
                // own row.
                var cid = c.Id;
                __builder.OpenElement(9, "li");
                global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2 = __builder;
                int __seq2 = 10;
                string __seq3 = "class";
                __builder2.AddAttribute(__seq2, __seq3, "app-node " + (SelectedId == cid ? "app-node-selected" : "") + " " + (c.IsActive ? "" : "app-node-inactive"));
                // Indentation is 6px plus 16px per level, so level 0 gives 6px and level 2 gives
                // 38px.
                __builder.AddAttribute(11, "style", "padding-left: " + (6 + level * 16) + "px");
                __builder.AddAttribute(12, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SelectAsync(cid)));
                if (c.HasChildren)
                {
                    __builder.OpenElement(13, "button");
                    __builder.AddAttribute(14, "type", "button");
                    __builder.AddAttribute(15, "class", "app-node-toggle");
                    // Stopping propagation keeps a toggle click from also reaching the row's
                    // `onclick` and selecting the category.
                    global::Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 16, "onclick", true);
                    __builder.AddAttribute(17, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Toggle(cid)));
                    // The glyph shows ▸ while the node is collapsed and ▾ while it is expanded.
                    __builder.AddContent(18, _collapsed.Contains(cid) ? "▸" : "▾");
                    __builder.CloseElement();
                }
                else
                {
                    // Leaf rows get an empty toggle-sized span, so their names line up with rows
                    // that have a button.
                    __builder.AddMarkupContent(19, "<span class=\"app-node-toggle\"></span>");
                }
                __builder.OpenElement(20, "span");
                __builder.AddAttribute(21, "class", "app-node-name");
                __builder.AddAttribute(22, "title", c.FullName);
                __builder.AddContent(23, c.Name);
                __builder.CloseElement();
                if (c.Visible)
                {
                    __builder.OpenElement(24, "span");
                    __builder.AddAttribute(25, "class", "e-icons e-export");
                    __builder.AddAttribute(26, "title", L["Catalog.Category.VisibleHint"]);
                    __builder.CloseElement();
                }
                // The badge appears only for a positive count, so categories with zero products
                // show no number.
                if (c.ProductCount > 0)
                {
                    __builder.OpenElement(27, "span");
                    __builder.AddAttribute(28, "class", "app-badge");
                    __builder.AddContent(29, c.ProductCount);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
    }
}
