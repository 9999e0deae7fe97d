using VeldaRex.Core;
using Xunit;

namespace VeldaRex.Tests;

public class RuleTests
{
    [Fact]
    public void TableTextBecomesCsvAndTsv()
    {
        var table = "| a | b |\n|---|:--:|\n| 5\"x3,y | c \\| d | e |";
        Assert.True(TableText.IsTable(table));
        Assert.Equal("a,b,\r\n\"5\"\"x3,y\",c | d,e\r\n", TableText.ToDelimited(table, ','));
        Assert.Equal("a\tb\t\r\n5\"x3,y\tc | d\te\r\n", TableText.ToDelimited(table, '\t'));

        var notTable = "plain line\n| a | b |";
        Assert.False(TableText.IsTable(notTable));
        Assert.False(TableText.IsTable("| only | one row |"));
        Assert.Equal(notTable, TableText.ToDelimited(notTable, ','));
    }

    [Fact]
    public void StabilizerCommitsOnTwoVotesWithTheSegmentStart()
    {
        var s = new SubtitleStabilizer();
        Assert.False(s.TryCommit("Hello world", 1.0, out _, out _));
        Assert.True(s.TryCommit("Hell world", 1.1, out var line, out var start));
        Assert.Equal(("Hell world", 1.0), (line, start));
        Assert.False(s.TryCommit("Hello world", 1.2, out _, out _));

        // A new text that never gets a second vote comes out on flush, once.
        Assert.False(s.TryCommit("Good night", 1.5, out _, out _));
        Assert.True(s.TryFlush(out line, out start));
        Assert.Equal(("Good night", 1.5), (line, start));
        Assert.False(s.TryFlush(out _, out _));
    }

    [Fact]
    public void StabilizerSuppressesAQuickRepeatButNotALaterOne()
    {
        var s = new SubtitleStabilizer();
        s.TryCommit("Same line", 0.0, out _, out _);
        Assert.True(s.TryCommit("Same line", 0.1, out _, out _));
        s.TryCommit("Other", 0.2, out _, out _);
        s.TryCommit("Same line", 0.3, out _, out _);
        Assert.False(s.TryCommit("Same line", 0.4, out _, out _));

        // After a two-second gap the same text counts as a new occurrence and needs two more votes.
        Assert.False(s.TryCommit("Same line", 3.0, out _, out _));
        Assert.True(s.TryCommit("Same line", 3.1, out var line, out var start));
        Assert.Equal(("Same line", 3.0), (line, start));
    }

    [Fact]
    public void SimilarityRules()
    {
        Assert.Equal(75, TextSimilarity.CalculateSimilarity("abcd", "abxd"));
        Assert.Equal(100, TextSimilarity.CalculateSimilarity("", ""));
        Assert.Equal(0, TextSimilarity.CalculateSimilarity("abc", ""));
        Assert.True(TextSimilarity.ShouldDeduplicate("Hello, world!", "Hello world"));
        Assert.False(TextSimilarity.ShouldDeduplicate("abcd", "abxd"));
        Assert.False(TextSimilarity.ShouldDeduplicate("", ""));
        Assert.True(SubtitleStabilizer.IsSameSubtitle("Helloworld", "Hellowor"));
        Assert.False(SubtitleStabilizer.IsSameSubtitle("a", "ab"));
    }
}
