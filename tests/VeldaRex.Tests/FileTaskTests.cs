/*
 * Drives RecognitionTaskRunner.StartFileTask end to end through TaskRecorder. It covers single
 * images, image batches, video files, stopping, and refused inputs. Image tasks are expected to
 * end uncancelled and report their text once per file. Video tasks first report a set of frames
 * and then wait for ResampleFrames or SetVideoRegion before they recognise anything, so the video
 * tests poll FrameSets before acting. Inputs are drawn under TestSupport.Dir or built with the
 * ffmpeg found on the PATH.
 */
using VeldaRex.Core;
using Xunit;

namespace VeldaRex.Tests;

public class FileTaskTests
{
    [Fact]
    public void ImageFileGivesItsText()
    {
        var rec = new TaskRecorder();
        rec.Runner.StartFileTask("img", new List<string> { TestSupport.DrawImage("one.png", "HELLO WORLD") });
        Assert.Equal((false, null), rec.Wait());
        var (text, sec) = Assert.Single(rec.Texts);
        Assert.Contains("helloworld", TestSupport.Squash(text));
        // Text read from a still image carries no time, which the runner reports as -1.
        Assert.Equal(-1, sec);
    }

    [Fact]
    public void ImageBatchGivesOneItemPerImage()
    {
        var rec = new TaskRecorder();
        // The missing middle file is skipped without failing the batch, so only two items arrive.
        // Ordering by Index keeps the check independent of the order in which the events arrive.
        rec.Runner.StartFileTask("batch", new List<string>
        {
            TestSupport.DrawImage("a.png", "GREEN APPLE"),
            Path.Combine(TestSupport.Dir, "gone.png"),
            TestSupport.DrawImage("b.png", "BLUE RIVER"),
        });
        Assert.Equal((false, null), rec.Wait());
        var items = rec.Items.OrderBy(i => i.Index).ToList();
        Assert.Equal(new[] { "a.png", "b.png" }, items.Select(i => i.FileName));
        Assert.Contains("greenapple", TestSupport.Squash(items[0].Text));
        Assert.Contains("blueriver", TestSupport.Squash(items[1].Text));
    }

    /// <summary>
    /// Builds a four-second clip: each 640x160 still is looped for 2 s and the two are concatenated
    /// at 10 fps. The first text shows from 0 to 2 s and the second from 2 to 4 s, which the time
    /// ranges in the video test rely on; asserting exit code 0 makes a missing ffmpeg fail here.
    /// </summary>
    private static string MakeVideo()
    {
        var a = TestSupport.DrawImage("v1.png", "FIRST LINE", 640, 160);
        var b = TestSupport.DrawImage("v2.png", "SECOND PART", 640, 160);
        var video = Path.Combine(TestSupport.Dir, "two.mp4");
        Assert.Equal(0, TestSupport.Run("ffmpeg", "-y", "-loop", "1", "-t", "2", "-i", a, "-loop", "1", "-t", "2", "-i", b,
            "-filter_complex", "[0][1]concat=n=2:v=1,fps=10,format=yuv420p", video));
        return video;
    }

    [Fact]
    public void VideoGivesTimedLinesForTheChosenRegionAfterResampling()
    {
        var rec = new TaskRecorder();
        rec.Runner.StartFileTask("video", MakeVideo(), 0.5);
        // The wait also ends when End completes, so a task that fails early is reported by the
        // asserts instead of by a timeout.
        TaskRecorder.WaitFor(() => rec.FrameSets.Count == 1 || rec.End.Task.IsCompleted);
        // A resample must produce a second frame set with the same count but different contents,
        // as the next two asserts check.
        rec.Runner.ResampleFrames("video");
        TaskRecorder.WaitFor(() => rec.FrameSets.Count == 2 || rec.End.Task.IsCompleted);
        Assert.All(rec.FrameSets, set => Assert.Equal(4, set.Count));
        Assert.NotEqual(rec.FrameSets.First(), rec.FrameSets.Last());

        // Setting the region releases the waiting task. The two lines' times must fall near the
        // start and near the 2 s switch between the stills.
        rec.Runner.SetVideoRegion("video", 0, 0, 1, 1);
        Assert.Equal((false, null), rec.Wait());
        var lines = rec.Texts.ToList();
        Assert.Equal(2, lines.Count);
        Assert.Contains("firstline", TestSupport.Squash(lines[0].Text));
        Assert.Contains("secondpart", TestSupport.Squash(lines[1].Text));
        Assert.InRange(lines[0].Sec, 0, 0.5);
        Assert.InRange(lines[1].Sec, 1.5, 2.5);
    }

    [Fact]
    public void StoppingAVideoThatWaitsForItsRegionEndsCancelled()
    {
        var rec = new TaskRecorder();
        rec.Runner.StartFileTask("stop", MakeVideo());
        TaskRecorder.WaitFor(() => rec.FrameSets.Count == 1 || rec.End.Task.IsCompleted);
        // StopTask returns true for a running task and false once it has ended. A stop during the
        // region wait is reported as cancelled, with no text.
        Assert.True(rec.Runner.StopTask("stop"));
        Assert.Equal((true, null), rec.Wait());
        Assert.Empty(rec.Texts);
        Assert.False(rec.Runner.StopTask("stop"));
    }

    [Fact]
    public void EmptyListMissingFileAndMixedBatchAreRefused()
    {
        var rec = new TaskRecorder();
        var errors = new List<string>();
        rec.Runner.OnError += (_, e) => errors.Add(e);
        // Each refusal is reported through OnError, and the four messages are expected in the
        // order a, b, c, d.
        rec.Runner.StartFileTask("a", new List<string>());
        rec.Runner.StartFileTask("b", new List<string> { Path.Combine(TestSupport.Dir, "none.png") });
        rec.Runner.StartFileTask("c", new List<string> { Path.Combine(TestSupport.Dir, "x.mp4"), "" });
        // x.mp4 is created only after c. So c sees a missing video and an empty path, while d sees
        // an existing video next to an image.
        File.WriteAllText(Path.Combine(TestSupport.Dir, "x.mp4"), "");
        rec.Runner.StartFileTask("d", new List<string> { TestSupport.DrawImage("m.png", "X"), Path.Combine(TestSupport.Dir, "x.mp4") });
        Assert.Equal(new[] { "未选择文件", "文件不存在", "选的文件里没有能识别的图片或视频", "一次批量只认同一类，图片和视频请分开识别" }, errors);
        // No refusal leaves a task running.
        Assert.False(rec.Runner.HasRunningTask);
    }
}
