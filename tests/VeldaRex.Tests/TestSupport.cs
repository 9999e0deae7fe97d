/*
 * Shared helpers for the tests: a scratch folder for each run that also serves as the user's
 * config folder, drawn test images, a letters-only form of text for comparisons, a process runner,
 * and TaskRecorder. TaskRecorder turns RecognitionTaskRunner's events into queues and a single end
 * result that tests can wait on. Test parallelisation is off for the assembly, so tests take turns
 * with the shared scratch folder, its stores and the display.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using VeldaRex.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VeldaRex.Tests;

static class TestSupport
{
    /// <summary>
    /// Eight hex digits of a new GUID name a fresh folder for each run, so files from earlier runs
    /// are not picked up.
    /// </summary>
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "veldarex_tests_" + Guid.NewGuid().ToString("N")[..8]);

    // The stores and the log folder live under the user's app data; point it at a scratch folder.
    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Dir);
        // A module initializer runs before any other code in the test assembly, so every store
        // sees this folder from its first use.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir);
    }

    /// <summary>
    /// Draws black 40-point text on white, 30 px from the left edge. The top of the text sits at
    /// (height - 60) / 2, which is 50 for the default height of 160.
    /// </summary>
    public static string DrawImage(string name, string text, int width = 900, int height = 160)
    {
        var path = Path.Combine(Dir, name);
        using var bmp = new Bitmap(width, height);
        using (var g = Graphics.FromImage(bmp))
        using (var font = new Font("DejaVu Sans", 40))
        {
            g.Clear(Color.White);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            g.DrawString(text, font, Brushes.Black, 30, (height - 60) / 2);
        }
        bmp.Save(path, ImageFormat.Png);
        return path;
    }

    // Letters only, lower-cased: the OCR may split or join the drawn words.
    public static string Squash(string s) => new string(s.Where(char.IsLetter).ToArray()).ToLowerInvariant();

    /// <summary>
    /// Standard error is read to its end before the wait, so a program that writes a lot to it
    /// cannot block on a full pipe. Standard output is not redirected.
    /// </summary>
    public static int Run(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        p.StandardError.ReadToEnd();
        p.WaitForExit();
        return p.ExitCode;
    }
}

/// <summary>Runs one RecognitionTaskRunner task and records what it reports.</summary>
class TaskRecorder
{
    public readonly RecognitionTaskRunner Runner = new();
    public readonly ConcurrentQueue<(string Text, double Sec)> Texts = new();
    public readonly ConcurrentQueue<RecognitionTaskRunner.BatchItemResult> Items = new();
    public readonly ConcurrentQueue<List<string>> FrameSets = new();
    public readonly TaskCompletionSource<(bool Cancelled, string? Error)> End = new();

    public TaskRecorder()
    {
        // The queues are concurrent, so events raised off the test thread can be recorded while a
        // test reads them.
        Runner.OnText += (_, t, s) => Texts.Enqueue((t, s));
        Runner.OnBatchItem += (_, i) => Items.Enqueue(i);
        Runner.OnFramesReady += (_, f) => FrameSets.Enqueue(f);
        // Only the first of OnDone and OnError sets End. OnDone records the cancelled flag with no
        // error, and OnError records its message as not cancelled.
        Runner.OnDone += (_, c, _) => End.TrySetResult((c, null));
        Runner.OnError += (_, e) => End.TrySetResult((false, e));
    }

    public (bool Cancelled, string? Error) Wait()
    {
        // Waits at most three minutes; on a timeout the assert fails before Result, which would
        // otherwise block.
        Assert.True(End.Task.Wait(TimeSpan.FromMinutes(3)), "task did not end");
        return End.Task.Result;
    }

    /// <summary>
    /// Polls every 50 ms and fails the test after two minutes.
    /// </summary>
    public static void WaitFor(Func<bool> condition)
    {
        var sw = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(sw.Elapsed < TimeSpan.FromMinutes(2), "timed out");
            Thread.Sleep(50);
        }
    }
}
