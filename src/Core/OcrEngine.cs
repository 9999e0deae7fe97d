/*
 * Runs a local PaddleOCR engine on images and turns its text boxes into plain text, Markdown
 * tables, subtitle lines, short-video captions or number readings. Each public Detect call wraps
 * its work in a delegate, queues it for one background thread and blocks the caller for up to 120
 * seconds. On that thread the engine is created lazily and the image is cropped, optionally
 * upscaled and contrast-boosted, converted to 24bpp, padded, recognised, filtered by score and
 * sorted into rows. The static To* formatters then read an OcrResult's regions. They group boxes
 * into lines by vertical centre, drop noise with the heuristics in IsValidText and merge
 * neighbouring boxes, and some of them convert Traditional to Simplified Chinese through a Windows
 * API call. Engine state (_engine, _initFailed, _initError) is read and written only from code
 * that runs on the worker thread.
 */
using System;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PaddleOCRSharp;

namespace VeldaRex.Core
{
    // 截图 OCR：本地 PaddleOCR 模型（PP-OCRv5 mobile），在专用后台线程上串行推理
    public static class OcrEngine
    {

        /// <summary>
        /// Created on first use by GetEngine and then reused by every later request; there is no
        /// teardown.
        /// </summary>
        private static PaddleOCRSharp.PaddleOCREngine _engine;
        /// <summary>
        /// Once true, every later GetEngine call throws at once with _initError and never retries,
        /// so a failed initialisation lasts until the process restarts.
        /// </summary>
        private static bool _initFailed;
        /// <summary>
        /// Holds the user-facing failure text, set either by PreflightModels with a specific list
        /// of missing parts or by GetEngine's catch, whichever comes first.
        /// </summary>
        private static string _initError;

        // 一条专用推理线程串行处理所有 OCR 请求。
        private static readonly BlockingCollection<OcrWorkItem> _queue = new BlockingCollection<OcrWorkItem>();
        /// <summary>
        /// Serialises the check-and-start in EnsureOcrThread so that two callers arriving together
        /// cannot start two workers on the same queue.
        /// </summary>
        private static readonly object _threadLock = new object();
        /// <summary>
        /// The single consumer of _queue; EnsureOcrThread replaces it when it is no longer alive.
        /// </summary>
        private static Thread _ocrThread;

        /// <summary>
        /// Strips shorter than this get upscaled by PreprocessForSubtitle; DetectScreenWithFallback
        /// also uses it to decide whether the subtitle-strip request is honoured.
        /// </summary>
        private const int SubtitleStripHeightLimit = 120;
        /// <summary>
        /// More column anchors than this means BuildTableGrid gives up on a table and the caller
        /// falls back to plain lines.
        /// </summary>
        private const int MaxTableColumns = 12;
        /// <summary>
        /// Rows past this count are left out of the table without notice; the rows kept are still
        /// judged by the two-row check.
        /// </summary>
        private const int MaxTableRows = 200;
        /// <summary>
        /// Windows-only native call used by ConvertTraditionalToSimplified; that method catches any
        /// exception from it and returns the input unchanged.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int LCMapString(int locale, int dwMapFlags, string lpSrcStr, int cchSrc, StringBuilder lpDestStr, int cchDest);
        /// <summary>
        /// Passed as the locale argument to LCMapString.
        /// </summary>
        private const int LOCALE_SYSTEM_DEFAULT = 2048;
        /// <summary>
        /// Flag that asks LCMapString to map Traditional Chinese characters to Simplified ones.
        /// </summary>
        private const int LCMAP_SIMPLIFIED_CHINESE = 0x02000000;
        /// <summary>
        /// Characters that IsValidText does not count as stray symbols in its 30% symbol-ratio
        /// check; the space is included on purpose so gaps between words never count.
        /// </summary>
        private const string CommonPunctuationChars = "，。、；：？！“”‘’（）【】《》—…·-,. ";

        /// <summary>
        /// Only logged by DescribeNativeInventory as a size or as missing; no step here fails
        /// because one of these files is absent.
        /// </summary>
        private static readonly string[] KeyNativeFiles = { "PaddleOCRSharp.dll", "PaddleOCR.dll", "paddle_inference.dll", "opencv_world470.dll", "mkldnn.dll", "mklml.dll" };

        /// <summary>
        /// When filterSingleCharNoise is on, a lone Chinese character survives IsValidText only if
        /// it is in this set; any other single CJK character is dropped.
        /// </summary>
        private static readonly HashSet<char> CommonChineseSingleCharWhitelist = new HashSet<char>(
            "好行成对是能可要来在嗯哦啊哎唉嘿哟不没别免拒否你我他她它咱您俺" +
            "一二三四五六七八九十零百千万亿壹贰叁肆伍陆柒捌玖拾" +
            "鸡牛羊马猪狗猫鱼鸟虫饭水茶酒钱书笔刀枪车房门窗桌椅" +
            "上下左右前后里外中间旁走跑跳飞爬站坐躺睡吃喝拉撒打骂哭笑看听说读写算买卖借还推提放开关点燃灭停动" +
            "哇呀咦呵呸哼咚啪砰咔嚓嗖呜嘀嗒轰嘘呼呛咩喵汪哞喔" +
            "大小多少高低长短宽窄厚薄快慢强弱冷热轻重新旧坏美丑真假错进出起止静忙闲急缓滚");

        /// <summary>
        /// Short all-letter tokens of three characters or fewer that IsValidText accepts; the
        /// lookup is case-sensitive, so "The" and "OK" pass while "the" and "ok" are rejected.
        /// </summary>
        private static readonly string[] ValidShortEnglishWords =
        {
            "a", "I", "am", "an", "as", "at", "be", "by", "do", "go", "he", "hi", "if", "in", "is", "it", "me", "my", "no", "of",
            "on", "or", "so", "to", "up", "us", "we", "AI", "TV", "OK", "UK", "USA", "Mr", "Dr", "Ms", "vs", "ex", "oh", "ah", "uh", "ha",
            "And", "But", "The", "For", "Not", "You", "Are", "Can", "Did", "Get", "Got", "Has", "Had", "Her", "His", "How", "Its", "Let",
            "May", "New", "Now", "One", "Our", "Out", "Put", "Run", "Say", "See", "She", "Too", "Try", "Use", "Was", "Way", "Who", "Why",
            "Yes", "Yet", "All"
        };

        /// <summary>
        /// Exact whole-text matches are rejected, but only when the Chinese text is two or three
        /// characters long.
        /// </summary>
        private static readonly string[] MeaninglessChineseTexts = { "人发", "人", "蹟", "牙", "羊", "勺" };

        /// <summary>
        /// IsValidText rejects a block of 2 to 10 characters if its lowercased text contains any of
        /// these as a substring.
        /// </summary>
        private static readonly string[] KnownNonsensePatterns =
        {
            "yaanaa", "naaaw", "aaawb", "cyaan", "cyaana", "calwb", "calwbl", "caalwb", "caal", "calw", "calb",
            "lnvoa", "lwnba", "invm", "avnv", "amaywn", "keiey", "kivu", "eirv", "lnva", "nzen", "eiwv"
        };

        /// <summary>
        /// Runs before every enqueue. It starts the worker on first use, or a fresh one if the
        /// previous thread has exited; items already waiting in the queue are picked up by the new
        /// thread.
        /// </summary>
        private static void EnsureOcrThread()
        {
            lock (_threadLock)
            {
                if (_ocrThread != null && _ocrThread.IsAlive) return;
                // Marked as a background thread so a worker blocked on an empty queue does not
                // keep the process alive at exit.
                _ocrThread = new Thread(OcrThreadLoop) { IsBackground = true, Name = "VeldaRex-OcrWorker" };
                _ocrThread.Start();
            }
        }

        /// <summary>
        /// Blocks while the queue is empty and handles items one at a time in FIFO order; the loop
        /// ends only if CompleteAdding is called on the queue.
        /// </summary>
        private static void OcrThreadLoop()
        {
            foreach (var item in _queue.GetConsumingEnumerable())
            {
                try
                {
                    // The delegate runs here, so engine creation, inference and every GDI+ bitmap
                    // operation stay on this one thread. An exception faults that item's task
                    // instead of ending the loop, so later requests still run.
                    item.Tcs.TrySetResult(item.Work());
                }
                catch (Exception ex)
                {
                    item.Tcs.TrySetException(ex);
                }
            }
        }

        /// <summary>
        /// A synchronous bridge: it queues the work and blocks the calling thread on the task.
        /// RunContinuationsAsynchronously keeps anything chained on the task from running inline on
        /// the worker and holding up the queue.
        /// </summary>
        private static OcrResult RunOnOcrThread(Func<OcrResult> work)
        {
            EnsureOcrThread();
            var item = new OcrWorkItem
            {
                Tcs = new TaskCompletionSource<OcrResult>(TaskCreationOptions.RunContinuationsAsynchronously),
                Work = work,
            };
            // The queue is unbounded, so Add never waits; requests made while inference is busy
            // simply line up.
            _queue.Add(item);
            try
            {
                // On timeout only the caller gives up. The item stays queued or keeps running, its
                // result lands on a task nobody awaits, and later requests still wait behind it.
                if (!item.Tcs.Task.Wait(TimeSpan.FromSeconds(120)))
                {
                    throw new TimeoutException("OCR 识别超时（120 秒）");
                }
                return item.Tcs.Task.Result;
            }
            catch (AggregateException ae)
            {
                // Wait and Result wrap failures in AggregateException. The first inner exception
                // is rethrown with its original stack, so callers catch, for example, the
                // InvalidOperationException from GetEngine directly.
                var inner = ae.Flatten().InnerExceptions.FirstOrDefault() ?? ae;
                ExceptionDispatchInfo.Capture(inner).Throw();
                throw;
            }
        }

