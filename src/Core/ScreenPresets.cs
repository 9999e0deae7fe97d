/*
 * The screen-recognition presets a continuous screen task can run with, and the per-preset rules
 * RecognitionTaskRunner's screen loop asks about. An unknown or missing preset counts as the plain
 * subtitle line.
 */
namespace VeldaRex.Core;

public static class ScreenPresets
{
    public const string Default = "subtitle";

    /// <summary>预设 key 与显示名，顺序即选择器里的顺序。</summary>
    public static readonly (string Key, string Label)[] All =
    {
        ("subtitle", "字幕"),
        ("bilingual", "双语字幕"),
        ("shortvideo", "短视频"),
        ("comment", "评论区"),
        ("scroll", "滚动文字"),
        ("numeric", "动态数字"),
        ("english", "英文字幕"),
        ("japanese", "日文字幕"),
    };

    public static string Normalize(string? preset)
    {
        var key = (preset ?? "").Trim().ToLowerInvariant();
        return All.Any(p => p.Key == key) ? key : Default;
    }

    /// <summary>评论区、滚动文字一屏多行，每行各自成条，不拼成一行。</summary>
    public static bool KeepsLines(string preset) => preset is "comment" or "scroll";

    /// <summary>评论区、滚动文字是用户原话，保留繁体不转简。</summary>
    public static bool KeepsTraditional(string preset) => KeepsLines(preset);
}
