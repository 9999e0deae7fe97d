/*
 * Runs screen-area tasks against what the X display shows. xUnit creates a new instance for each
 * test, so the constructor paints the test text onto the root window before every test. The tests
 * check a one-shot read, a repeating read that must report a stable line only once before it is
 * stopped, and the refusal of an area too narrow to read.
 */
using System.Drawing;
using Xunit;

namespace VeldaRex.Tests;

// Needs an X display (the README runs the tests under xvfb-run); the text is shown as the root window's background.
public class ScreenTaskTests
{
    /// <summary>
    /// Matches the 900x160 size that DrawImage uses by default.
    /// </summary>
    private static readonly Rectangle Area = new(0, 0, 900, 160);

    // display exits with 1 after setting the background.
    public ScreenTaskTests() =>
        TestSupport.Run("display", "-window", "root", TestSupport.DrawImage("screen.png", "SCREEN WORDS"));

    [Fact]
    public void ScreenTaskOnceReadsTheArea()
    {
        var rec = new TaskRecorder();
        rec.Runner.StartScreenTask("once", Area, once: true);
        Assert.Equal((false, null), rec.Wait());
        var (text, sec) = Assert.Single(rec.Texts);
        Assert.Contains("screenwords", TestSupport.Squash(text));
        Assert.Equal(-1, sec);
    }

    [Fact]
    public void ScreenLoopEmitsTheStableLineOnceUntilStopped()
    {
        var rec = new TaskRecorder();
        // Reads every 200 ms. The extra second after the first line gives about five more reads of
        // the same text, yet exactly one line must come out, with a non-negative time unlike the
        // -1 of a one-shot read.
        rec.Runner.StartScreenTask("loop", Area, intervalMs: 200);
        TaskRecorder.WaitFor(() => !rec.Texts.IsEmpty || rec.End.Task.IsCompleted);
        Thread.Sleep(1000);
        Assert.True(rec.Runner.StopTask("loop"));
        Assert.Equal((true, null), rec.Wait());
        var (text, sec) = Assert.Single(rec.Texts);
        Assert.Contains("screenwords", TestSupport.Squash(text));
        Assert.True(sec >= 0);
    }

    [Fact]
    public void TooSmallAreaIsRefused()
    {
        var rec = new TaskRecorder();
        // An area one pixel wide ends with an error instead of a run.
        rec.Runner.StartScreenTask("tiny", new Rectangle(0, 0, 1, 50));
        Assert.Equal((false, "识别区域无效"), rec.Wait());
    }
}