        /// <summary>
        /// Pairs the work delegate with the completion source that the worker completes through
        /// TrySetResult or TrySetException.
        /// </summary>
        private class OcrWorkItem
        {
            public Func<OcrResult> Work;
            public TaskCompletionSource<OcrResult> Tcs;
        }

        // ---------------- 公开入口（均投递到 OCR 后台线程串行执行） ----------------

        public static OcrResult Detect(string filePath)
        {
            // Whole-image recognition with no crop and no preprocessing; the file is opened on the
            // worker thread, not on the caller's.
            return RunOnOcrThread(() => DetectFromFile(filePath, null, false));
        }

        /// <summary>
        /// normRegion is given as fractions of the image size (0 to 1) and is turned into pixels
        /// and clamped by NormalizedToPixel.
        /// </summary>
        public static OcrResult Detect(string filePath, RectangleF normRegion, bool subtitlePreprocess = false)
        {
            return RunOnOcrThread(() => DetectFromFile(filePath, normRegion, subtitlePreprocess));
        }

        /// <summary>
        /// The bytes are decoded on the worker thread; the array is captured by the delegate, not
        /// copied.
        /// </summary>
        public static OcrResult Detect(byte[] imageData)
        {
            return RunOnOcrThread(() => DetectFromBytes(imageData, null, false));
        }

        /// <summary>全屏截图兜底：整图识别为空则自动尝试另一档字幕预处理策略</summary>
        public static OcrResult DetectScreenWithFallback(byte[] imageData, bool subtitleStrip = false)
        {
            // Both attempts run inside one queued item on the same decoded bitmap, so the fallback
            // neither re-queues nor decodes again.
            return RunOnOcrThread(() =>
            {
                using var ms = new MemoryStream(imageData);
                using var raw = new Bitmap(ms);

                // The subtitle request is honoured only for strips under 120 px high. A 1920x80
                // crop with subtitleStrip true tries preprocessed first and plain second; a
                // 1920x1080 screenshot tries plain first and preprocessed second.
                bool useSubtitle = subtitleStrip && raw.Height < SubtitleStripHeightLimit;
                var result = DetectCore(raw, null, useSubtitle);
                if (result.Regions.Count > 0) return result;

                var fallback = DetectCore(raw, null, !useSubtitle);
                // When both passes find nothing, the first, empty result is returned together with
                // its frame size.
                return fallback.Regions.Count > 0 ? fallback : result;
            });
        }

        // ---------------- 内部统一流程 ----------------

        private static OcrResult DetectFromFile(string filePath, RectangleF? norm, bool subtitlePreprocess)
        {
            // A Bitmap built from a path keeps the file open until it is disposed; the using
            // releases it when DetectCore returns.
            using var raw = new Bitmap(filePath);
            return DetectCore(raw, norm, subtitlePreprocess);
        }

        private static OcrResult DetectFromBytes(byte[] data, RectangleF? norm, bool subtitlePreprocess)
        {
            using var ms = new MemoryStream(data);
            using var raw = new Bitmap(ms);
            return DetectCore(raw, norm, subtitlePreprocess);
        }

        /// <summary>
        /// Each helper in this pipeline may hand back its own input instead of a copy, so the
        /// disposeSrc, workIsNew and forOcrIsNew flags track which bitmaps were created here. raw
        /// belongs to the caller and is never disposed here.
        /// </summary>
        private static OcrResult DetectCore(Bitmap raw, RectangleF? norm, bool subtitlePreprocess)
        {
            var result = new OcrResult();

            // 1) 裁剪
            Bitmap src = raw;
            bool disposeSrc = false;
            if (norm.HasValue)
            {
                var rect = NormalizedToPixel(norm.Value, raw.Width, raw.Height);
                // The clone keeps raw's pixel format; NormalizedToPixel has already clamped the
                // rectangle inside the image, which Clone requires.
                src = raw.Clone(rect, raw.PixelFormat);
                disposeSrc = true;
            }

            // 2) 字幕预处理（小图放大 + 对比度 20）
            Bitmap work = src;
            bool workIsNew = false;
            if (subtitlePreprocess)
            {
                try
                {
                    work = PreprocessForSubtitle(src, SubtitleStripHeightLimit, 2);
                    // The reference check keeps disposal correct even if the helper ever returns
                    // its input unchanged.
                    workIsNew = !ReferenceEquals(work, src);
                }
                catch
                {
                    // A preprocessing failure falls back to the unprocessed image instead of
                    // failing the whole request.
                    work = src;
                    workIsNew = false;
                }
            }

            try
            {
                // 3) 补白 20px + 24bpp
                var bmpForOcr = Ensure24bpp(work);
                // Ensure24bpp returns the same instance when the image is already 24bpp; only a
                // converted copy is disposed afterwards.
                bool forOcrIsNew = !ReferenceEquals(bmpForOcr, work);
                try
                {
                    // Adds a 20 px white border on every side, so a 300x50 crop is sent as 340x90
                    // and text touching the edge is not clipped.
                    using var padded = AddPadding(bmpForOcr, 20);
                    // The frame size is recorded in padded coordinates, the same space as the
                    // returned boxes; ToShortVideoLine and ToNumberLine scale their thresholds by
                    // it.
                    result.FrameWidth = padded.Width;
                    result.FrameHeight = padded.Height;

                    // The first call can take seconds and may throw InvalidOperationException when
                    // the models are missing or initialisation failed earlier.
                    var engine = GetEngine();

                    // 推理前后留诊断日志，便于定位崩在哪一步。
                    string geo = $"原图={raw.Width}x{raw.Height} 裁剪=" + (norm.HasValue ? "开" : "关") + " "
                        + $"预处理=" + (subtitlePreprocess ? "开" : "关") + " 送入={padded.Width}x{padded.Height}";
                    OcrDiagnostics.Log("推理开始 " + geo);
                    PaddleOCRSharp.OCRResult ocr;
                    try
                    {
                        // The geo string is logged before and after this call, so the log shows
                        // whether a failure happened inside inference.
                        ocr = engine.DetectText(padded);
                    }
                    catch (Exception inferEx)
                    {
                        // The failure is logged, then wrapped with guidance for the user while the
                        // original exception stays as InnerException.
                        OcrDiagnostics.DiagException("推理失败 " + geo, inferEx);
                        // 把原始异常信息透出来便于定位
                        throw new InvalidOperationException($"{inferEx.Message}（识别引擎在这台机器上没能正常工作：请彻底退出程序（含托盘图标）后重新安装一次；"
                            + "仍不行请把 " + OcrDiagnostics.LogDirectory + " 里今天的日志发给客服）", inferEx);
                    }
                    OcrDiagnostics.Log($"推理完成 {geo} 文本块=" + (ocr?.TextBlocks?.Count ?? 0));
                    // A null or empty result still returns an OcrResult that carries the frame
                    // size but has no regions.
                    if (ocr?.TextBlocks == null || ocr.TextBlocks.Count == 0)
                        return result;

                    foreach (var tb in ocr.TextBlocks)
                    {
                        if (string.IsNullOrWhiteSpace(tb.Text)) continue;
                        // Blocks scoring under 0.5 are dropped here; most formatters then apply a
                        // stricter 0.7 cut on what is left.
                        if (tb.Score < 0.5f) continue;

                        // Rect is in padded-image coordinates, offset by the 20 px border, not in
                        // coordinates of the original crop.
                        result.Regions.Add(new OcrRegion
                        {
                            Text = tb.Text.Trim(),
                            Rect = RectFromBoxPoints(tb.BoxPoints),
                            Score = tb.Score
                        });
                    }

                    // SortRegions also drops exact duplicates (same rectangle and text) before
                    // ordering by rows.
                    result.Regions = SortRegions(result.Regions);
                }
                finally
                {
                    if (forOcrIsNew) bmpForOcr.Dispose();
                }
            }
            finally
            {
                // The derived working bitmap is released before the cropped source, and raw is
                // left alone for its owner.
                if (workIsNew) work.Dispose();
                if (disposeSrc) src.Dispose();
            }

            return result;
        }

