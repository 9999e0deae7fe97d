/*
 * Cleans one recognised English or Japanese subtitle line, the foreign-language counterpart of
 * OcrPostProcessor. Both passes drop control characters, fold whitespace and strip stray symbols
 * from the edges. English keeps word spacing but removes spaces before closing punctuation;
 * Japanese removes the spaces OCR puts between kana and kanji. A line left with no letter comes
 * back empty.
 */
using System.Text.RegularExpressions;

namespace VeldaRex.Core;

public static class ForeignSubtitlePostProcessor
{
    /// <summary>行首行尾的零碎符号（竖线、下划线、横线、引号以外的杂点）</summary>
    private static readonly Regex EdgeNoise = new(@"^[\s|_\-—~=*#•·`^]+|[\s|_\-—~=*#•·`^]+$", RegexOptions.Compiled);
    private static readonly Regex JapaneseGap = new(@"(?<=[\u3040-\u30ff\u4e00-\u9fff\u3000-\u303f])\s+(?=[\u3040-\u30ff\u4e00-\u9fff\u3000-\u303f])", RegexOptions.Compiled);

    public static string CleanEnglish(string? text)
    {
        var line = Common(text);
        line = Regex.Replace(line, @"\s+([,.!?;:])", "$1");
        return line.Any(char.IsLetter) ? line : "";
    }

    public static string CleanJapanese(string? text)
    {
        var line = JapaneseGap.Replace(Common(text), "");
        return line.Any(char.IsLetter) ? line : "";
    }

    private static string Common(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var line = Regex.Replace(text, @"\p{Cc}", " ");
        line = Regex.Replace(line, @"\s+", " ");
        return EdgeNoise.Replace(line, "").Trim();
    }
}
