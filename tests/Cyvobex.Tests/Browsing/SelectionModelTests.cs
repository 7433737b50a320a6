/*
 * Checks SelectionModel<Item> against a fixed listing of five items. The Selected property joins
 * the names from SelectedInOrder into one string such as "bd". The constructor's callback records
 * every (item, selected) report in marks, so a test can see which items the model said were
 * deselected. xUnit builds a new instance for each test, so every test starts from the full,
 * unselected listing.
 */
using Cyvobex.Core.Browsing;

namespace Cyvobex.Tests.Browsing;

public sealed class SelectionModelTests
{
    private sealed record Item(string Name);

    private readonly List<(Item Item, bool Selected)> marks = [];
    private readonly SelectionModel<Item> model;
    /// <summary>
    /// Five items named a, b, c, d and e. Tests index them 0 to 4 and compare results with the
    /// joined names.
    /// </summary>
    private readonly Item[] items = "abcde".Select(c => new Item(c.ToString())).ToArray();

    public SelectionModelTests()
    {
        model = new SelectionModel<Item>((item, selected) => marks.Add((item, selected)));
        model.SetItems(items);
    }

    private string Selected => string.Concat(model.SelectedInOrder().Select(i => i.Name));

    [Fact]
    public void ClicksSelectOneTogglesWithCtrlAndExtendARangeWithShift()
    {
        model.Click(items[1], ctrl: false, shift: false);
        model.Click(items[3], ctrl: true, shift: false);
        Assert.Equal("bd", Selected);
        Assert.Same(items[3], model.Focused);

        // A shift click from the focused d back to a covers a through d, which gives abcd.
        model.Click(items[0], ctrl: false, shift: true);
        Assert.Equal("abcd", Selected);

        // A ctrl click on c takes it out of abcd, which leaves abd. The callback reports c as
        // deselected.
        model.Click(items[2], ctrl: true, shift: false);
        Assert.Equal("abd", Selected);
        Assert.Contains((items[2], false), marks);
    }

    [Fact]
    public void ANewListingDropsVanishedItemsAndReportsThem()
    {
        model.Select([items[1], items[4]], items[4]);
        marks.Clear();

        // Cutting the listing to a, b and c drops e. Only e is reported, and the focus that was on
        // e moves to b.
        model.SetItems(items[..3]);

        Assert.Equal("b", Selected);
        Assert.Equal([(items[4], false)], marks);
        Assert.Same(items[1], model.Focused);   // the focus moves to what is still selected

        // the focus alone vanishing is a change too
        model.Select([items[0]], items[2]);
        var changes = 0;
        model.Changed += () => changes++;
        // The selected a survives but the focused c does not. The test expects exactly one Changed
        // event and the focus on a.
        model.SetItems(items[..2]);
        Assert.Equal((1, items[0]), (changes, model.Focused));
    }

    [Fact]
    public void ARubberBandAddsToTheSelectionItStartedFrom()
    {
        model.Select([items[0]]);
        var start = model.Snapshot();

        // SetBox gets the items under the band and the snapshot taken before the band began.
        // Shrinking the band to c therefore gives back a and c only, and d does not stay selected.
        model.SetBox([items[2], items[3]], start);
        Assert.Equal("acd", Selected);
        model.SetBox([items[2]], start);
        Assert.Equal("ac", Selected);
    }

    [Fact]
    public void InvertAndSelectAllCoverTheWholeListing()
    {
        model.Select([items[0], items[1]]);
        model.InvertSelection();
        Assert.Equal("cde", Selected);
        model.SelectAll();
        Assert.Equal(5, model.Count);
    }
}