        /// <summary>
        /// 字幕预处理：高度 &lt; minHeight 时按 scale 倍放大，再做 20 对比度增强。
        /// </summary>
        private static Bitmap PreprocessForSubtitle(Bitmap image, int minHeight = SubtitleStripHeightLimit, int scale = 2)
        {
            Bitmap working;
            // Only strips with a height from 1 to minHeight-1 are upscaled; for example 1000x60
            // becomes 2000x120. Taller images are copied instead, so the result is always a new
            // bitmap the caller may dispose.
            if (image.Height > 0 && image.Height < minHeight && scale > 1)
            {
                working = new Bitmap(image.Width * scale, image.Height * scale);
                using (var g = Graphics.FromImage(working))
                {
                    // Bicubic scaling with high-quality settings keeps glyph edges smooth instead
                    // of blocky when the strip is doubled.
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    g.DrawImage(image, 0, 0, working.Width, working.Height);
                }
            }
            else
            {
                working = new Bitmap(image);
            }

            try
            {
                int contrast = 20;
                // AdjustContrast draws into a separate bitmap, so the intermediate copy can be
                // disposed once it succeeds.
                var result = AdjustContrast(working, contrast);
                working.Dispose();
                return result;
            }
            catch
            {
                // If the contrast step throws, the upscaled or copied image is returned without
                // contrast rather than failing.
                return working;
            }
        }

        /// <summary>对比度调整：factor=((100+contrast)/100)^2。</summary>
        private static Bitmap AdjustContrast(Bitmap image, int contrast)
        {
            // Contrast 20 gives factor (1.2)^2 = 1.44. With the offset row each channel becomes
            // 1.44*v - 0.22 on a 0 to 1 scale, so 0.5 stays 0.5, 0.2 drops to 0.068, and inputs
            // above about 0.847 or below about 0.153 clip to white or black.
            float factor = (100.0f + contrast) / 100.0f;
            factor *= factor;

            var result = new Bitmap(image.Width, image.Height);

            using (var g = Graphics.FromImage(result))
            {
                // The first three rows scale red, green and blue, the alpha row is left as
                // identity, and the last row adds the same offset to each colour channel so
                // mid-grey stays fixed.
                float[][] colorMatrix = {
                    new float[] { factor, 0, 0, 0, 0 },
                    new float[] { 0, factor, 0, 0, 0 },
                    new float[] { 0, 0, factor, 0, 0 },
                    new float[] { 0, 0, 0, 1, 0 },
                    new float[] { -0.5f * factor + 0.5f, -0.5f * factor + 0.5f, -0.5f * factor + 0.5f, 0, 1 }
                };
                var colorMat = new System.Drawing.Imaging.ColorMatrix(colorMatrix);
                using var imageAttributes = new System.Drawing.Imaging.ImageAttributes();
                imageAttributes.SetColorMatrix(colorMat);
                // Drawing through ImageAttributes applies the colour matrix to every pixel while
                // copying at the same size.
                g.DrawImage(image, new Rectangle(0, 0, image.Width, image.Height),
                           0, 0, image.Width, image.Height, GraphicsUnit.Pixel, imageAttributes);
            }

            return result;
        }

        /// <summary>
        /// Lazy, one-time engine creation, reached only through DetectCore on the worker thread, so
        /// it needs no lock.
        /// </summary>
        private static PaddleOCRSharp.PaddleOCREngine GetEngine()
        {
            if (_engine != null) return _engine;
            if (_initFailed) throw new InvalidOperationException(_initError ?? "OCR 引擎初始化失败");

            OcrDiagnostics.Diag("===== OCR 引擎准备初始化 (PaddleOCRSharp) =====");
            DateTime t0 = DateTime.Now;
            try
            {
                // Throws with a specific message listing what is missing when the detection or
                // recognition model is unusable; the catch below keeps that message.
                PreflightModels();

                var model = new OCRModelConfig();
                // These are the same folders that PreflightModels checks.
                model.det_infer = DetModelDir;
                model.cls_infer = ClsModelDir;
                model.rec_infer = RecModelDir;

                // 文本检测 / 文本识别（PP-OCRv5 mobile），方向分类关闭。
                var para = new OCRParameter();
                // Angle classification is switched off in both flags, which is why a missing
                // classifier model only produces a warning in PreflightModels.
                para.use_angle_cls = false;
                para.det = true;
                para.rec = true;
                para.cls = false;

                _engine = new PaddleOCRSharp.PaddleOCREngine(model, para);
                OcrDiagnostics.Diag($"OCR 引擎初始化成功（{(DateTime.Now - t0).TotalSeconds:F1}秒）");
            }
            catch (Exception ex)
            {
                // The ?? keeps a message already set by PreflightModels and builds a generic one
                // only for other failures.
                _initError = _initError ?? BuildInitFailureMessage(ex);
                _initFailed = true;
                OcrDiagnostics.DiagException("OCR 引擎初始化失败", ex);
                throw new InvalidOperationException(_initError, ex);
            }
            return _engine;
        }

        // ---------------- 模型预检与诊断 ----------------

        private static string InferenceRoot => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "inference");
        private static string DetModelDir => Path.Combine(InferenceRoot, "yt_PP-OCRv5_mobile_det_infer");
        private static string RecModelDir => Path.Combine(InferenceRoot, "yt_PP-OCRv5_mobile_rec_infer");
        private static string ClsModelDir => Path.Combine(InferenceRoot, "yt_PP-OCRv5_mobile_cls_infer");

        /// <summary>
        /// Logs the model and native-library inventories first, so the log holds them even when the
        /// check fails. Only the detection and recognition models are required; a missing
        /// classifier only logs a warning.
        /// </summary>
        private static void PreflightModels()
        {
            OcrDiagnostics.Diag("模型清点: " + DescribeModelInventory());
            OcrDiagnostics.Diag("原生库清点: " + DescribeNativeInventory());

            var missing = new List<string>();
            if (!IsModelDirUsable(DetModelDir)) missing.Add("文本检测模型");
            if (!IsModelDirUsable(RecModelDir)) missing.Add("文本识别模型");
            if (missing.Count > 0)
            {
                _initError = "文字识别模型没能加载，暂时无法识别。\n\n缺失项：" + string.Join("、", missing)
                    + "\n\n这跟账号无关，多半是安装没走完或模型文件被动过。彻底退出程序（含托盘图标）后重新安装一次即可恢复；装完仍不行，请把 "
                    + OcrDiagnostics.LogDirectory + " 里今天的日志发给我们。\n模型目录：" + InferenceRoot;
                OcrDiagnostics.Diag("预检未通过: " + string.Join("、", missing));
                throw new InvalidOperationException(_initError);
            }
            if (!IsModelDirUsable(ClsModelDir))
                OcrDiagnostics.Diag("警告: 方向分类模型缺失（当前已关闭方向分类，不影响识别）");
        }

        /// <summary>
        /// A folder counts as usable when it exists and holds a non-empty inference.pdiparams file;
        /// any IO exception during the check counts as unusable.
        /// </summary>
        private static bool IsModelDirUsable(string dir)
        {
            try
            {
                if (!Directory.Exists(dir)) return false;
                string paramsFile = Path.Combine(dir, "inference.pdiparams");
                return File.Exists(paramsFile) && new FileInfo(paramsFile).Length > 0;
            }
            catch
            {
                return false;
            }
        }

        private static string DescribeModelInventory()
        {
            return $"det={DescribeModelDir(DetModelDir)} rec={DescribeModelDir(RecModelDir)} cls={DescribeModelDir(ClsModelDir)}";
        }

        /// <summary>
        /// Builds a short status for the log: a missing folder, a missing params file, the params
        /// size in bytes, or the exception type.
        /// </summary>
        private static string DescribeModelDir(string dir)
        {
            try
            {
                if (!Directory.Exists(dir)) return "(目录缺失)";
                string paramsFile = Path.Combine(dir, "inference.pdiparams");
                if (!File.Exists(paramsFile)) return "(无pdiparams)";
                return $"({new FileInfo(paramsFile).Length}B)";
            }
            catch (Exception ex)
            {
                return "(读取失败:" + ex.GetType().Name + ")";
            }
        }

        /// <summary>
        /// Produces "name=sizeB" or "name=缺失" entries joined by spaces; an exception for one file
        /// is recorded in place and does not stop the others.
        /// </summary>
        private static string DescribeNativeInventory()
        {
            var sb = new StringBuilder();
            foreach (var name in KeyNativeFiles)
            {
                if (sb.Length > 0) sb.Append(' ');
                try
                {
                    string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
                    sb.Append($"{name}={(File.Exists(path) ? new FileInfo(path).Length.ToString() + "B" : "缺失")}");
                }
                catch (Exception ex)
                {
                    sb.Append($"{name}=({ex.GetType().Name})");
                }
            }
            return sb.ToString();
        }

        private static string BuildInitFailureMessage(Exception ex)
        {
            // Takes the message of the first inner exception when there is one, otherwise the
            // outer message, and appends the reinstall guidance.
            string detail = ex.InnerException?.Message ?? ex.Message;
            return $"OCR 引擎初始化失败：{detail}\n\n"
                + $"请彻底退出程序（含托盘图标）后重新安装一次；仍不行请把 {OcrDiagnostics.LogDirectory} 里今天的日志发给我们。";
        }

        // ---------------- 几何辅助 ----------------

        private static Rectangle NormalizedToPixel(RectangleF norm, int width, int height)
        {
            // Each side is at least 32 px (or the whole image side if it is smaller) and at most
            // the image. For a 1920 px width and norm.Width 0.01, 19 px becomes 32; norm.X 0.99
            // gives 1901, which is then clamped to 1920-32 = 1888 so the rectangle stays inside.
            int w = Math.Max(Math.Min(32, width), Math.Min(width, (int)Math.Round(norm.Width * width)));
            int h = Math.Max(Math.Min(32, height), Math.Min(height, (int)Math.Round(norm.Height * height)));
            int x = Math.Max(0, Math.Min(width - w, (int)Math.Round(norm.X * width)));
            int y = Math.Max(0, Math.Min(height - h, (int)Math.Round(norm.Y * height)));
            return new Rectangle(x, y, w, h);
        }

