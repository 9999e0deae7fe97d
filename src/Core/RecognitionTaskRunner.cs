/*
 * Runs OCR over a screen region, single images, image batches and videos, and reports every
 * outcome only through the events, keyed by a caller-chosen task id. Each Start method registers a
 * cancellation source in the shared task table under a lock and then runs its work on the thread
 * pool. A worker removes its own entry before it raises OnDone or OnError, and StopTask or StopAll
 * only signal the source. Video work first extracts sample frames and raises OnFramesReady, then
 * waits until SetVideoRegion supplies the subtitle rectangle; ResampleFrames can replace the
 * samples while that wait lasts. After that, ffmpeg writes frames to a temporary directory while a
 * polling loop recognizes each finished frame and deletes it.
 */
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using Xabe.FFmpeg;

namespace VeldaRex.Core;

/// <summary>
/// 把 <see cref="OcrEngine"/> 跑到「文字」上的通用流水线，屏幕取词和视频字幕识别共用。
///
/// 识别出来的文字只通过事件吐出去，不自己写结果文件。
///
/// 视频侧用流水线把抽帧和识别都做到边跑边做：后台 ffmpeg 往 frame_N.jpg 落盘的
/// 同时，OCR 按顺序去啃已经落盘的帧；识别完立刻删，磁盘上始终只躺着
/// 那一小撮在途的文件。
/// </summary>
public class RecognitionTaskRunner
{
    /// <summary>
    /// Matched against Path.GetExtension lowercased with ToLowerInvariant, so entries keep their
    /// leading dot and must stay lowercase.
    /// </summary>
    public static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".tiff" };
    public static readonly string[] VideoExtensions = { ".mp4", ".avi", ".mkv", ".mov", ".flv", ".wmv", ".ts", ".m4v", ".webm" };

    /// <summary>
    /// Running tasks by id; having an entry is what "running" means here. Each Start method rejects
    /// a duplicate id, and RemoveTask disposes the source. All access goes through _lock.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _tasks = new();
    /// <summary>
    /// Pending region handshakes: a video worker awaits the completion source, and SetVideoRegion
    /// completes it.
    /// </summary>
    private readonly Dictionary<string, TaskCompletionSource<RectangleF>> _videoRegions = new();
    /// <summary>
    /// Only present while a video task waits for its region, and it is what lets ResampleFrames
    /// find the file, duration and round to use.
    /// </summary>
    private readonly Dictionary<string, VideoContext> _videoContexts = new();
    /// <summary>
    /// Task ids with a resample in flight, so a repeated request is ignored until the running one
    /// ends.
    /// </summary>
    private readonly HashSet<string> _resampling = new();
    private readonly object _lock = new();

    /// <summary>
    /// Group is the sample round; ResampleFrames increments it so each round picks new time points
    /// and file names.
    /// </summary>
    private class VideoContext
    {
        public string FilePath = "";
        public double Duration;
        public int Group;
    }

    /// <summary>
    /// The seconds value is -1 for a screen result and for a single image; video cues carry their
    /// position in the video.
    /// </summary>
    public event Action<string, string, double>? OnText;             // taskId, text, seconds (-1 for screen)
    public event Action<string, int, int>? OnProgress;               // taskId, current, total
    public event Action<string, string>? OnNote;                     // taskId, note
    public event Action<string, List<string>>? OnFramesReady;         // taskId, frame paths
    public event Action<string, BatchItemResult>? OnBatchItem;        // taskId, per-image result
    public event Action<string, int, string, double>? OnItemText;     // taskId, itemIndex, text, seconds (in-video)
    public event Action<string, int, string, string>? OnItemState;     // taskId, itemIndex, state, extra
    public event Action<string, int, int, int, int>? OnItemProgress;  // taskId, itemNo, itemTotal, processed, total
    public event Action<string, bool, string?>? OnDone;              // taskId, cancelled, autoStopNote
    public event Action<string, string>? OnError;                    // taskId, error

    /// <summary>批量视频一次最多认几个。每个视频走完整条带框流水线，条目越多等结果的时间越长。</summary>
    public const int MaxBatchVideos = 6;

    /// <summary>
    /// Index is the position within the filtered image list rather than the caller's original list,
    /// and Error stays null when recognition succeeded.
    /// </summary>
    public class BatchItemResult
    {
        public int Index;
        public string FileName = "";
        public string Text = "";
        public string? Error;
    }

    /// <summary>
    /// RegionBlocker:持续识别时每帧之前调用;返回 true 表示这一帧该跳过(比如选区和
    /// 主界面或桌面上的形象重合了)。
    /// </summary>
    public Func<Rectangle, bool>? RegionBlocker;

    /// <summary>连续这么多帧识别失败就中止。</summary>
    private const int MaxConsecutiveFrameFailures = 5;

    /// <summary>
    /// Set by SetupFfmpeg and read by ExtractSingleFrameAsync, so SetupFfmpeg must have run before
    /// any sample frame is extracted. Being static, it is shared by every runner instance.
    /// </summary>
    private static string? _ffmpegExe;

    public bool HasRunningTask
    {
        // Only reflects the table, so a task counts as running until its worker calls RemoveTask,
        // even after StopTask.
        get { lock (_lock) return _tasks.Count > 0; }
    }

    // ==================== 屏幕取词 ====================

    /// <summary>
    /// 持续区：每隔 intervalMs 取一帧识别，结果交给 ScreenLineStrategy 决定吐哪些行；once 时只识别一次。
    /// preset 选择识别方式（bilingual、shortvideo、numeric、english、japanese 等）。
    /// 本机啥都不留存，识别出来的文字只吐出去。
    /// autoStopMin：从开始算起，最多识别几分钟后自动停；0 表示一直跑到手动停。
    /// </summary>
    public void StartScreenTask(string taskId, Rectangle region, int intervalMs = 500, bool once = false, bool table = false,
        string? preset = null, int autoStopMin = 0)
    {
        // Rejected before any task entry exists, so this case raises OnError and never OnDone.
        if (region.Width < 2 || region.Height < 2)
        {
            OnError?.Invoke(taskId, "识别区域无效");
            return;
        }

        var cts = new CancellationTokenSource();
        lock (_lock)
        {
            // A duplicate id leaves the existing task untouched and starts nothing new.
            if (_tasks.ContainsKey(taskId)) { OnError?.Invoke(taskId, "任务已存在"); return; }
            _tasks[taskId] = cts;
        }

        // Fire and forget: the caller gets no Task back, and results, errors and completion all
        // arrive as events.
        Task.Run(() => ScreenLoopAsync(taskId, region, intervalMs, once, table, preset, autoStopMin, cts.Token));
    }

    private async Task ScreenLoopAsync(string taskId, Rectangle region, int intervalMs, bool once, bool table, string? preset, int autoStopMin, CancellationToken token)
    {
        // The preset is normalized once per run. Line-keeping and traditional-character handling
        // apply only in continuous mode; a once run ignores them.
        preset = ScreenPresets.Normalize(preset);
        var strategy = ScreenLineStrategy.Create(preset);
        var keepsLines = !once && ScreenPresets.KeepsLines(preset);
        var keepTraditional = !once && ScreenPresets.KeepsTraditional(preset);
        // One clock serves three uses: the auto-stop limit, the per-tick wait correction, and the
        // seconds stamp passed to the line strategy.
        var sw = Stopwatch.StartNew();
        // Remembers the occlusion state, so the warning note fires once when the region becomes
        // covered and an empty note clears it once when it is uncovered.
        var blocked = false;
        // Counts consecutive failed ticks only; every tick without an exception, including blocked
        // ones, resets it.
        var failures = 0;
        string? lastError = null;
        string? doneReason = null;

        try
        {
            while (!token.IsCancellationRequested)
            {
                // 持续识别有时长上限:到点就自停
                if (!once && autoStopMin > 0 && sw.Elapsed.TotalMinutes >= autoStopMin)
                {
                    doneReason = $"已到设定的 {autoStopMin} 分钟，自动停止";
                    break;
                }
                // Start of this tick, so the wait below subtracts the time the capture and OCR
                // took.
                var tickStartMs = sw.ElapsedMilliseconds;
                try
                {
                    // 选区被挡住时就别截屏识别,等遮挡挪开再继续(once 不受影响)。
                    var occluded = !once && (RegionBlocker?.Invoke(region) ?? false);
                    // Occlusion is checked only in continuous mode; once runs always capture.
                    if (occluded)
                    {
                        if (!blocked) OnNote?.Invoke(taskId, "主界面或桌面形象挡住了识别区域，把它们挪开就继续识别");
                        blocked = true;
                    }
                    else
                    {
                        if (blocked) OnNote?.Invoke(taskId, "");
                        blocked = false;
                        // Capture and OCR run off the loop. The branches are tried in order: once,
                        // bilingual, line-keeping presets, shortvideo, numeric, english, japanese,
                        // and the plain subtitle line last, so a preset matched earlier never
                        // reaches a later branch.
                        var (lines, sec) = await Task.Run(() =>
                        {
                            // Read before the capture, so the stamp marks when this frame was
                            // taken rather than when OCR finished.
                            var elapsed = sw.Elapsed.TotalSeconds;
                            // The second argument is true only in continuous mode.
                            var result = OcrEngine.DetectScreenWithFallback(ScreenCapture.CaptureBytes(region), !once);
                            var regions = result.Regions;
                            if (once)
                            {
                                // A once run yields a single item holding the whole multi-line or
                                // table text.
                                var item = table ? OcrEngine.ToTableText(regions) : OcrEngine.ToMultiLineText(regions);
                                return (new List<string> { item }, elapsed);
                            }
                            if (preset == "bilingual")
                                return (OcrEngine.ToBilingualLines(regions), elapsed);
                            if (keepsLines)
                                // 每行各自清洗，空行丢掉。
                                return (OcrEngine.ToSubtitleLines(regions, false, keepTraditional, preset == "comment" || preset == "scroll")
                                    .Select(OcrPostProcessor.Process).Where(t => !string.IsNullOrWhiteSpace(t)).ToList(), elapsed);
                            if (preset == "shortvideo")
                            {
                                // 短视频：按行清洗后再拼回一条。
                                var text = OcrEngine.ToShortVideoLine(result);
                                // Each piece is cleaned separately and empty pieces are dropped
                                // before the lines are rejoined with newlines.
                                var pieces = text.Split('\n').Select(OcrPostProcessor.Process).Where(t => t.Length > 0);
                                return (new List<string> { string.Join("\n", pieces) }, elapsed);
                            }
                            if (preset == "numeric")
                                // 动态数字:不走字幕那套清洗,单块拍平。
                                return (new List<string> { OcrEngine.ToNumberLine(result) }, elapsed);
                            if (preset == "english")
                                // 英文走独立清洗
                                return (new List<string> { ForeignSubtitlePostProcessor.CleanEnglish(OcrEngine.ToForeignSubtitleLine(regions)) }, elapsed);
                            if (preset == "japanese")
                                // 日文走独立清洗
                                return (new List<string> { ForeignSubtitlePostProcessor.CleanJapanese(OcrEngine.ToForeignSubtitleLine(regions)) }, elapsed);
                            return (new List<string> { OcrPostProcessor.Process(OcrEngine.ToSubtitleLine(regions, false, keepTraditional)) }, elapsed);
                        }, token);
                        // 取得了结果再确认没被取消:否则"点停"恰好赶在 OCR 收尾的一刻,会把这帧当成新识别结果吐出去
                        if (!token.IsCancellationRequested)
                        {
                            // A once run emits only the first item, and only if it is not blank,
                            // with -1 as its time.
                            if (once)
                            {
                                var t = lines.Count > 0 ? lines[0] : "";
                                if (!string.IsNullOrWhiteSpace(t)) OnText?.Invoke(taskId, t, -1);
                            }
                            else
                            {
                                // The strategy decides which lines to emit and with which seconds;
                                // it may hold lines back until later frames arrive or Flush is
                                // called.
                                foreach (var (line, lineSec) in strategy.Feed(lines, sec))
                                    OnText?.Invoke(taskId, line, lineSec);
                            }
                        }
                    }

                    // Reached on blocked ticks too, so an occlusion also clears a failure streak.
                    failures = 0;
                    lastError = null;
                }
                catch (OperationCanceledException)
                {
                    // Raised when Task.Run sees the cancelled token; the loop then ends like a
                    // normal stop.
                    break;
                }
                catch (Exception ex)
                {
                    lastError = ex.Message;
                    // The fifth consecutive failure escapes to the outer catch, which raises
                    // OnError and does not flush the strategy.
                    if (++failures >= MaxConsecutiveFrameFailures)
                        throw new InvalidOperationException($"连续 {failures} 帧识别失败，已停止：{ex.Message}", ex);
                }

                // A once run makes a single attempt, whether it succeeds or fails.
                if (once) break;
                // 识别本身也要时间:扣掉这一轮已经花掉的时间再等
                var took = (int)(sw.ElapsedMilliseconds - tickStartMs);
                var waitMs = Math.Max(0, intervalMs - took);
                try { await Task.Delay(waitMs, token); }
                catch (OperationCanceledException) { break; }
            }

            // The entry is removed before the final events, so HasRunningTask is already false
            // when the handlers run and the same id can be started again.
            RemoveTask(taskId);
            if (!once)
            {
                // 停的瞬间把缓存里还在等下文的行吐出去
                foreach (var (line, lineSec) in strategy.Flush())
                    OnText?.Invoke(taskId, line, lineSec);
            }

            // 用户停止（Cancel）时不显示失败
            if (once && lastError != null && !token.IsCancellationRequested)
                OnError?.Invoke(taskId, "屏幕取词失败：" + lastError);
            else
                OnDone?.Invoke(taskId, token.IsCancellationRequested, doneReason);
        }
        catch (Exception ex)
        {
            // Reached by the consecutive-failure abort or by an exception from the strategy.
            RemoveTask(taskId);
            OnError?.Invoke(taskId, ex.Message);
        }
    }

    // ==================== 文件（图片 / 视频）====================

    private static bool IsImageFile(string path) => ImageExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());
    private static bool IsVideoFile(string path) => VideoExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    /// <summary>
    /// 单个文件：图片直接识别，视频先抽样帧让用户框字幕区域再逐帧识别。
    /// </summary>
    public void StartFileTask(string taskId, string filePath, double frameInterval = 0.5, bool table = false)
    {
        // Checked before registration, so a missing file raises OnError without a task entry.
        if (!File.Exists(filePath))
        {
            OnError?.Invoke(taskId, "文件不存在");
            return;
        }

        // Lowercased once so the same extension lists decide between image and video.
        var ext = Path.GetExtension(filePath).ToLowerInvariant();

        var cts = new CancellationTokenSource();
        lock (_lock)
        {
            if (_tasks.ContainsKey(taskId)) { OnError?.Invoke(taskId, "任务已存在"); return; }
            _tasks[taskId] = cts;
        }

        if (ImageExtensions.Contains(ext))
        {
            Task.Run(() => RecognizeImageAsync(taskId, filePath, table, cts.Token));
        }
        else if (VideoExtensions.Contains(ext))
        {
            Task.Run(() => RecognizeVideoAsync(taskId, filePath, frameInterval, cts.Token));
        }
        else
        {
            // The entry was registered above, so it is removed again before the error is reported.
            RemoveTask(taskId);
            OnError?.Invoke(taskId, $"不支持的文件类型: {ext}");
        }
    }

    /// <summary>
    /// 单个文件仍走原逻辑。多个文件：
    /// - 图片：按顺序逐张识别，每张一份结果；
    /// - 视频：整批只框一次字幕区域（样帧取自第一个能抽出样帧的视频），
    ///   再逐个抽帧识别，每个视频一份结果，临时帧即抽即删。
    /// </summary>
    public void StartFileTask(string taskId, IReadOnlyList<string> filePaths, double frameInterval = 0.5, bool table = false)
    {
        if (filePaths == null || filePaths.Count == 0)
        {
            OnError?.Invoke(taskId, "未选择文件");
            return;
        }
        // One path goes through the single-file overload, which raises OnText instead of
        // OnBatchItem.
        if (filePaths.Count == 1)
        {
            StartFileTask(taskId, filePaths[0], frameInterval, table);
            return;
        }

        // Missing and blank paths are dropped silently, and paths with other extensions fall out
        // of both lists below.
        var existing = filePaths.Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p)).ToList();
        var images = existing.Where(IsImageFile).ToList();
        var videos = existing.Where(IsVideoFile).ToList();
        // 一次批量只认同一类，混选直接拒绝
        if (images.Count > 0 && videos.Count > 0)
        {
            OnError?.Invoke(taskId, "一次批量只认同一类，图片和视频请分开识别");
            return;
        }
        var batch = images.Count > 0 ? images : videos;
        if (batch.Count == 0)
        {
            OnError?.Invoke(taskId, "选的文件里没有能识别的图片或视频");
            return;
        }
        // If only one usable file remains after filtering, it also takes the single-file route.
        if (batch.Count == 1)
        {
            StartFileTask(taskId, batch[0], frameInterval, table);
            return;
        }

        // 用户停止后 token 会被 Cancel；多文件路径也用这个任务条目跑，停止按钮才管用
        var cts = new CancellationTokenSource();
        lock (_lock)
        {
            if (_tasks.ContainsKey(taskId)) { OnError?.Invoke(taskId, "任务已存在"); return; }
            _tasks[taskId] = cts;
        }

        if (images.Count > 0)
        {
            Task.Run(() => RecognizeImageBatchAsync(taskId, images, table, cts.Token));
        }
        else
        {
            Task.Run(() => RecognizeVideoBatchAsync(taskId, videos, frameInterval, cts.Token));
        }
    }

    /// <summary>识别一张图，table 时按表格排版输出。结果只返回给调用方，不落盘。</summary>
    private static string ImageText(string filePath, bool table)
    {
        // With table set, the region list is laid out as a table; otherwise the engine's plain
        // text is used.
        var r = OcrEngine.Detect(filePath);
        return !table ? r.Text : OcrEngine.ToTableText(r.Regions);
    }

    private async Task RecognizeImageBatchAsync(string taskId, List<string> filePaths, bool table, CancellationToken token)
    {
        var total = filePaths.Count;
        OnNote?.Invoke(taskId, Pick($"一共 {total} 张，我按顺序一张一张来~", $"{total} 张图收到，排好队挨个开工，稍等哈…", $"批量模式：{total} 张，一张一张念给你听~"));

        var done = 0;
        var failed = 0;
        try
        {
            for (var i = 0; i < total; i++)
            {
                // Cancellation is checked between images; an image already handed to OCR finishes
                // first.
                token.ThrowIfCancellationRequested();
                var path = filePaths[i];
                var name = Path.GetFileName(path);
                try
                {
                    var text = await Task.Run(() => ImageText(path, table), token);
                    OnBatchItem?.Invoke(taskId, new BatchItemResult { Index = i, FileName = name, Text = text ?? "" });
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // A failed image is still reported as an item with its error and counted in
                    // progress, and the batch carries on.
                    failed++;
                    OnBatchItem?.Invoke(taskId, new BatchItemResult { Index = i, FileName = name, Text = "", Error = ex.Message });
                }

                done++;
                OnProgress?.Invoke(taskId, done, total);
            }

            // The entry is removed before the summary note and OnDone, following the same order as
            // the other workers.
            RemoveTask(taskId);
            if (failed > 0) OnNote?.Invoke(taskId, $"有 {failed} 张没认出来，其余都好了~");
            OnDone?.Invoke(taskId, false, null);
        }
        catch (OperationCanceledException)
        {
            RemoveTask(taskId);
            OnDone?.Invoke(taskId, true, null);
        }
        catch (Exception ex)
        {
            RemoveTask(taskId);
            OnError?.Invoke(taskId, $"批量识别失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 只有一张图时直接识别，结果整段交给调用方（跟屏幕单次识别的语义保持一致）。
    /// 多张图走 <see cref="RecognizeImageBatchAsync"/>，不经过这个方法。
    /// </summary>
    private async Task RecognizeImageAsync(string taskId, string filePath, bool table, CancellationToken token)
    {
        try
        {
            var text = await Task.Run(() => ImageText(filePath, table), token);

            RemoveTask(taskId);
            // Blank text is not emitted, but the task still ends with OnDone.
            if (!string.IsNullOrWhiteSpace(text))
                OnText?.Invoke(taskId, text, -1);
            OnDone?.Invoke(taskId, false, null);
        }
        catch (OperationCanceledException)
        {
            RemoveTask(taskId);
            OnDone?.Invoke(taskId, true, null);
        }
        catch (Exception ex)
        {
            RemoveTask(taskId);
            OnError?.Invoke(taskId, $"图片识别失败: {ex.Message}");
        }
    }

    private static readonly Random _noteRandom = new();

    /// <summary>
    /// Random is shared by all threads and is not thread-safe, so every pick is made under its own
    /// lock.
    /// </summary>
    private static string Pick(params string[] options)
    {
        lock (_noteRandom)
            return options[_noteRandom.Next(options.Length)];
    }

    private async Task RecognizeVideoAsync(string taskId, string filePath, double frameInterval, CancellationToken token)
    {
        // 抽帧要落盘（ffmpeg 往临时目录写 jpg），所以临时目录必须在任务结束、
        // 不管成功失败都能删干净。
        var tempDir = Path.Combine(Path.GetTempPath(), "veldarex_frames", taskId);

        try
        {
            Directory.CreateDirectory(tempDir);

            SetupFfmpeg();

            // A non-positive interval falls back to 0.5 seconds, which the frame loop turns into 2
            // frames per second.
            if (frameInterval <= 0) frameInterval = 0.5;

            OnNote?.Invoke(taskId, Pick("收到视频！让我先瞅瞅这是个啥…", "视频到手，先做个体检，看看多长~", "好嘞，先摸摸底，别急哈…"));

            // 先做一次探测，拿时长 + 画面尺寸
            var mediaInfo = await FFmpeg.GetMediaInfo(filePath);
            var durationSeconds = mediaInfo.Duration.TotalSeconds;
            RequireReadableVideo(mediaInfo, filePath, durationSeconds);
            var videoStream = mediaInfo.VideoStreams.First();
            var width = videoStream.Width;
            var height = videoStream.Height;
            // Videos longer than two minutes get 6 sample frames, others 4; ResampleFrames uses
            // the same rule.
            var sampleCount = durationSeconds > 120 ? 6 : 4;

            OnNote?.Invoke(taskId, Pick($"时长 {FormatDuration(durationSeconds)}，{width}×{height}。先揪 {sampleCount} 张样帧，找找字幕躲哪儿了~", $"这视频 {FormatDuration(durationSeconds)}，{width}×{height}。抽 {sampleCount} 张样帧探探路~", $"体检完毕：{FormatDuration(durationSeconds)}、{width}×{height}。现在抽 {sampleCount} 张样帧~"));

            // 先抽样帧，交给用户框定字幕区域。
            var frames = await ExtractSampleFramesAsync(taskId, tempDir, filePath, durationSeconds, sampleCount, 0, token);
            // The task entry is removed here, and the finally block still deletes the directory.
            if (frames.Count == 0)
            {
                RemoveTask(taskId);
                OnError?.Invoke(taskId, "没能从视频里抠出样帧，这视频有点难搞~");
                return;
            }

            OnNote?.Invoke(taskId, Pick("样帧出炉！👀 挑一张顺眼的，把字幕框出来，我在这儿等你~", "搞定！👇 在下面挑张样帧，按住拖一拖，把字幕圈出来~", "样帧备好啦~ 挑一张，把字幕框住，框完点确认我就开工~"));

            // Both the waiter and the context are registered before OnFramesReady, so a handler
            // that calls SetVideoRegion or ResampleFrames straight away finds them.
            var regionTcs = new TaskCompletionSource<RectangleF>(TaskCreationOptions.RunContinuationsAsynchronously);
            var ctx = new VideoContext { FilePath = filePath, Duration = durationSeconds, Group = 0 };
            lock (_lock)
            {
                _videoRegions[taskId] = regionTcs;
                _videoContexts[taskId] = ctx;
            }

            OnFramesReady?.Invoke(taskId, frames);

            RectangleF normRegion;
            // The registration turns a stop into a cancelled completion source, so the await
            // throws TaskCanceledException, an OperationCanceledException, and the catch below
            // reports OnDone with cancelled set.
            using (token.Register(() => regionTcs.TrySetCanceled()))
            {
                normRegion = await regionTcs.Task;
            }
            // From here on, SetVideoRegion and ResampleFrames no longer apply to this task.
            ClearVideoState(taskId);
            // Covers a stop that arrives just after the region was set.
            token.ThrowIfCancellationRequested();

            // 流水线：ffmpeg 抽帧落盘与 OCR 识别同时进行，识别完立刻删
            await RecognizeVideoFramesAsync(taskId, filePath, frameInterval, normRegion, tempDir, -1, 0, token);

            OnNote?.Invoke(taskId, Pick("收工！🎉 帧全部啃完，字幕都在这儿啦~", "搞定！识别完毕，成果奉上~", "完美收官！一帧都没落下~"));
            RemoveTask(taskId);
            OnDone?.Invoke(taskId, false, null);
        }
        catch (OperationCanceledException)
        {
            ClearVideoState(taskId);
            RemoveTask(taskId);
            OnDone?.Invoke(taskId, true, null);
        }
        catch (Exception ex)
        {
            ClearVideoState(taskId);
            RemoveTask(taskId);
            OnError?.Invoke(taskId, $"视频识别翻车了: {SummarizeFfmpegError(ex.Message)}");
        }
        finally
        {
            // 不管识别成功、失败还是被取消，临时目录一律清掉。
            try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); } catch { }
        }
    }

    /// <summary>
    /// Throws with the file name when there is no video stream or no positive duration, so callers
    /// may take the first video stream afterwards.
    /// </summary>
    private static void RequireReadableVideo(IMediaInfo info, string filePath, double durationSeconds)
    {
        var name = Path.GetFileName(filePath);
        if (!info.VideoStreams.Any())
            throw new InvalidOperationException($"《{name}》里没有视频画面，提取不了字幕");
        if (durationSeconds <= 0)
            throw new InvalidOperationException($"《{name}》读不出时长，文件可能已损坏");
    }

    /// <summary>
    /// 流水线：ffmpeg 抽帧落盘与 OCR 识别同时跑，识别完立刻删，磁盘上始终只躺着
    /// 在途文件。itemIndex &lt; 0 走单个视频的进度 / 字幕事件，否则走批量的逐项事件。
    /// <para>
    /// 门控：frame_{expected+1}.jpg 已经出现，就说明 frame_{expected}.jpg 已经写完，
    /// 可以开始识别；ffmpeg 进程已退出时本帧存在即可识别，不存在就说明全部处理完了。
    /// </para>
    /// </summary>
    /// <returns>这个视频里认出来的有效字幕条数</returns>
    private async Task<int> RecognizeVideoFramesAsync(string taskId, string filePath, double frameInterval,
        RectangleF normRegion, string frameDir, int itemIndex, int itemTotal, CancellationToken token)
    {
        Directory.CreateDirectory(frameDir);

        // The video is probed again here because batch items arrive without earlier probe results.
        var info = await FFmpeg.GetMediaInfo(filePath);
        var durationSeconds = info.Duration.TotalSeconds;
        RequireReadableVideo(info, filePath, durationSeconds);
        var videoStream = info.VideoStreams.First();

        OnNote?.Invoke(taskId, itemIndex < 0
            ? Pick("区域锁定！🎯 开始抽帧，只盯你框的那一小块，别的文字一概不理~", "收到！就认你框的这块地，现在把视频切成一帧帧~", "好嘞，锁定目标！先切帧，马上开啃~")
            : Pick($"第 {itemIndex + 1}/{itemTotal} 个：{FormatDuration(durationSeconds)}，切帧开啃~", $"轮到第 {itemIndex + 1}/{itemTotal} 个（{FormatDuration(durationSeconds)}），照你框的那块认~"));

        // %d is expanded by ffmpeg's image sequence output, so files come out as frame_1.jpg,
        // frame_2.jpg and so on.
        var framePattern = Path.Combine(frameDir, "frame_%d.jpg");
        var conversion = FFmpeg.Conversions.New()
            .AddStream(videoStream)
            .SetOutput(framePattern)
            // -an 去音轨；-vf fps=... 控制抽帧率；-qscale:v 2 控制 JPEG 画质
            .AddParameter("-an", ParameterPosition.PostInput)
            .AddParameter("-vsync vfr", ParameterPosition.PostInput)
            .AddParameter("-vf fps=" + (1.0 / frameInterval).ToString(CultureInfo.InvariantCulture), ParameterPosition.PostInput)
            .AddParameter("-qscale:v 2", ParameterPosition.PostInput)
            .SetOverwriteOutput(true)
            .AddParameter("-preset ultrafast", ParameterPosition.PostInput)
            .AddParameter("-threads 0", ParameterPosition.PostInput);

        // A separate linked source lets the finally block stop ffmpeg when this method leaves
        // early, for example after repeated OCR failures, without cancelling the caller's token.
        using var ffmpegCts = CancellationTokenSource.CreateLinkedTokenSource(token);
        // A new deduper for each video, so repeated text is judged only against cues from the same
        // file.
        var deduper = new FrameDeduper();

        var processed = 0;
        // Estimated frame count used for progress: 61 s at 0.5 s gives ceil(122) = 122. It is
        // never below 1, so the divisions below stay valid.
        var total = Math.Max(1, (int)Math.Ceiling(durationSeconds / frameInterval));
        var cues = 0;
        var frameFailures = 0;
        var expected = 1; // 即将处理的帧序号，ffmpeg 的 image2 muxer 从 1 开始编号

        Task? ffmpegTask = null;
        var flowAnnounced = false;
        try
        {
            // ffmpeg starts running in the background here; the loop below only polls the
            // directory and the state of this task.
            ffmpegTask = conversion.Start(ffmpegCts.Token);

            while (true)
            {
                token.ThrowIfCancellationRequested();

                var framePath = Path.Combine(frameDir, $"frame_{expected}.jpg");
                var frameExists = File.Exists(framePath);
                var ffmpegDone = ffmpegTask.IsCompleted;

                // A frame is taken only once it is known to be complete: either the next frame
                // file exists, or ffmpeg has finished. Example: with frame_3 and frame_4 on disk,
                // frame_3 is read; frame_4 waits for frame_5 or for the exit.
                if (frameExists && (ffmpegDone || File.Exists(Path.Combine(frameDir, $"frame_{expected + 1}.jpg"))))
                {
                    if (!flowAnnounced)
                    {
                        flowAnnounced = true;
                        OnNote?.Invoke(taskId, Pick(
                            "边抽边认开跑！帧一落盘就啃、认完就删，磁盘上不留存货~",
                            "流水线走起~抽一帧认一帧删一帧，第一条字幕马上就来~"));
                    }

                    string text = "";
                    try
                    {
                        // 把同步 OCR 挪出帧循环
                        text = await Task.Run(() => OcrPostProcessor.Process(OcrEngine.ToSubtitleLine(OcrEngine.Detect(framePath, normRegion, true).Regions, true, false)), token);
                        frameFailures = 0;
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // A failed frame leaves the text empty, so it is counted and deleted but
                        // emits nothing; five failures in a row abort this video.
                        if (++frameFailures >= MaxConsecutiveFrameFailures)
                            throw new InvalidOperationException($"连续 {frameFailures} 帧识别失败，已中止：{ex.Message}", ex);
                    }
                    // 识别完就删：磁盘上始终只躺着在途的帧。
                    try { File.Delete(framePath); } catch { }
                    processed++;

                    if (itemIndex < 0)
                        OnProgress?.Invoke(taskId, processed, total);
                    else
                        OnItemProgress?.Invoke(taskId, itemIndex + 1, itemTotal, processed, total);

                    // Notes fire about five times per video: with a total of 122 the step is 24,
                    // giving 24, 48, 72, 96 and 120. The final frame is skipped, and a total below
                    // 5 gives a step of 1.
                    if (processed % Math.Max(1, total / 5) == 0 && processed < total)
                    {
                        OnNote?.Invoke(taskId, itemIndex < 0
                            ? Pick($"吭哧吭哧…已啃 {processed}/{total} 帧，快了快了~", $"进度 {processed}/{total}，字幕一条条被我揪出来~", $"干到第 {processed} 帧啦，还剩 {Math.Max(0, total - processed)} 帧，稳住~", $"识别中 {processed}/{total}，别眨眼，马上收工~")
                            : Pick($"第 {itemIndex + 1}/{itemTotal} 个啃到 {processed}/{total} 帧，已经逮了 {cues} 条~", $"{itemIndex + 1}/{itemTotal} 个视频进度 {processed}/{total} 帧，还剩 {Math.Max(0, total - processed)} 帧~"));
                    }

                    // The time comes from the frame number, not from a decoded timestamp: with a
                    // 0.5 s interval frame 1 is 0 s and frame 3 is 1.0 s.
                    var cueTime = (expected - 1) * frameInterval;
                    // Only non-blank text that the deduper accepts becomes a cue and counts toward
                    // the return value.
                    if (!string.IsNullOrWhiteSpace(text) && !deduper.IsDuplicate(text, cueTime))
                    {
                        cues++;
                        if (itemIndex < 0)
                            OnText?.Invoke(taskId, text, cueTime);
                        else
                            OnItemText?.Invoke(taskId, itemIndex, text, cueTime);
                    }

                    expected++;
                }
                else
                {
                    // Leaves only when ffmpeg has exited and the next expected frame does not
                    // exist, which ends the sequence.
                    if (ffmpegDone && !frameExists)
                        break; // ffmpeg 已经退出又没有本帧的文件：全部处理完了
                    await Task.Delay(50, token); // 还没写完，50 ms 后再看
                }
            }

            // Awaiting here surfaces an ffmpeg failure as an exception after the frames it did
            // write have been used.
            await ffmpegTask;

            // A run that produced no frame at all is treated as an error.
            if (processed == 0) throw new InvalidOperationException("切帧的时候翻了车，一帧都没切出来~");
        }
        finally
        {
            // Runs on every exit path. It stops ffmpeg if it is still running and waits up to 3 s
            // for it.
            try { ffmpegCts.Cancel(); } catch { }
            if (ffmpegTask != null)
            {
                try { ffmpegTask.Wait(3000); } catch { }
                // 再观察一次异常，避免触发 TaskScheduler.UnobservedTaskException
                _ = ffmpegTask.Exception;
            }
        }

        return cues;
    }

    private async Task RecognizeVideoBatchAsync(string taskId, List<string> videos, double frameInterval, CancellationToken token)
    {
        // The same per-task directory layout as the single-video path; each video later works in
        // its own v{i} subfolder.
        var tempDir = Path.Combine(Path.GetTempPath(), "veldarex_frames", taskId);

        try
        {
            Directory.CreateDirectory(tempDir);
            SetupFfmpeg();

            if (frameInterval <= 0) frameInterval = 0.5;

            // 视频批量封顶，多出来的不认
            if (videos.Count > MaxBatchVideos)
            {
                OnNote?.Invoke(taskId, $"视频批量一次最多 {MaxBatchVideos} 个，先认前 {MaxBatchVideos} 个，剩下的麻烦再发一次~");
                videos = videos.Take(MaxBatchVideos).ToList();
            }
            var total = videos.Count;
            OnNote?.Invoke(taskId, Pick($"{total} 个视频收到！字幕位置只框一次，认完一个接着认下一个~", $"一共 {total} 个视频，我先抽几张样帧，你把字幕框一次就行~"));

            // 用第一个能抽出样帧的视频给用户框区域
            string? sampleVideo = null;
            double sampleDuration = 0;
            List<string>? samples = null;
            // Stops at the first video that yields samples; a video with no positive duration is
            // skipped without a note.
            for (var i = 0; i < total && samples == null; i++)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    var info = await FFmpeg.GetMediaInfo(videos[i]);
                    var dur = info.Duration.TotalSeconds;
                    if (dur <= 0) continue;

                    // Samples use group 0 in the directory root, apart from the per-video
                    // subfolders.
                    var frames = await ExtractSampleFramesAsync(taskId, tempDir, videos[i], dur, dur > 120 ? 6 : 4, 0, token);
                    if (frames.Count > 0)
                    {
                        sampleVideo = videos[i];
                        sampleDuration = dur;
                        samples = frames;
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // 这个视频读不了就跳过，不拖累整批
                    OnNote?.Invoke(taskId, $"{Path.GetFileName(videos[i])} 读不出来，先拿下一个试试：{SummarizeFfmpegError(ex.Message)}");
                }
            }

            if (samples == null)
            {
                RemoveTask(taskId);
                OnError?.Invoke(taskId, "这些视频一张样帧都没抠出来，批量先不跑了~");
                return;
            }

            OnNote?.Invoke(taskId, Pick($"样帧来自《{Path.GetFileName(sampleVideo)}》。👀 把字幕框出来，这一处套给 {total} 个视频~", $"样帧出炉！框一次字幕区域，{total} 个视频都照它来~"));

            var regionTcs = new TaskCompletionSource<RectangleF>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_lock)
            {
                _videoRegions[taskId] = regionTcs;
                // The context names the sample video, so ResampleFrames draws new samples from
                // that same file.
                _videoContexts[taskId] = new VideoContext { FilePath = sampleVideo!, Duration = sampleDuration, Group = 0 };
            }

            OnFramesReady?.Invoke(taskId, samples);

            RectangleF normRegion;
            using (token.Register(() => regionTcs.TrySetCanceled()))
            {
                normRegion = await regionTcs.Task;
            }
            ClearVideoState(taskId);
            token.ThrowIfCancellationRequested();

            var failed = 0;
            // 逐个视频：每个视频在自己的子目录里抽帧识别，识别完清掉子目录
            for (var i = 0; i < videos.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                // Item states go running, then done, empty or error; empty means the video
                // finished with no cues.
                OnItemState?.Invoke(taskId, i, "running", "");
                var videoDir = Path.Combine(tempDir, $"v{i}");
                try
                {
                    var cues = await RecognizeVideoFramesAsync(taskId, videos[i], frameInterval, normRegion, videoDir, i, total, token);
                    OnItemState?.Invoke(taskId, i, cues > 0 ? "done" : "empty", "");
                    OnNote?.Invoke(taskId, $"第 {i + 1}/{total} 个搞定，{cues} 条字幕~");
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // Any other failure marks only this item and the loop moves on to the next
                    // video.
                    failed++;
                    OnItemState?.Invoke(taskId, i, "error", SummarizeFfmpegError(ex.Message));
                    OnNote?.Invoke(taskId, $"第 {i + 1}/{total} 个翻车了，先跳过接着认下一个~");
                }
                finally
                {
                    // Each subfolder is removed right after its video, so at most one video's
                    // frames are on disk.
                    try { if (Directory.Exists(videoDir)) Directory.Delete(videoDir, true); } catch { }
                }
            }

            OnNote?.Invoke(taskId, failed > 0 ? $"全部跑完，有 {failed} 个没认出来，其余都在这儿了~" : $"全部搞定！{total} 个视频的字幕都在这儿啦~");
            RemoveTask(taskId);
            OnDone?.Invoke(taskId, false, null);
        }
        catch (OperationCanceledException)
        {
            ClearVideoState(taskId);
            RemoveTask(taskId);
            OnDone?.Invoke(taskId, true, null);
        }
        catch (Exception ex)
        {
            ClearVideoState(taskId);
            RemoveTask(taskId);
            OnError?.Invoke(taskId, $"批量视频识别翻车了: {SummarizeFfmpegError(ex.Message)}");
        }
        finally
        {
            try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); } catch { }
        }
    }

    /// <summary>
    /// 检查程序目录下 ffmpeg 子目录里的 ffmpeg.exe / ffprobe.exe，记下 ffmpeg 路径，
    /// 并通过 <see cref="FFmpeg.SetExecutablesPath"/> 交给 Xabe。
    /// </summary>
    private static void SetupFfmpeg()
    {
        // Resolved relative to the application base directory; both executables must be present,
        // otherwise the throw ends the calling task through its error path.
        var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg");
        var exe = Path.Combine(dir, "ffmpeg.exe");
        var probe = Path.Combine(dir, "ffprobe.exe");
        if (!File.Exists(exe) || !File.Exists(probe))
            throw new FileNotFoundException("ffmpeg.exe / ffprobe.exe 缺失，无法识别视频");
        _ffmpegExe = exe;
        // Called at the start of every video task and resample, which rewrites the static path
        // each time.
        FFmpeg.SetExecutablesPath(dir, "ffmpeg", "ffprobe");
    }

    /// <summary>
    /// 跳到视频指定秒数抽一帧，直接拉起 ffmpeg，输出路径由调用方给。
    /// </summary>
    private static async Task ExtractSingleFrameAsync(string videoPath, double t, string outPath, CancellationToken token)
    {
        // Started directly rather than through Xabe, using the path from SetupFfmpeg; ArgumentList
        // passes each argument without shell quoting.
        var psi = new ProcessStartInfo
        {
            FileName = _ffmpegExe,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        psi.ArgumentList.Add("-y");
        // -ss 放在 -i 前，先定位再解码
        psi.ArgumentList.Add("-ss");
        psi.ArgumentList.Add(t.ToString(CultureInfo.InvariantCulture));
        psi.ArgumentList.Add("-i");
        psi.ArgumentList.Add(videoPath);
        // 只取一帧
        psi.ArgumentList.Add("-frames:v");
        psi.ArgumentList.Add("1");
        psi.ArgumentList.Add("-qscale:v");
        psi.ArgumentList.Add("2");
        psi.ArgumentList.Add(outPath);

        using var proc = Process.Start(psi)!;
        // A stop kills the whole ffmpeg process tree, and WaitForExitAsync also gives up on the
        // same token.
        using (token.Register(() => { try { if (!proc.HasExited) proc.Kill(true); } catch { } }))
        {
            await proc.WaitForExitAsync(token);
        }
        token.ThrowIfCancellationRequested();
        // A nonzero exit is reported with the seek time; callers see it as an exception.
        if (proc.ExitCode != 0)
            throw new InvalidOperationException(
                $"ffmpeg 抽取 {t.ToString(CultureInfo.InvariantCulture)}s 样帧失败（exit={proc.ExitCode}）");
    }

    /// <summary>
    /// 从视频抽取 sampleCount 张均匀分布的样帧，返回抽到的样帧文件路径。
    /// group 是轮次序号：每一轮按黄金分割比例错开时间点，文件名也按轮次区分。
    /// </summary>
    private async Task<List<string>> ExtractSampleFramesAsync(string taskId, string tempDir, string videoPath,
        double durationSeconds, int sampleCount, int group, CancellationToken token)
    {
        var frames = new List<string>();
        // 每一轮的时间点错开一点，换一批样帧时不会抽到同样的画面
        var shift = (group * 0.6180339887498949) % 1.0;

        for (var i = 0; i < sampleCount; i++)
        {
            token.ThrowIfCancellationRequested();
            // Points sit at the middle of equal slices, rotated by the shift. For a 100 s video
            // with 4 samples, group 0 gives 12.5, 37.5, 62.5 and 87.5 s, and group 1 gives 74.3,
            // 99.3, 24.3 and 49.3 s.
            var offset = durationSeconds * (((i + 0.5) / sampleCount + shift) % 1.0);
            // 时间点夹在 [0.1, 时长 - 0.1] 之内
            offset = Math.Max(0.1, Math.Min(durationSeconds - 0.1, offset));

            // The round and index are in the file name, so the files of earlier rounds are not
            // overwritten.
            var outPath = Path.Combine(tempDir, $"sample_g{group}_{i}.jpg");
            await ExtractSingleFrameAsync(videoPath, offset, outPath, token);
            // Only files that ffmpeg actually wrote are returned, so the list can be shorter than
            // sampleCount.
            if (File.Exists(outPath))
                frames.Add(outPath);

            OnNote?.Invoke(taskId, Pick($"样帧 {frames.Count}/{sampleCount} 到手，继续~", $"咔嚓！第 {frames.Count}/{sampleCount} 张~", $"抓到了第 {frames.Count}/{sampleCount} 张，还差 {sampleCount - frames.Count} 张~"));
        }

        return frames;
    }

    /// <summary>
    /// 换一批时间点重新抽样帧。轮次号每次 +1，临时目录里两轮文件不会相互覆盖。
    /// </summary>
    public void ResampleFrames(string taskId)
    {
        CancellationTokenSource cts;
        VideoContext ctx;
        lock (_lock)
        {
            // Only acts while the task is running and still waiting for its region; any other call
            // returns silently.
            if (!_videoContexts.TryGetValue(taskId, out var c)) return;
            if (!_tasks.TryGetValue(taskId, out var t)) return;
            // 正在换样帧就别再叠一次
            if (_resampling.Contains(taskId)) return;
            // Marked under the lock, together with the checks above, so two quick calls cannot
            // both start a round.
            _resampling.Add(taskId);
            ctx = c; cts = t;
        }

        Task.Run(async () =>
        {
            try
            {
                var token = cts.Token;
                token.ThrowIfCancellationRequested();

                // Increments the round on the context shared with the waiting task, so the next
                // call picks yet another set of points.
                ctx.Group++;
                var sampleCount = ctx.Duration > 120 ? 6 : 4;
                // Same directory as the waiting task, so the new samples are deleted with it when
                // the task ends.
                var tempDir = Path.Combine(Path.GetTempPath(), "veldarex_frames", taskId);
                Directory.CreateDirectory(tempDir);
                SetupFfmpeg();

                OnNote?.Invoke(taskId, Pick("好嘞，换一批时间点再瞅瞅~", "收到，换个角度重新抽几张~", "没问题，再揪一组样帧出来~"));

                var frames = await ExtractSampleFramesAsync(taskId, tempDir, ctx.FilePath, ctx.Duration, sampleCount, ctx.Group, token);

                if (frames.Count == 0)
                {
                    OnNote?.Invoke(taskId, "这组没抽到，再点一次试试~");
                    return;
                }

                OnNote?.Invoke(taskId, Pick("新一组样帧出炉！👀 看看这组有没有字幕~", "换好啦~ 挑一张把字幕框出来~", "新样帧到位！这次应该能逮到字幕了~"));
                // The caller receives the new set; files from earlier rounds stay on disk until
                // the task directory is deleted.
                OnFramesReady?.Invoke(taskId, frames);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                OnNote?.Invoke(taskId, $"换样帧翻车了: {ex.Message}");
            }
            finally
            {
                // Cleared on every exit path, including cancellation and failure, so the next
                // request can run.
                lock (_lock) _resampling.Remove(taskId);
            }
        });
    }

    private static string FormatDuration(double seconds)
    {
        var ts = TimeSpan.FromSeconds(seconds);
        // Fractions are dropped: 3725 s gives 1小时2分5秒, 90 s gives 1分30秒, and 0.4 s gives 0秒.
        if (ts.TotalHours >= 1) return $"{(int)ts.TotalHours}小时{ts.Minutes}分{ts.Seconds}秒";
        if (ts.Minutes > 0) return $"{ts.Minutes}分{ts.Seconds}秒";
        return $"{ts.Seconds}秒";
    }

    private static string SummarizeFfmpegError(string message)
    {
        // Returns the fixed Chinese unknown-error text for an empty message, and a fixed message
        // for the -y/-n conflict.
        if (string.IsNullOrEmpty(message)) return "未知错误";
        if (message.Contains("both -y and -n supplied")) return "ffmpeg 参数冲突（-y/-n），请重试";
        // Trimmed, non-empty lines; a message of two lines or fewer is returned unchanged.
        var lines = message.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        if (lines.Count <= 2) return message;
        // Keeps the last three lines minus the configuration, libav and version lines; if none
        // remain, the last line is used.
        var tail = lines.Skip(Math.Max(0, lines.Count - 3))
            .Where(l => !l.StartsWith("configuration:") && !l.Contains("libav") && !l.StartsWith("ffmpeg version"))
            .ToList();
        return tail.Count > 0 ? string.Join(" ", tail) : lines[^1];
    }

    // ==================== 区域选取 ====================

    public void SetVideoRegion(string taskId, float x, float y, float w, float h)
    {
        lock (_lock)
        {
            // Does nothing when no task is waiting, and TrySetResult ignores any call after the
            // first.
            if (_videoRegions.TryGetValue(taskId, out var tcs))
                tcs.TrySetResult(new RectangleF(x, y, w, h));
        }
    }

    private void ClearVideoState(string taskId)
    {
        lock (_lock)
        {
            _videoRegions.Remove(taskId);
            _videoContexts.Remove(taskId);
        }
    }

    // ==================== 任务管理 ====================

    /// <summary>发出取消信号；任务收尾时发 OnDone(cancelled:true)。返回是否有这个任务在跑。</summary>
    public bool StopTask(string taskId)
    {
        lock (_lock)
        {
            if (_tasks.TryGetValue(taskId, out var cts))
            {
                // Only signals; the entry stays until the worker itself calls RemoveTask on its
                // way out.
                cts.Cancel();
                return true;
            }
            return false;
        }
    }

    private void RemoveTask(string taskId)
    {
        lock (_lock)
        {
            // Calling it a second time, or for an unknown id, does nothing.
            if (_tasks.TryGetValue(taskId, out var cts))
            {
                _tasks.Remove(taskId);
                cts.Dispose();
            }
        }
    }

    public void StopAll()
    {
        List<CancellationTokenSource> toCancel;
        lock (_lock)
        {
            // Snapshot under the lock, then cancel outside it, so the callbacks registered on the
            // tokens run without _lock held.
            toCancel = _tasks.Values.ToList();
        }

        foreach (var cts in toCancel)
        {
            // A source that RemoveTask disposed after the snapshot throws on Cancel, and that
            // exception is ignored here.
            try { cts.Cancel(); } catch { }
        }
    }

    public void StopAllAndWait(int timeoutMs = 8000)
    {
        StopAll();

        var sw = Stopwatch.StartNew();
        // Blocks the calling thread and polls every 100 ms until the table is empty or the timeout
        // passes; a timeout returns without any signal.
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            lock (_lock)
            {
                if (_tasks.Count == 0) break;
            }
            Thread.Sleep(100);
        }
    }
}
