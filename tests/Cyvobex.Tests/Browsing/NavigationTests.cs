/*
 * Checks the browser's navigation helpers. NavigationHistory is checked for its back and forward
 * stacks, with a place comparer and a capacity. Breadcrumbs is checked for splitting drive and
 * share paths, TypeSelect for finding names by typed prefix, and TypeSelectBuffer for starting the
 * typed text over after a pause.
 */
using Cyvobex.Core.Browsing;

namespace Cyvobex.Tests.Browsing;

public sealed class NavigationTests
{
    [Fact]
    public void BackAndForwardRetraceTheVisits()
    {
        var history = new NavigationHistory<string>(100, StringComparer.OrdinalIgnoreCase);
        history.Visit(@"C:\A");
        history.Visit(@"C:\B");
        Assert.False(history.Visit(@"c:\b"));       // the comparer decides what is the same place

        Assert.Equal(@"C:\A", history.GoBack());
        Assert.Equal(@"C:\B", history.GoForward());
        Assert.Null(history.GoForward());

        history.GoBack();
        history.Visit(@"C:\C");                      // a new visit drops the forward stack
        Assert.False(history.CanGoForward);
        Assert.Equal([@"C:\A"], history.BackItems);
    }

    [Fact]
    public void TheBackStackKeepsOnlyItsCapacity()
    {
        var history = new NavigationHistory<string>(capacity: 2);
        foreach (var place in new[] { "1", "2", "3", "4" }) history.Visit(place);

        // With capacity 2, visiting 1 to 4 leaves 4 current and only 2 and 3 behind it, so 1 is
        // dropped.
        Assert.Equal(["2", "3"], history.BackItems);
    }

    [Fact]
    public void BreadcrumbsSplitDrivesAndSharesAndStopAtTheRoot()
    {
        // The drive letter is upper-cased, the trailing separator is dropped, and each crumb's
        // path includes its ancestors.
        Assert.Equal([@"C:\", @"C:\Photos", @"C:\Photos\2024"],
            Breadcrumbs.Split(@"c:\Photos\2024\").Select(s => s.Path));
        Assert.Equal("C:", Breadcrumbs.Split(@"c:\Photos")[0].Name);
        // Forward slashes become backslashes, and the share root \\nas\share is a single crumb.
        Assert.Equal([@"\\nas\share", @"\\nas\share\raw"], Breadcrumbs.Split("//nas/share/raw").Select(s => s.Path));
        Assert.Equal(@"C:\Photos", Breadcrumbs.Parent(@"C:\Photos\2024"));
        Assert.Null(Breadcrumbs.Parent(@"C:\"));
        // A path of only whitespace gives no crumbs.
        Assert.Empty(Breadcrumbs.Split(" "));
    }

    [Fact]
    public void TypingFindsByPrefixAndARepeatedLetterCycles()
    {
        string[] names = ["apple", "Banana", "berry", "cherry"];

        // The search starts after the current index, with -1 meaning none, and ignores case, so b
        // finds Banana.
        Assert.Equal(1, TypeSelect.Find(names, -1, "b"));
        Assert.Equal(2, TypeSelect.Find(names, 1, "bb"));       // same letter again: the next one
        Assert.Equal(1, TypeSelect.Find(names, 2, "b"));        // and round to the first
        // BE is a real prefix, not a repeated letter, so it finds berry.
        Assert.Equal(2, TypeSelect.Find(names, 0, "BE"));
        Assert.Equal(-1, TypeSelect.Find(names, 0, "x"));
    }

    [Fact]
    public void TheTypingBufferStartsOverAfterAPause()
    {
        var buffer = new TypeSelectBuffer();
        var t = new DateTime(2026, 1, 1);

        Assert.Equal("b", buffer.Append("b", t));
        Assert.Equal("be", buffer.Append("e", t.AddMilliseconds(500)));
        // Only a gap longer than Timeout starts over. Here the gap exceeds it by 1 ms, so the
        // buffer holds just r.
        Assert.Equal("r", buffer.Append("r", t + TimeSpan.FromMilliseconds(500) + TypeSelectBuffer.Timeout + TimeSpan.FromMilliseconds(1)));
    }
}
