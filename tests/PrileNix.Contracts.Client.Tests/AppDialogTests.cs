/*
 * Renders an AppDialog with a fixed title and an input as its content, recording every value it
 * reports through VisibleChanged. Clicking the close icon closes the dialog at once when nothing
 * has changed. When HasChanges reports edits, the close waits behind a confirmation until the user
 * discards.
 */
using Microsoft.AspNetCore.Components;
using PrileNix.Contracts.Client.Forms;

namespace PrileNix.Contracts.Client.Tests;

public class AppDialogTests : ClientTest
{
    private readonly List<bool> _visible = [];

    /// <summary>
    /// Gives the viewport interop call a fixed width and height, so it returns a real array instead
    /// of the loose-mode default.
    /// </summary>
    public AppDialogTests() => JSInterop.Setup<int[]>("prilenix.viewport").SetResult([1280, 800]);

    private IRenderedComponent<AppDialog> Open(Func<bool>? hasChanges = null) => Render<AppDialog>(p => p
        .Add(d => d.Key, "test")
        .Add(d => d.Title, "Edit customer")
        .Add(d => d.Visible, true)
        .Add(d => d.VisibleChanged, (bool v) => _visible.Add(v))
        .Add(d => d.HasChanges, hasChanges)
        .AddChildContent("<input id='name' />"));

    [Fact]
    public void Opens_with_title_and_content_and_the_close_icon_closes_it()
    {
        var cut = Open();

        Assert.Equal("Edit customer", cut.Find(".e-dlg-header .app-dialog-title").TextContent);
        Assert.NotNull(cut.Find(".e-dlg-content #name"));

        cut.Find(".e-dlg-closeicon-btn").Click();
        // A single false means the dialog reported its close to the parent exactly once.
        Assert.Equal([false], _visible);
        Assert.Empty(cut.FindAll("[role=dialog]"));
    }

    [Fact]
    public void Unsaved_changes_hold_the_close_until_discarded()
    {
        var cut = Open(hasChanges: () => true);

        cut.Find(".e-dlg-closeicon-btn").Click();
        // Nothing has been reported yet, because the confirmation holds the close back.
        Assert.Empty(_visible);
        var confirm = cut.Find("[role=alertdialog]");
        Assert.NotNull(cut.Find(".e-dlg-content #name")); // the edits stay under the prompt

        confirm.QuerySelector("button.e-danger")!.Click(); // Discard
        Assert.Equal([false], _visible);
    }
}