        /// <summary>
        /// A non-24bpp image is drawn onto white, so transparent pixels turn white instead of black
        /// when the alpha channel is dropped.
        /// </summary>
        private static Bitmap Ensure24bpp(Bitmap image)
        {
            if (image.PixelFormat == System.Drawing.Imaging.PixelFormat.Format24bppRgb) return image;

            var result = new Bitmap(image.Width, image.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(result))
            {
                g.Clear(Color.White);
                g.DrawImage(image, 0, 0, image.Width, image.Height);
            }
            return result;
        }

        /// <summary>
        /// Turns the box's corner points into the axis-aligned rectangle that bounds them; width is
        /// maxX-minX with no +1. Missing points give Rectangle.Empty, which BuildTableGrid later
        /// filters out.
        /// </summary>
        private static Rectangle RectFromBoxPoints(List<OCRPoint> points)
        {
            if (points == null || points.Count == 0) return Rectangle.Empty;

            int minX = points.Min(p => p.X);
            int minY = points.Min(p => p.Y);
            int maxX = points.Max(p => p.X);
            int maxY = points.Max(p => p.Y);
            return new Rectangle(minX, minY, maxX - minX, maxY - minY);
        }

        // ---------------- 行级折叠（截图/复制 + 字幕） ----------------

        /// <summary>
        /// 带列结构识别的截图/复制输出：
        /// 若各行被同一组列锚点规整出 ≥2行×≥2列 的网格，则输出 Markdown 表格；
        /// 否则退回 ToMultiLineText 的纯折叠输出。
        /// </summary>
        public static string ToTableText(List<OcrRegion> regions)
        {
            // A null grid means no table was found, and the regions fall back to the plain line
            // layout.
            var grid = BuildTableGrid(regions);
            if (grid != null) return RenderMarkdownTable(grid);
            return ToMultiLineText(regions);
        }

        /// <summary>
        /// 把 OCR 区域规整成「行 × 列」网格；只有真的检出像表格的结构才返回 grid，否则返回 null。
        ///
        /// 同一条确定性纪律：只提纯明确的结构，不靠 AI 分析。行按垂直中心聚类，
        /// 列由全局列簇（按左对齐 x 聚类）定锚、每个单元格按「离哪列锚点最近」归位——
        /// 于是渐进缩进、宽列里一格内的短语，都落到它对齐的那一列。
        /// </summary>
        private static List<List<string>> BuildTableGrid(List<OcrRegion> regions)
        {
            if (regions == null) return null;
            // Blank text and zero-size rectangles are excluded here, because the grouping below
            // divides space by height and columns by left edge.
            var valid = regions.Where(r => !string.IsNullOrWhiteSpace(r.Text) && r.Rect.Width > 0 && r.Rect.Height > 0).ToList();
            if (valid.Count < 3) return null;

            // The average box height is the unit of tolerance for both row grouping (0.6 of it)
            // and column clustering (one full height).
            double avgH = valid.Average(r => Math.Max(r.Rect.Height, 1));

            // 1) 行聚类：垂直中心相近 ⇒ 同一行
            var rows = new List<List<OcrRegion>>();
            // Regions are taken in order of vertical centre and compared with the running average
            // centre of the last row. With avgH 20 the tolerance is 12: centres 100 and 108 share
            // a row whose average becomes 104, and 125 is 21 away, so it starts a new row.
            foreach (var r in valid.OrderBy(r => r.Rect.Top + r.Rect.Height / 2.0))
            {
                double cy = r.Rect.Top + r.Rect.Height / 2.0;
                if (rows.Count > 0)
                {
                    var last = rows[rows.Count - 1];
                    double rowCy = last.Average(x => x.Rect.Top + x.Rect.Height / 2.0);
                    if (Math.Abs(cy - rowCy) <= avgH * 0.6) { last.Add(r); continue; }
                }
                rows.Add(new List<OcrRegion> { r });
            }
            if (rows.Count < 2) return null;

            // 2) 列锚点：所有单元格的左 x 聚类（排序后相邻 x 距离 ≤ 容差 ⇒ 同一列簇）
            var xs = new List<double>();
            // Anchors are the first left edge of each cluster, and later x values are measured
            // from that anchor, not from the previous x. With avgH 20, lefts 10, 25, 35 and 100
            // give anchors 10, 35 and 100, because 35 is 25 away from 10.
            foreach (var x in valid.Select(r => (double)r.Rect.Left).OrderBy(x => x))
            {
                if (xs.Count == 0 || x - xs[xs.Count - 1] > avgH) xs.Add(x); // 容差：一个字高
            }
            // A table needs 2 to 12 anchors; a single anchor means no columns, and more than 12 is
            // treated as scattered text.
            if (xs.Count < 2 || xs.Count > MaxTableColumns) return null;

            // 3) 每行按「离最近锚点」把单元格归列；渐进缩进/同格多段都规整到锚点所在的列
            var grid = new List<List<string>>();
            foreach (var row in rows.Take(MaxTableRows))
            {
                var cells = new string[xs.Count];
                for (int i = 0; i < cells.Length; i++) cells[i] = "";
                foreach (var c in row.OrderBy(r => r.Rect.Left))
                {
                    // Each cell goes to the closest anchor, so indented or slightly shifted cells
                    // still land in their column.
                    int col = NearestAnchor(xs, c.Rect.Left);
                    string t = (c.Text ?? "").Trim();
                    // Several blocks that fall into one column of one row are joined with a space
                    // in left-to-right order.
                    cells[col] = cells[col].Length == 0 ? t : cells[col] + " " + t;
                }
                grid.Add(cells.ToList());
            }
            // At least two rows must each have two or more non-empty cells; otherwise a list with
            // a stray second column is not treated as a table.
            if (grid.Count(r => r.Count(c => !string.IsNullOrWhiteSpace(c)) >= 2) < 2) return null;
            return grid;
        }

        /// <summary>
        /// Returns the index of the anchor closest to x; on a tie the lower index wins, because
        /// only a strictly smaller distance replaces the best.
        /// </summary>
        private static int NearestAnchor(List<double> anchors, double x)
        {
            int best = 0; double bestD = Math.Abs(x - anchors[0]);
            for (int i = 1; i < anchors.Count; i++)
            {
                double d = Math.Abs(x - anchors[i]);
                if (d < bestD) { bestD = d; best = i; }
            }
            return best;
        }

        private static string RenderMarkdownTable(List<List<string>> grid)
        {
            // Every grid row has the same width (the anchor count), so the first row sets the
            // column count and is used as the header.
            int cols = grid[0].Count;
            var sb = new StringBuilder();
            AppendMarkdownRow(sb, grid[0], cols);
            sb.Append('|');
            // Writes the separator row, for example "| --- | --- |" for two columns, which
            // Markdown needs after the header.
            for (int c = 0; c < cols; c++) sb.Append(" --- |");
            sb.Append('\n');
            for (int i = 1; i < grid.Count; i++) AppendMarkdownRow(sb, grid[i], cols);
            return sb.ToString().TrimEnd('\n');
        }

        private static void AppendMarkdownRow(StringBuilder sb, List<string> cells, int cols)
        {
            sb.Append('|');
            for (int c = 0; c < cols; c++)
            {
                // Rows shorter than cols are padded with empty cells so every line has the same
                // number of pipes.
                string t = c < cells.Count ? EscapeTableCell(cells[c]) : "";
                sb.Append(' ').Append(t).Append(" |");
            }
            sb.Append('\n');
        }

        // 单元格里转义竖线、折叠空白，避免把 Markdown 表格结构冲坏。
        private static string EscapeTableCell(string text)
        {
            // A pipe becomes the full-width ｜ and all whitespace, including newlines, becomes
            // single spaces, so a cell cannot add a column or break its row.
            return Regex.Replace((text ?? "").Replace('|', '｜'), @"\s+", " ").Trim();
        }

        /// <summary>
        /// 字幕单行折叠：过滤后的区域以空格连接成一行，可选繁转简，并去掉换行、折叠空白。
        /// </summary>
        public static string ToSubtitleLine(List<OcrRegion> regions, bool filterSingleCharNoise, bool keepTraditional = false)
        {
            // Keeps the regions in their stored order (the row order from SortRegions) and joins
            // them all into one line without grouping them into rows again.
            var valid = FilterSubtitleBlocks(regions, filterSingleCharNoise);
            if (valid.Count == 0) return "";
            string line = string.Join(" ", valid.Select(b => b.Text));
            // Conversion runs on the joined line before whitespace clean-up, so a single native
            // call handles the whole text.
            if (!keepTraditional) line = ConvertTraditionalToSimplified(line);
            // Line breaks are removed without leaving a space, which joins Chinese fragments
            // directly; the regex then collapses any remaining runs of whitespace.
            line = line.Replace(Environment.NewLine, "").Replace("\n", "").Replace("\r", "");
            line = Regex.Replace(line, @"\s+", " ").Trim();
            return line;
        }

