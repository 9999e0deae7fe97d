/*
 * Unit checks of the pure text rules: table conversion, the number-line reading of OCR results,
 * the post-processor's noise filter, the subtitle stabilizer's voting and repeat suppression, and
 * text similarity. Every input is built directly in the test instead of being recognised from an
 * image.
 */
using VeldaRex.Core;
using Xunit;

namespace VeldaRex.Tests;

public class RuleTests
{
    [Fact]
    public void TableTextBecomesCsvAndTsv()
    {
        // The data row has one cell more than the header, the separator uses alignment colons, and
        // the cells hold a quote with a comma and an escaped pipe. CSV quotes that cell and
        // doubles the quote, TSV leaves it bare, and the short header row ends with an empty
        // field.
        var table = "| a | b |\n|---|:--:|\n| 5\"x3,y | c \\| d | e |";
        Assert.True(TableText.IsTable(table));
        Assert.Equal("a,b,\r\n\"5\"\"x3,y\",c | d,e\r\n", TableText.ToDelimited(table, ','));
        Assert.Equal("a\tb\t\r\n5\"x3,y\tc | d\te\r\n", TableText.ToDelimited(table, '\t'));

        // A text counts as a table only when it has at least two lines and each of them is a row.
        // Otherwise ToDelimited returns the text unchanged.
        var notTable = "plain line\n| a | b |";
        Assert.False(TableText.IsTable(notTable));
        Assert.False(TableText.IsTable("| only | one row |"));
        Assert.Equal(notTable, TableText.ToDelimited(notTable, ','));
        // A lone pipe, such as a recognised vertical rule, is not a table row.
        Assert.False(TableText.IsTable("| a | b |\n|\n| c | d |"));
        Assert.Equal("|", TableText.ToDelimited("|", ','));
    }

    [Fact]
    public void NumberModeKeepsMagnitudeSuffixesAndFixesLookAlikes()
    {
        // Each region sits 60 px below the previous one so that each lands on its own line. In 1B5
        // and 1O.5% the B inside the number is read as 8 and the O as 0, while a trailing B or T
        // is kept as a magnitude.
        var result = new OcrEngine.OcrResult { FrameWidth = 400, Regions = new[] { "1.5B", "2T", "1B5", "1O.5%" }
            .Select((t, i) => new OcrEngine.OcrRegion { Text = t, Score = 0.9f, Rect = new System.Drawing.Rectangle(10, 10 + i * 60, 120, 30) }).ToList() };
        Assert.Equal("1.5B\n2T\n185\n10.5%", OcrEngine.ToNumberLine(result));
    }

    [Fact]
    public void PostProcessorKeepsListedWordsAndDropsLetterNoise()
    {
        // "call" is all noise-set letters, "banana" has one letter three times, "go on" is a phrase
        // of listed words, and DVD and FIFA are listed abbreviations.
        foreach (var text in new[] { "call", "banana", "go on", "DVD", "FIFA" })
            Assert.Equal(text, OcrPostProcessor.Process(text));
        // Words that neither the word list nor the letter rules keep come out as an empty string.
        Assert.Equal("", OcrPostProcessor.Process("lawb"));
        Assert.Equal("", OcrPostProcessor.Process("XYZ"));
    }

    [Fact]
    public void StabilizerCommitsOnTwoVotesWithTheSegmentStart()
    {
        var s = new SubtitleStabilizer();
        // Two close readings of one text are two votes. The commit gives the latest reading with
        // the time of the first one, and a further similar reading of a line already committed
        // gives nothing.
        Assert.False(s.TryCommit("Hello world", 1.0, out _, out _));
        Assert.True(s.TryCommit("Hell world", 1.1, out var line, out var start));
        Assert.Equal(("Hell world", 1.0), (line, start));
        Assert.False(s.TryCommit("Hello world", 1.2, out _, out _));

        // A new text that never gets a second vote comes out on flush, once.
        Assert.False(s.TryCommit("Good night", 1.5, out _, out _));
        // The flush clears the pending text, so a second flush finds nothing.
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
        // The readings at 0.3 and 0.4 would be a second pair of votes, but so soon after the
        // commit of the same text they are suppressed.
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
        // Similarity is a whole-number percentage: one differing character out of four gives 75.
        // Two empty strings give 100, and text against an empty string gives 0.
        Assert.Equal(75, TextSimilarity.CalculateSimilarity("abcd", "abxd"));
        Assert.Equal(100, TextSimilarity.CalculateSimilarity("", ""));
        Assert.Equal(0, TextSimilarity.CalculateSimilarity("abc", ""));
        // Punctuation and spacing do not stop a duplicate, but 75 is not similar enough, and empty
        // texts are never duplicates.
        Assert.True(TextSimilarity.ShouldDeduplicate("Hello, world!", "Hello world"));
        Assert.False(TextSimilarity.ShouldDeduplicate("abcd", "abxd"));
        Assert.False(TextSimilarity.ShouldDeduplicate("", ""));
        // A reading that lacks two of ten letters still counts as the same subtitle, but one
        // letter against two does not.
        Assert.True(SubtitleStabilizer.IsSameSubtitle("Helloworld", "Hellowor"));
        Assert.False(SubtitleStabilizer.IsSameSubtitle("a", "ab"));
    }
}
