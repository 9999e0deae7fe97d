/*
 * Decides which recognised lines a continuous screen task emits, and with which seconds. Subtitle
 * style presets collapse the per-frame text through SubtitleStabilizer, so a line comes out once it
 * is stable and a blank frame ends it. Line-keeping presets pass each new line through a
 * FrameDeduper, so a line that stays on screen or scrolls by is emitted once. Numeric readings
 * emit every change of value.
 */
namespace VeldaRex.Core;

public class ScreenLineStrategy
{
    private readonly string _preset;
    private readonly SubtitleStabilizer _stabilizer = new();
    private readonly FrameDeduper _deduper = new();
    private string? _lastValue;

    private ScreenLineStrategy(string preset) { _preset = preset; }

    public static ScreenLineStrategy Create(string preset) => new(ScreenPresets.Normalize(preset));

    /// <summary>送入一帧的识别行（sec 为帧的秒数），返回这一帧该吐出的行。</summary>
    public IEnumerable<(string Line, double Sec)> Feed(List<string> lines, double sec)
    {
        var texts = lines.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()).ToList();
        var output = new List<(string, double)>();
        if (ScreenPresets.KeepsLines(_preset))
        {
            foreach (var t in texts)
                if (!_deduper.IsDuplicate(t, sec)) output.Add((t, sec));
        }
        else if (_preset == "numeric")
        {
            var value = string.Join("\n", texts);
            if (value.Length > 0 && value != _lastValue) output.Add((value, sec));
            if (value.Length > 0) _lastValue = value;
        }
        else if (texts.Count == 0)
        {
            output.AddRange(Flush());
        }
        else if (_stabilizer.TryCommit(string.Join("\n", texts), sec, out var line, out var start))
        {
            output.Add((line, start));
        }
        return output;
    }

    /// <summary>停止时吐出还在等下文的行。</summary>
    public IEnumerable<(string Line, double Sec)> Flush()
    {
        if (_stabilizer.TryFlush(out var line, out var start)) yield return (line, start);
    }
}