        /// <summary>
        /// 字幕逐行分组：按垂直中心聚类成行，行内按左边界排序后以空格连接，空行丢弃。
        /// </summary>
        public static List<string> ToSubtitleLines(List<OcrRegion> regions, bool filterSingleCharNoise, bool keepTraditional = false, bool keepPureDigits = false)
        {
            // keepPureDigits is passed on to IsValidText so that digit-only blocks can skip the
            // vowel check.
            var valid = FilterSubtitleBlocks(regions, filterSingleCharNoise, keepPureDigits);
            if (valid.Count == 0) return new List<string>();
            // Rows are fixed bands of floor(centreY / (0.6*avgH)). With avgH 30 each band is 18
            // px: centres 40 and 50 share band 2, while 56 falls into band 3, so near a band edge
            // one visual line can split.
            double avgHeight = valid.Average(r => Math.Max(r.Rect.Height, 1));
            return valid
                .GroupBy(r => (int)((r.Rect.Top + r.Rect.Bottom) / 2.0 / (avgHeight * 0.6)))
                .OrderBy(g => g.Key)
                .Select(g =>
                {
                    string line = string.Join(" ", g.OrderBy(r => r.Rect.Left).Select(r => (r.Text ?? "").Trim()));
                    if (!keepTraditional) line = ConvertTraditionalToSimplified(line);
                    line = line.Replace("\n", "").Replace("\r", "");
                    line = Regex.Replace(line, @"\s+", " ").Trim();
                    return line;
                })
                .Where(line => line.Length > 0)
                .ToList();
        }

        /// <summary>
        /// 外文字幕行折叠：直接跨区域空格连接，不做中文行那套单字符噪点过滤。
        /// </summary>
        public static string ToForeignSubtitleLine(List<OcrRegion> regions)
        {
            // Unlike the Chinese path, line breaks here become spaces, so words on either side of
            // a break stay separate.
            var valid = FilterForeignSubtitleBlocks(regions);
            if (valid.Count == 0) return "";
            string line = string.Join(" ", valid.Select(b => (b.Text ?? "").Trim()));
            // Replacing Environment.NewLine first stops a CR LF pair from turning into two spaces
            // before the collapse.
            line = line.Replace(Environment.NewLine, " ").Replace("\n", " ").Replace("\r", " ");
            return Regex.Replace(line, @"\s+", " ").Trim();
        }

        /// <summary>外文字幕过滤：置信度 &gt; 0.7 + 块里确有字母或数字（不套中文行那套单字噪点门槛）。</summary>
        private static List<OcrRegion> FilterForeignSubtitleBlocks(List<OcrRegion> regions)
        {
            // A null input gives an empty list instead of an exception.
            if (regions == null) return new List<OcrRegion>();
            return regions
                .Where(r => r.Score > 0.7f)
                .Where(r => HasForeignTextContent(r.Text))
                .ToList();
        }

        /// <summary>外文（非中文）字幕块：纯下划线/横线/长音符号或单个数字直接判噪点丢掉。</summary>
        private static bool HasForeignTextContent(string text)
        {
            // For example "—" and "7" are rejected, while "A" and "7b" are kept because they
            // contain a letter.
            text = (text ?? "").Trim();
            if (text.Length == 0) return false;
            if (text.All(c => c == '-' || c == '—' || c == '_' || c == 'ー')) return false;
            if (text.Length == 1 && char.IsDigit(text[0])) return false;
            return text.Any(char.IsLetterOrDigit);
        }

        /// <summary>
        /// 双语字幕逐行折叠：含中文的行按中文字幕规则过滤、繁转简并做后处理；
        /// 其余行按外文字幕规则过滤并清理。
        /// </summary>
        public static List<string> ToBilingualLines(List<OcrRegion> regions)
        {
            if (regions == null) return new List<string>();
            // Only regions scoring above 0.7 take part, and the band height below is computed from
            // these alone.
            var trusted = regions.Where(r => r.Score > 0.7f).ToList();
            if (trusted.Count == 0) return new List<string>();

            double avgHeight = trusted.Average(r => Math.Max(r.Rect.Height, 1));
            var lines = new List<string>();
            foreach (var group in trusted
                .GroupBy(r => (int)((r.Rect.Top + r.Rect.Bottom) / 2.0 / (avgHeight * 0.6)))
                .OrderBy(g => g.Key))
            {
                var buckets = group.ToList();
                string line;
                // One Chinese character anywhere in a band sends the whole band, including its
                // Latin blocks, through the Chinese rules.
                if (buckets.Any(r => (r.Text ?? "").Any(IsChineseChar)))
                {
                    // The Chinese filter runs without the single-character noise check, so lone
                    // Chinese characters outside the whitelist are kept here.
                    var ordered = FilterSubtitleBlocks(buckets, false);
                    if (ordered.Count == 0) continue;
                    line = string.Join(" ", ordered.OrderBy(r => r.Rect.Left).Select(r => (r.Text ?? "").Trim()));
                    line = ConvertTraditionalToSimplified(line);
                    line = line.Replace("\n", "").Replace("\r", "");
                    line = Regex.Replace(line, @"\s+", " ").Trim();
                    // Post-processing is applied per language: OcrPostProcessor to Chinese rows
                    // and CleanEnglish to the others.
                    line = OcrPostProcessor.Process(line);
                }
                else
                {
                    var validAll = FilterForeignSubtitleBlocks(buckets);
                    if (validAll.Count == 0) continue;
                    line = string.Join(" ", validAll.OrderBy(r => r.Rect.Left).Select(r => (r.Text ?? "").Trim()));
                    line = Regex.Replace(line.Replace("\n", " ").Replace("\r", " "), @"\s+", " ").Trim();
                    line = ForeignSubtitlePostProcessor.CleanEnglish(line);
                }
                // A row can become empty after post-processing; such rows are skipped rather than
                // added as blank lines.
                if (string.IsNullOrWhiteSpace(line)) continue;

                lines.Add(line);
            }
            return lines;
        }

        /// <summary>
        /// 短视频语义行：
        /// 1) 过滤点赞/评论/转发/关注数字、时间码 0:01、纯平台用户名
        /// 2) 相邻区域（垂直距离较近、水平有重叠）合并，过短的行再并入相邻行
        /// 3) 行之间用 \n 分隔
        /// </summary>
        public static string ToShortVideoLine(OcrResult result)
        {
            // A null result gives an empty region list and returns "" here, so the later uses of
            // result only run when it is non-null.
            var regions = FilterSubtitleBlocks(result?.Regions, false);
            if (regions.Count == 0) return "";

            // Frame size is in padded pixels; Math.Max avoids dividing by zero when no size was
            // recorded.
            int fw = Math.Max(1, result.FrameWidth);
            int fh = Math.Max(1, result.FrameHeight);
            regions = regions.Where(r =>
            {
                // Boxes smaller than 8 px in both directions are dropped. The rest stay if their
                // width is at least 3% of the frame, their height at least 1.5%, or their score at
                // least 0.85; with a 1000x2000 frame that means 30 px either way.
                if (r.Rect.Width < 8 && r.Rect.Height < 8) return false;
                return (double)r.Rect.Width / fw >= 0.03 || (double)r.Rect.Height / fh >= 0.015 || r.Score >= 0.85f;
            }).ToList();
            if (regions.Count == 0) return "";

            // Stacked blocks are merged so the parts of one caption stay together when everything
            // is sorted by Y.
            var merged = MergeNearbySubtitleRegions(regions, fh);
            var lines = merged
                .OrderBy(r => r.Rect.Y)
                .ThenBy(r => r.Rect.X)
                .Select(r => ConvertTraditionalToSimplified(r.Text ?? ""))
                .SelectMany(t => t.Split('\n')) // 合并过程中可能产生 \n
                .Select(t => t.Trim())
                .Where(t => t.Length > 0 && !IsShortVideoDecorText(t) && (!t.StartsWith("#") || t.Length > 20) && (!t.StartsWith("@") || t.Length > 25))
                .ToList();
            // Very short lines are glued to their neighbours so one sentence is not split over two
            // lines.
            lines = MergeShortTrailingLines(lines);

            return string.Join("\n", lines);
        }

        /// <summary>
        /// 数值专用模式
        /// </summary>
        public static string ToNumberLine(OcrResult result)
        {
            // Number mode applies only the 0.7 score cut; it skips IsValidText because that would
            // reject mixed tokens such as "12kg".
            var regions = (result?.Regions ?? new List<OcrRegion>()).Where(r => r.Score > 0.7f).ToList();
            if (regions.Count == 0) return "";

            int fw = Math.Max(1, result.FrameWidth);
            var valid = regions.Where(r => HasNumberContent(r.Text)).ToList();
            if (valid.Count == 0) return "";

            // Neighbouring boxes on one line are joined without a separator, so "1,234" followed
            // by "万" becomes "1,234万".
            var merged = MergeHorizontalNumberRegions(valid, fw);
            var lines = merged
                .OrderBy(r => r.Rect.Y)
                .ThenBy(r => r.Rect.X)
                .Select(r => (r.Text ?? "").Trim())
                .Where(t => t.Length > 0)
                .Select(t => PostProcessNumberLine(t))
                .Where(t => t.Length > 0)
                .ToList();

            return string.Join("\n", lines);
        }

        /// <summary>
        /// A block qualifies with a digit or one of the listed number-related characters; a block
        /// made only of "K" passes here and is decided by PostProcessNumberLine.
        /// </summary>
        private static bool HasNumberContent(string t)
        {
            if (string.IsNullOrWhiteSpace(t)) return false;
            if (t.Any(char.IsDigit)) return true;
            return t.Any(c => c == ':' || c == '%' || c == '/' || c == '\'' ||
                              c == '$' || c == '¥' || c == '€' || c == '£' ||
                              c == '万' || c == '亿' || c == '十' || c == '千' || c == '百' ||
                              c == 'K' || c == 'M');
        }

        /// <summary>
        /// Drops lines that are really words. For "Total", the letters T and t count as symbols,
        /// but o, a and l are letters outside that set, so it returns "". Lines that survive go
        /// through FixNumberOcrErrors.
        /// </summary>
        private static string PostProcessNumberLine(string line)
        {
            int digitCount = line.Count(char.IsDigit);
            int letterCount = line.Count(char.IsLetter);
            int symbolCount = line.Count(c => IsNumberRelatedSymbol(c));

            if (digitCount == 0 && symbolCount == 0) return "";
            if (digitCount == 0)
            {
                bool hasNonNumberLetters = line.Any(c => char.IsLetter(c) && !IsNumberRelatedSymbol(c));
                if (hasNonNumberLetters) return "";
            }
            // Lines that are mostly letters with at most two digits are dropped: "Level 3" has 5
            // letters out of 7 characters, more than 4.2, so it is removed.
            if (digitCount <= 2 && letterCount > line.Length * 0.6) return "";

            return FixNumberOcrErrors(line);
        }

        /// <summary>
        /// 短字幕区域合并：相邻区域（垂直距离较近、水平有重叠）合并为一个区域。
        /// </summary>
        private static List<OcrRegion> MergeNearbySubtitleRegions(List<OcrRegion> regions, int frameHeight)
        {
            // A greedy chain over the list sorted by Y then X: current grows as it absorbs the
            // next item and stops at the first one that does not fit, so only items next to each
            // other in this order can merge.
            if (regions.Count <= 1) return regions;
            var sorted = regions.OrderBy(r => r.Rect.Y).ThenBy(r => r.Rect.X).ToList();
            var merged = new List<OcrRegion>();
            // The vertical gap allowed is max(6, 2.5% of frame height); for a 1960 px frame that
            // is 49 px, and an overlap of up to 2 px is also accepted.
            int maxVerticalGap = Math.Max(6, (int)(frameHeight * 0.025));

            for (int i = 0; i < sorted.Count;)
            {
                var current = sorted[i];
                int j = i + 1;
                for (; j < sorted.Count; j++)
                {
                    var next = sorted[j];
                    int verticalGap = next.Rect.Y - (current.Rect.Y + current.Rect.Height);
                    int overlapX = Math.Max(current.Rect.X, next.Rect.X);
                    int overlapW = Math.Min(current.Rect.X + current.Rect.Width, next.Rect.X + next.Rect.Width) - overlapX;
                    if (verticalGap < -2 || verticalGap > maxVerticalGap) break;
                    // The horizontal overlap must exceed 30% of the current, already merged width,
                    // so side-by-side boxes on separate columns stay apart.
                    if (overlapW <= current.Rect.Width * 0.3) break;

                    int x = Math.Min(current.Rect.X, next.Rect.X);
                    // current.Y is kept as the top because the sort guarantees next.Y is never
                    // smaller.
                    int y = current.Rect.Y;
                    int right = Math.Max(current.Rect.X + current.Rect.Width, next.Rect.X + next.Rect.Width);
                    int bottom = Math.Max(current.Rect.Y + current.Rect.Height, next.Rect.Y + next.Rect.Height);
                    current = new OcrRegion
                    {
                        Text = current.Text + "\n" + next.Text,
                        Rect = new Rectangle(x, y, right - x, bottom - y),
                        Score = Math.Min(current.Score, next.Score)
                    };
                }
                merged.Add(current);
                i = j;
            }

            return merged;
        }

        /// <summary>
        /// 数值模式：水平相邻的数值区域也合并
        /// </summary>
        private static List<OcrRegion> MergeHorizontalNumberRegions(List<OcrRegion> regions, int frameWidth)
        {
            // Only neighbours in Y-then-X order are compared; a merged region keeps absorbing
            // items to its right until the gap or alignment check fails.
            if (regions.Count <= 1) return regions;
            var sorted = regions.OrderBy(r => r.Rect.Y).ThenBy(r => r.Rect.X).ToList();
            var merged = new List<OcrRegion>();
            // The horizontal gap allowed is max(12, 3.5% of frame width); for a 1000 px frame that
            // is 35 px. Overlapping boxes (a negative gap) are not merged.
            int hThreshold = Math.Max(12, (int)(frameWidth * 0.035));

            for (int i = 0; i < sorted.Count;)
            {
                var current = sorted[i];
                int j = i + 1;
                for (; j < sorted.Count; j++)
                {
                    var next = sorted[j];
                    int centerY = current.Rect.Y + current.Rect.Height / 2;
                    int nextCenterY = next.Rect.Y + next.Rect.Height / 2;
                    int avgHeight = (current.Rect.Height + next.Rect.Height) / 2;
                    // Vertical centres must be within 1.2 average heights; integer division makes
                    // these centres and heights whole pixels.
                    if (Math.Abs(centerY - nextCenterY) > avgHeight * 1.2) break;

                    int hGap = next.Rect.X - (current.Rect.X + current.Rect.Width);
                    if (hGap < 0 || hGap > hThreshold) break;

                    int x = Math.Min(current.Rect.X, next.Rect.X);
                    int y = Math.Min(current.Rect.Y, next.Rect.Y);
                    int right = Math.Max(current.Rect.X + current.Rect.Width, next.Rect.X + next.Rect.Width);
                    int bottom = Math.Max(current.Rect.Y + current.Rect.Height, next.Rect.Y + next.Rect.Height);
                    current = new OcrRegion
                    {
                        Text = current.Text + next.Text,
                        Rect = new Rectangle(x, y, right - x, bottom - y),
                        Score = Math.Min(current.Score, next.Score)
                    };
                }
                merged.Add(current);
                i = j;
            }

            return merged;
        }

        /// <summary>
        /// 判断文本是否是可丢弃的装饰文本（点赞/评论/转发/时间码/平台用户名）
        /// </summary>
        private static bool IsShortVideoDecorText(string text)
        {
            // Returns true for text to discard. Strings made only of digits and count units are
            // decided by length alone: "1.2w" and "3,456" are dropped, while anything longer than
            // 8 characters is kept without further checks.
            if (string.IsNullOrEmpty(text)) return true;
            // 数字 + 单位(可选)：点赞/评论/转发数、单人时长
            if (text.All(c => char.IsDigit(c) || c == '.' || c == 'w' || c == 'W' || c == 'k' || c == 'K' || c == '万' || c == ',')) return text.Length <= 8;
            // Time codes such as "0:01" or "12:34:56" are removed.
            if (Regex.IsMatch(text, @"^\d{1,2}:\d{2}(:\d{2})?$")) return true;
            if (text.All(c => char.IsPunctuation(c) || char.IsSymbol(c) || c == ' ')) return true;

            if (text.Length >= 3)
            {
                // This CJK test also covers Extension A, which is wider than IsChineseChar.
                bool hasCjk = text.Any(c => (c >= '\u4e00' && c <= '\u9fff') || (c >= '\u3400' && c <= '\u4dbf'));
                if (!hasCjk)
                {
                    int uniqueCount = text.Distinct().Count();
                    if (uniqueCount == 1) return true;
                    // Non-CJK text of up to five characters made of at most two distinct
                    // characters is dropped when one character fills 80% or more: "aaaab" gives
                    // 4/5 = 0.8.
                    if (text.Length <= 5 && uniqueCount <= 2)
                    {
                        int maxRun = text.GroupBy(c => c).Max(g => g.Count());
                        if ((double)maxRun / text.Length >= 0.8) return true;
                    }
                }
            }

            if (text.Length == 1)
            {
                char c = text[0];
                bool isLetter = (c >= '\u4e00' && c <= '\u9fff') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');
                // A single character that is neither basic CJK nor an ASCII letter, for example
                // "é", is treated as decoration.
                if (!isLetter) return true;
            }

            // ASCII '?' and a few Chinese marks are not counted, but ASCII '!' is, so "ok!!" (two
            // symbols in four characters) is dropped.
            int symbolCount = text.Count(c => !char.IsLetterOrDigit(c) && !char.IsWhiteSpace(c) &&
                c != '?' && c != '！' && c != '。' && c != '，' && c != '、');
            if (text.Length <= 6 && symbolCount >= 2) return true;

            return false;
        }

        /// <summary>
        /// 合并过短的尾部行（1~3 字符）到上一行，避免 OCR 把一句话白飘飘地分成两行
        /// </summary>
        private static List<string> MergeShortTrailingLines(List<string> lines)
        {
            // Lines are joined with no separator, and each merge uses up both lines, so a merged
            // line is not merged again. ["好", "今天天气"] becomes "好今天天气", and ["今天天气不错", "吧"] becomes
            // "今天天气不错吧".
            if (lines.Count <= 1) return lines;
            var merged = new List<string>();
            for (int i = 0; i < lines.Count; i++)
            {
                string current = lines[i];
                int currentNonWs = current.Count(c => !char.IsWhiteSpace(c));
                // A line of one to three characters joins the next line only when that line is
                // longer.
                if (currentNonWs >= 1 && currentNonWs <= 3 && i + 1 < lines.Count)
                {
                    string nextLine = lines[i + 1];
                    int nextNonWs = nextLine.Count(c => !char.IsWhiteSpace(c));
                    if (nextNonWs > currentNonWs)
                    {
                        merged.Add(current + nextLine);
                        i++;
                        continue;
                    }
                }
                // A line of four or more characters absorbs a following line of one or two
                // characters.
                if (currentNonWs >= 4 && i + 1 < lines.Count)
                {
                    string nextLine = lines[i + 1];
                    int nextNonWs = nextLine.Count(c => !char.IsWhiteSpace(c));
                    if (nextNonWs >= 1 && nextNonWs <= 2)
                    {
                        merged.Add(current + nextLine);
                        i++;
                        continue;
                    }
                }
                merged.Add(current);
            }
            return merged;
        }

        /// <summary>是否是数值相关符号</summary>
        private static bool IsNumberRelatedSymbol(char c)
        {
            // Also includes the Latin letters K, M, B and T in both cases, so the number filters
            // treat them as number symbols, not as stray letters.
            return c == '#' || c == '$' || c == '%' || c == '(' || c == ')' ||
                   c == '+' || c == ',' || c == '-' || c == '.' || c == '/' ||
                   c == ':' || c == ';' || c == '<' || c == '=' || c == '>' ||
                   c == '[' || c == ']' || c == '{' || c == '}' ||
                   c == '°' || c == '±' || c == '×' || c == '÷' || c == '‰' ||
                   c == '′' || c == '″' || c == '¥' || c == '€' || c == '£' ||
                   c == '₩' || c == '₹' || c == '№' || c == '≈' || c == '≠' ||
                   c == '≤' || c == '≥' || c == 'K' || c == 'M' || c == 'B' ||
                   c == 'T' || c == 'k' || c == 'm' || c == 'b' || c == 't' ||
                   c == '万' || c == '亿' || c == '十' || c == '千' || c == '百';
        }

        /// <summary>
        /// Swaps letters that look like digits. For "1O.5%" the O sits next to a digit and becomes
        /// 0, giving "10.5%". The original instance is returned when nothing changes.
        /// </summary>
        private static string FixNumberOcrErrors(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;

            int digitCount = text.Count(char.IsDigit);
            int letterCount = text.Count(char.IsLetter);
            int total = digitCount + letterCount;
            if (total == 0) return text;

            double ratio = (double)digitCount / total;
            bool hasSymbol = text.Any(c => IsNumberRelatedSymbol(c));
            // Text with few digits and no number-related symbol is left as it is, so real words
            // are not turned into digits.
            if (ratio < 0.3 && digitCount < 2 && !hasSymbol) return text;

            var sb = new StringBuilder(text);
            bool changed = false;

            for (int i = 0; i < sb.Length; i++)
            {
                char c = sb[i];
                char? repl = null;
                switch (c)
                {
                    case 'O': case 'o': repl = '0'; break;
                    case 'I': case 'l': repl = '1'; break;
                    case '|': repl = '1'; break;
                    case 'S': case 's': repl = '5'; break;
                    case 'Z': case 'z': repl = '2'; break;
                    case 'B': repl = '8'; break;
                    case 'G': repl = '6'; break;
                    case 'T': repl = '7'; break;
                    case 'A': repl = '4'; break;
                    case 'g': case 'q': repl = '9'; break;
                }
                // A B or T right after a digit and not before another is a billion or trillion
                // suffix, as in "1.5B", and stays a letter.
                if ((c == 'B' || c == 'T') && i > 0 && char.IsDigit(sb[i - 1]) && !(i < sb.Length - 1 && char.IsDigit(sb[i + 1])))
                    repl = null;

                if (repl.HasValue)
                {
                    bool inNumericContext = (i > 0 && char.IsDigit(sb[i - 1])) || (i < sb.Length - 1 && char.IsDigit(sb[i + 1]));
                    // In short text (six characters or fewer) every look-alike letter is swapped
                    // once the text holds a digit or a number symbol, even with no digit next to
                    // it.
                    bool isShortText = sb.Length <= 6 && (hasSymbol || digitCount >= 1);
                    bool confusePairAround = (i > 0 && char.IsLetter(sb[i - 1])) || (i < sb.Length - 1 && char.IsLetter(sb[i + 1]));
                    // A swap needs a digit next to the letter, the short-text rule, or a
                    // neighbouring letter plus at least one digit somewhere in the text.
                    bool shouldFix = inNumericContext || isShortText || (confusePairAround && digitCount >= 1);

                    if (shouldFix)
                    {
                        sb[i] = repl.Value;
                        changed = true;
                    }
                }
            }

            return changed ? sb.ToString() : text;
        }

        /// <summary>
        /// Three passes: a 0.7 score floor, then the single-character rule, then IsValidText. With
        /// the noise filter on, a block that is one character after removing whitespace and
        /// punctuation (for example "好。") needs a score above 0.85.
        /// </summary>
        private static List<OcrRegion> FilterSubtitleBlocks(List<OcrRegion> regions, bool filterSingleCharNoise, bool keepPureDigits = false)
        {
            if (regions == null) return new List<OcrRegion>();

            return regions
                .Where(r => r.Score > 0.7f)
                .Where(r =>
                {
                    if (!filterSingleCharNoise) return true;
                    return Regex.Replace(r.Text ?? "", @"[\s\p{P}]", "").Length == 1 ? r.Score > 0.85f : true;
                })
                .Where(r => IsValidText(r.Text, r.Score, filterSingleCharNoise, keepPureDigits))
                .ToList();
        }

        /// <summary>
        /// 逐行折叠：同行用空格连接（不拆分成多段）
        /// </summary>
        public static string ToMultiLineText(List<OcrRegion> regions)
        {
            // Applies no filtering and no script conversion; it backs OcrResult.Text and the
            // fallback in ToTableText. Rows use the same 0.6*avgH bands as the subtitle methods.
            if (regions == null || regions.Count == 0) return "";

            double avgHeight = regions.Average(r => Math.Max(r.Rect.Height, 1));
            var lines = regions
                .GroupBy(r => (int)((r.Rect.Top + r.Rect.Bottom) / 2.0 / (avgHeight * 0.6)))
                .OrderBy(g => g.Key)
                .Select(g => string.Join(" ", g.OrderBy(r => r.Rect.Left).Select(r => (r.Text ?? "").Trim())));

            // The outer Trim drops leading and trailing blank lines but keeps the blank text of
            // empty rows in between.
            return string.Join("\n", lines).Trim();
        }

        /// <summary>繁体→简体转换</summary>
        private static string ConvertTraditionalToSimplified(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            try
            {
                // The buffer is twice the input length; LCMapString returns the number of
                // characters written, or 0 on failure, in which case the original text is
                // returned.
                var sb = new StringBuilder(text.Length * 2);
                int result = LCMapString(LOCALE_SYSTEM_DEFAULT, LCMAP_SIMPLIFIED_CHINESE, text, text.Length, sb, sb.Capacity);
                if (result > 0) return sb.ToString(0, result);
            }
            catch (Exception)
            {
                // 转换失败返回原文
            }
            return text;
        }

        /// <summary>
        /// Covers only the basic CJK Unified Ideographs block, U+4E00 to U+9FFF.
        /// </summary>
        private static bool IsChineseChar(char c) => c >= '\u4e00' && c <= '\u9fff';

        private static bool IsValidText(string text, float score, bool filterSingleCharNoise, bool keepPureDigits = false)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Scores strictly between 0 and 0.05 are rejected; a score of exactly 0 passes this
            // check.
            if (score < 0.05f && score > 0f) return false;
            text = text.Trim();

            // 单字纯数字 OCR 噪点
            if (text.Length == 1 && char.IsDigit(text[0])) return false;

            // A lone Chinese character outside the whitelist is removed only when the noise filter
            // is on; lone digits are rejected above whatever keepPureDigits is.
            if (filterSingleCharNoise && text.Length == 1 && IsChineseChar(text[0]) && !CommonChineseSingleCharWhitelist.Contains(text[0]))
                return false;

            if (text.All(c => c == '-' || c == '—' || c == '_')) return false;

            // Any CJK character sends the text through the Chinese rules only, and none of the
            // Latin checks below run. Text that also holds hiragana or katakana is rejected, so
            // lines with kana mixed in are dropped.
            if (text.Any(IsChineseChar))
            {
                // 日文区分
                if (text.Any(c => (c >= '\u3040' && c <= '\u309f') || (c >= '\u30a0' && c <= '\u30ff') || (c >= '\u31f0' && c <= '\u31ff'))) return false;
                // Four or more characters whose adjacent repeats exceed 30% are rejected: "哈哈哈哈"
                // has 3 repeats against 1.2, while "谢谢你们" has 1 and is kept.
                if (text.Length >= 4)
                {
                    int duplicateCount = 0;
                    for (int i = 1; i < text.Length; i++)
                        if (text[i] == text[i - 1]) duplicateCount++;
                    if (duplicateCount > text.Length * 0.3) return false;
                }
                if (text.Length == 1 && score < 0.05f && score > 0f) return false;
                if (text.Length >= 2 && text.Length <= 3 && MeaninglessChineseTexts.Contains(text)) return false;
                // Chinese text of two or more characters that starts with 个 is rejected.
                if (text.Length >= 2 && text.StartsWith("个")) return false;
                return true;
            }

            // Up to three characters: all-letter tokens must be in ValidShortEnglishWords, and
            // digit-letter mixes such as "3D" are rejected.
            if (text.Length <= 3)
            {
                if (text.All(char.IsLetter))
                {
                    if (!ValidShortEnglishWords.Contains(text)) return false;
                }
                else if (text.Any(char.IsDigit) && text.Any(char.IsLetter))
                {
                    return false;
                }
            }

            if (text.Length >= 2 && text.Length <= 10)
            {
                // Any character other than letters, digits, whitespace and the listed punctuation
                // rejects text of 2 to 10 characters, so "@abc" and "100%" both fail.
                if (text.Any(c => !char.IsLetterOrDigit(c) && !char.IsWhiteSpace(c) &&
                                  c != '\'' && c != '-' && c != '.' && c != ',' && c != '?' &&
                                  c != '!' && c != ':' && c != ';' && c != '"' && c != '(' && c != ')' && c != '&'))
                    return false;

                if (text.Length >= 3)
                {
                    // Counts changes between upper and non-upper case; "HeLLo" has three changes
                    // and is rejected. Digits and spaces count as non-upper.
                    int upperChangeCount = 0;
                    for (int i = 1; i < text.Length; i++)
                        if (char.IsUpper(text[i]) != char.IsUpper(text[i - 1])) upperChangeCount++;
                    if (upperChangeCount >= 3) return false;
                }

                // Letter-free text skips the vowel and repetition checks only when keepPureDigits
                // is set, so "2024" is kept then but fails the vowel test otherwise.
                bool needCheckLetters = !keepPureDigits || text.Any(char.IsLetter);
                if (needCheckLetters)
                {
                    // At least one vowel, with y counted as a vowel, is required.
                    if (!text.Any(c => "aeiouyAEIOUY".Contains(c))) return false;
                }

                if (needCheckLetters && text.Length >= 4)
                {
                    string lower = text.ToLower();
                    bool hasTripleChar = false;
                    // Three identical characters in a row, compared case-insensitively, as in
                    // "Hmmm", reject the text.
                    for (int i = 0; i < lower.Length - 2; i++)
                    {
                        if (lower[i] == lower[i + 1] && lower[i] == lower[i + 2])
                        {
                            hasTripleChar = true;
                            break;
                        }
                    }
                    if (hasTripleChar) return false;

                    // Counts doubled pairs that do not overlap; two or more, as in "aabbc", reject
                    // the text.
                    int repeatDoubleCount = 0;
                    for (int i = 0; i < lower.Length - 1; i++)
                    {
                        if (lower[i] == lower[i + 1])
                        {
                            repeatDoubleCount++;
                            i++;
                        }
                    }
                    if (repeatDoubleCount >= 2) return false;
                }

                string lowerForCheck = text.ToLower();
                if (KnownNonsensePatterns.Any(p => lowerForCheck.Contains(p))) return false;
            }

            // For text with spaces, at least half the words must be valid: short words from the
            // inline list or words of four or more letters with a vowel. In "it is good" all three
            // count, so it is kept.
            if (text.Count(c => c == ' ') > 0)
            {
                string[] words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                int validWordCount = 0;
                foreach (var word in words)
                {
                    if (word.Length >= 1 && word.Length <= 3)
                    {
                        // This case-sensitive list is separate from ValidShortEnglishWords, so a
                        // word such as "The" counts here only if it is listed here.
                        if (new[] { "a", "A", "i", "I", "o", "O", "am", "an", "as", "at", "be", "by", "do", "go", "he", "if", "in", "is", "it", "me", "my", "no", "of", "on", "or", "so", "to", "up", "us", "we", "AI" }.Contains(word))
                            validWordCount++;
                    }
                    else if (word.Length >= 4 && word.Any(c => "aeiouAEIOU".Contains(c)))
                    {
                        validWordCount++;
                    }
                }
                if (validWordCount < words.Length * 0.5) return false;
            }

            // Symbols outside CommonPunctuationChars may make up at most 30% of the length.
            if (text.Count(c => !char.IsLetterOrDigit(c) && !char.IsWhiteSpace(c) && !CommonPunctuationChars.Contains(c)) > text.Length * 0.3)
                return false;

            // Short text of up to six characters mixing digits and letters, such as "abc12", is
            // rejected.
            if (text.Length <= 6 && text.Any(char.IsDigit) && text.Any(char.IsLetter))
                return false;

            return true;
        }

        /// <summary>
        /// Removes regions whose rectangle and text are both identical; the first one seen is kept
        /// and order is preserved.
        /// </summary>
        private static List<OcrRegion> RemoveDuplicateRegions(List<OcrRegion> regions)
        {
            var result = new List<OcrRegion>();
            var seen = new HashSet<string>();

            foreach (var region in regions)
            {
                string key = $"{region.Rect.X}_{region.Rect.Y}_{region.Rect.Width}_{region.Rect.Height}_{region.Text}";
                if (seen.Add(key)) result.Add(region);
            }

            return result;
        }

        /// <summary>
        /// 按行排序：去重后按垂直中心分行，同一行内中文块在前、其余在后，各自按水平中心排序
        /// </summary>
        private static List<OcrRegion> SortRegions(List<OcrRegion> regions)
        {
            // Zero or one region is returned as it is, which also keeps Average from running on an
            // empty list.
            if (regions.Count <= 1) return regions;

            regions = RemoveDuplicateRegions(regions);
            double avgHeight = regions.Average(r => Math.Max(r.Rect.Height, 1));
            var result = new List<OcrRegion>();

            // Bands here are 0.8*avgH, wider than the 0.6*avgH used by the formatters; with avgH
            // 25 each band is 20 px.
            var rows = regions.GroupBy(r => (int)((r.Rect.Top + r.Rect.Bottom) / 2.0 / (avgHeight * 0.8))).OrderBy(g => g.Key);

            foreach (var row in rows)
            {
                var rowRegions = row.ToList();
                if (rowRegions.Count == 1)
                {
                    result.Add(rowRegions[0]);
                    continue;
                }

                // Within a row, Chinese-dominant blocks come first and the others after, each
                // ordered by horizontal centre, so "Hello 你好" is stored as 你好 then Hello;
                // ToSubtitleLine joins them in this order.
                var chinese = rowRegions.Where(b => IsChineseLine(b.Text)).OrderBy(b => (b.Rect.Left + b.Rect.Right) / 2.0).ToList();
                var english = rowRegions.Where(b => !IsChineseLine(b.Text)).OrderBy(b => (b.Rect.Left + b.Rect.Right) / 2.0).ToList();
                result.AddRange(chinese);
                result.AddRange(english);
            }

            return result;
        }

        private static bool IsChineseLine(string text)
        {
            text = text ?? "";
            bool hasChinese = text.Any(c => c >= '\u4e00' && c <= '\u9fff');
            bool hasEnglish = text.Any(c => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'));

            if (hasChinese && !hasEnglish) return true;
            if (hasEnglish && !hasChinese) return false;

            // Mixed text counts as Chinese when its CJK characters are at least as many as its
            // ASCII letters; text with neither, such as "123", also counts as Chinese because 0 >=
            // 0.
            return text.Count(c => c >= '\u4e00' && c <= '\u9fff') >= text.Count(c => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'));
        }

        /// <summary>padding 边缘补白</summary>
        public static Bitmap AddPadding(Bitmap image, int padding = 20)
        {
            // Returns a new bitmap that the caller must dispose; the input is only drawn onto it,
            // offset by the padding.
            var result = new Bitmap(image.Width + padding * 2, image.Height + padding * 2, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(result))
            {
                g.Clear(Color.White);
                g.DrawImage(image, padding, padding, image.Width, image.Height);
            }
            return result;
        }

        // ---------------- 结果类 ----------------

        public class OcrRegion
        {
            /// <summary>
            /// Defaults to an empty string, so formatters that read Text without a null check still
            /// work on a region built without it.
            /// </summary>
            public string Text { get; set; } = "";
            /// <summary>
            /// Rectangle in coordinates of the padded image that was sent to the engine.
            /// </summary>
            public Rectangle Rect { get; set; }
            /// <summary>
            /// Recognition confidence; DetectCore keeps only blocks of 0.5 and above.
            /// </summary>
            public float Score { get; set; }
        }

        public class OcrResult
        {
            public List<OcrRegion> Regions { get; set; } = new List<OcrRegion>();
            /// <summary>
            /// Padded width and height, in the same coordinate space as the region rectangles.
            /// </summary>
            public int FrameWidth { get; set; }
            public int FrameHeight { get; set; }

            /// <summary>
            /// Recomputed on every access from the current Regions, with no filtering.
            /// </summary>
            public string Text => OcrEngine.ToMultiLineText(Regions);
        }
    }
}
