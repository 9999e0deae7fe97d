/*
 * Connects the WebView2 page to the native host. JSON messages from the page are routed by their
 * "type" field to handlers for chat, saved sessions, login and payment, settings, updates, window
 * control and recognition tasks. Every reply goes back through one posting helper that moves onto
 * the UI thread. One recognition task runner is wired in the constructor, and its events are
 * forwarded to the page and, for one-shot screen grabs or background screen loops, also to
 * floating result windows. Screen tasks hide the host, let the user pick a region, then register
 * grab or loop state that the runner's done and error events later clear. Membership is checked
 * before chat, exports and starting any recognition task, and is refreshed in the background every
 * half hour.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VeldaRex.Core;
using VeldaRex.Login;
using VeldaRex.Services;

namespace VeldaRex.Host;

/// <summary>
/// One instance serves one WebView. It owns the chat service and the task runner for its whole
/// life, so Shutdown is the only place where running recognition tasks are stopped and waited for.
/// </summary>
public class JsBridge
{
    private readonly WebView2 _webView;
    private readonly AiChatService _aiChat = new();
    /// <summary>
    /// The single task runner shared by file, screen-loop and grab tasks; HasRunningTask on it is
    /// what keeps a second task from starting.
    /// </summary>
    private readonly RecognitionTaskRunner _taskRunner = new();

    /// <summary>
    /// Windows natural-order string comparison, used to sort picked files the way Explorer lists
    /// them, so "img2" sorts before "img10".
    /// </summary>
    [System.Runtime.InteropServices.DllImport("shlwapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int StrCmpLogicalW(string one, string two);

    /// <summary>
    /// Fills a screen-coordinate rectangle for a window handle; used to test whether the host
    /// window covers the capture region.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hWnd, out WinRect lpRect);

    /// <summary>
    /// Releasing mouse capture and then sending WM_NCLBUTTONDOWN with HTCAPTION makes Windows run
    /// its own title-bar drag, which lets a borderless window be moved from the page.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    private static extern nint SendMessage(nint hWnd, int Msg, nint wParam, nint lParam);

    private const int WM_NCLBUTTONDOWN = 0xA1;
    private const int HTCAPTION = 2;

    // "快速截图识别"触发的待返回任务：识别出的文字不进聊天框，放进浮窗（可按设置写进剪贴板）
    private readonly Dictionary<string, GrabContext> _grabs = new();
    /// <summary>
    /// Guards _grabs. Grabs are registered on the UI thread while runner events that read and
    /// remove them can arrive on other threads.
    /// </summary>
    private readonly object _grabLock = new();
    /// <summary>
    /// Maps a chat requestId to the source that cancels its stream. An entry is added when a chat
    /// is sent and removed in the streaming task's finally, so chat.cancel only reaches streams
    /// still in flight.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _pendingRequests = new();

    /// <summary>
    /// Both overlays are created lazily on first use and then reused for later grabs and loops
    /// rather than rebuilt.
    /// </summary>
    private ResultOverlay? _overlay;
    private LoopOverlay? _loopOverlay;
    // 正在跑的屏幕循环任务（浮窗被关后可由 AdoptRunningLoop 重新接上）
    private volatile string? _screenLoopId;
    // 该循环任务的区域/模式（AdoptRunningLoop 重开浮窗时复用）
    private System.Drawing.Rectangle _screenLoopRegion;
    private volatile string? _screenLoopPreset;
    // 截屏选区进行中防重入（快捷键可能连按）
    private int _screenSelecting;
    private System.Timers.Timer? _membershipRefreshTimer;
    // 最近一次遮挡判定的结果，跨线程判定失败时沿用
    private bool _hostBlocked;

    /// <summary>
    /// The runner's events are wired before anything else, so every task started later through this
    /// bridge already has its events forwarded to the page.
    /// </summary>
    public JsBridge(WebView2 webView)
    {
        _webView = webView;
        WireTaskRunner();
        HeartbeatService.StartIfNeeded();
        StartMembershipRefreshTimer();
    }

    private void StartMembershipRefreshTimer()
    {
        // 每 30 分钟在后台静默刷新一次会员状态
        _membershipRefreshTimer = new System.Timers.Timer(1800000) { AutoReset = true };
        _membershipRefreshTimer.Elapsed += (_, _) => { _ = RefreshMembershipAsync(); };
        _membershipRefreshTimer.Start();
    }

    /// <summary>
    /// Subscribes once to each runner event and turns it into a page message whose "type" the page
    /// dispatches on. Every message carries the taskId so the page can match it to the task it
    /// started.
    /// </summary>
    private void WireTaskRunner()
    {
        // Lets the runner ask, before capturing, whether the host, the mascot or the loop overlay
        // currently covers the capture region.
        _taskRunner.RegionBlocker = IsWindowOverRegion;
        // Each recognised text goes to the page first. A negative startSec means there is no
        // timestamp, so the field is left out: -1 sends no startSec, while 12.3456 is sent as
        // 12.35.
        _taskRunner.OnText += (taskId, text, startSec) =>
        {
            var msg = new JObject { ["type"] = "task.text", ["taskId"] = taskId, ["text"] = text };
            if (startSec >= 0) msg["startSec"] = Math.Round(startSec, 2);
            PostToJs(msg);

            GrabContext? grab;
            // Only the lookup is locked, and the grab is not removed here. Removal happens in
            // FinishGrab on done or error, which relies on GotText to know whether any text was
            // shown.
            lock (_grabLock) { _grabs.TryGetValue(taskId, out grab); }
            if (grab != null)
            {
                // 快速截图识别：结果放进浮窗 + 写进剪贴板（可在设置里关掉），不进聊天框
                grab.GotText = true;
                ShowGrabOverlay(grab, text);
            }
            else
            {
                // Text from tasks that are neither grabs nor the loop owning the overlay, such as
                // file tasks or loops shown in the main window, is dropped by AppendLoopLine and
                // reaches only the page.
                AppendLoopLine(taskId, text);
            }
        };
        _taskRunner.OnProgress += (taskId, current, total) =>
            PostToJs(new JObject { ["type"] = "task.progress", ["taskId"] = taskId, ["current"] = current, ["total"] = total });
        _taskRunner.OnNote += (taskId, note) =>
            PostToJs(new JObject { ["type"] = "task.note", ["taskId"] = taskId, ["note"] = note });
        // Per-item text in a batch always includes startSec rounded to two decimals. Unlike
        // OnText, there is no negative check here.
        _taskRunner.OnItemText += (taskId, index, text, startSec) =>
            PostToJs(new JObject { ["type"] = "task.text", ["taskId"] = taskId, ["itemIndex"] = index, ["text"] = text, ["startSec"] = Math.Round(startSec, 2) });
        // A null error is sent as an empty string, so the page always receives a string field.
        _taskRunner.OnItemState += (taskId, index, state, error) =>
            PostToJs(new JObject { ["type"] = "task.itemstate", ["taskId"] = taskId, ["index"] = index, ["state"] = state, ["error"] = error ?? "" });
        _taskRunner.OnItemProgress += (taskId, itemIndex, itemTotal, current, total) =>
            PostToJs(new JObject { ["type"] = "task.progress", ["taskId"] = taskId, ["itemIndex"] = itemIndex, ["itemTotal"] = itemTotal, ["current"] = current, ["total"] = total });
        // Frame file paths are turned into page-loadable URLs. Any path outside the temp frames
        // folder becomes an empty string in the array rather than being removed.
        _taskRunner.OnFramesReady += (taskId, framePaths) =>
            PostToJs(new JObject
            {
                ["type"] = "task.frames",
                ["taskId"] = taskId,
                ["frames"] = new JArray(framePaths.Select(FrameUrl).ToList())
            });
        _taskRunner.OnBatchItem += (taskId, item) =>
            PostToJs(new JObject
            {
                ["type"] = "task.item",
                ["taskId"] = taskId,
                ["index"] = item.Index,
                ["fileName"] = item.FileName,
                ["text"] = item.Text ?? "",
                ["error"] = item.Error ?? ""
            });
        // Every finished task calls both FinishGrab and FinishLoop, and each of them does nothing
        // unless the task is a pending grab or the current loop. A non-null reason selects the
        // auto-stop status text for the loop overlay; otherwise the plain stopped text is used.
        _taskRunner.OnDone += (taskId, cancelled, reason) =>
        {
            PostToJs(new JObject
            {
                ["type"] = "task.done",
                ["taskId"] = taskId,
                ["cancelled"] = cancelled,
                ["reason"] = reason
            });
            FinishGrab(taskId, errored: false);
            FinishLoop(taskId, reason != null ? "到点自动停" : "已停止");
        };
        // On error, a grab reveals the main window instead of showing the overlay, and a loop gets
        // the error status and also brings the main window back so the page can show the message.
        _taskRunner.OnError += (taskId, message) =>
        {
            PostToJs(new JObject { ["type"] = "task.error", ["taskId"] = taskId, ["message"] = message });
            FinishGrab(taskId, errored: true);
            FinishLoop(taskId, "出错", reveal: true);
        };
    }

    /// <summary>在 UI 线程执行（OCR/网络回调在线程池，弹窗必须回 UI 线程）。</summary>
    private void OnUi(Action action)
    {
        // Runs inline when already on the UI thread, keeping the caller's order. Otherwise it
        // queues with BeginInvoke and returns at once without waiting for the action.
        if (_webView.Dispatcher.CheckAccess()) action();
        else _webView.Dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// Removing the grab while returning it means only the first caller (FinishGrab or the
    /// start-failure path) handles a given grab; any later call gets null.
    /// </summary>
    private GrabContext? TakeGrab(string taskId)
    {
        if (string.IsNullOrEmpty(taskId)) return null;
        lock (_grabLock)
        {
            _grabs.TryGetValue(taskId, out var ctx);
            if (ctx != null) _grabs.Remove(taskId);
            return ctx;
        }
    }

    /// <summary>
    /// Settings are reloaded on every display so theme and auto-copy changes apply to the next grab
    /// without a restart. A null text shows the no-text hint and skips the table check. If building
    /// or showing the overlay throws, the main window is revealed so the result can still be seen
    /// in the page.
    /// </summary>
    private void ShowGrabOverlay(GrabContext grab, string? text)
    {
        grab.OverlayShown = true;
        OnUi(() =>
        {
            try
            {
                _overlay ??= new ResultOverlay { OnOpenMain = RevealHostWindow };
                var settings = SettingsStore.Load();
                _overlay.SetThemePreference(settings.Theme);
                _overlay.ShowNear(grab.Region, text, text != null && TableText.IsTable(text), settings.AutoCopyGrabbed);
            }
            catch (Exception)
            {
                RevealHostWindow();
            }
        });
    }

    // ---- 轮询（快捷截图）连续识别浮窗 ----

    private volatile string? _loopTaskId;

    /// <summary>
    /// _loopTaskId names the task that owns the loop overlay, which differs from _screenLoopId, the
    /// loop that is still running. _loopTaskId is set before the overlay opens so that
    /// AppendLoopLine already accepts this task's lines; if opening fails it is cleared, so later
    /// lines are dropped and the main window is shown instead.
    /// </summary>
    private void BeginLoopRun(string taskId, System.Drawing.Rectangle region, string? preset)
    {
        _loopTaskId = taskId;
        OnUi(() =>
        {
            try { EnsureLoopOverlay().BeginRun(region, preset); }
            catch (Exception)
            {
                _loopTaskId = null;
                RevealHostWindow();
            }
        });
    }

    /// <summary>
    /// Called by the host. It returns false when no loop is running or the overlay already follows
    /// it, and otherwise reopens the overlay with the saved region and preset and returns true.
    /// </summary>
    public bool AdoptRunningLoop()
    {
        // 循环还在跑但浮窗已不属于它时，把浮窗重新接到这个循环上
        var tid = _screenLoopId;
        if (string.IsNullOrEmpty(tid) || _loopTaskId == tid) return false;
        BeginLoopRun(tid, _screenLoopRegion, _screenLoopPreset);
        return true;
    }

    /// <summary>
    /// The ownership check runs twice. The first check avoids a dispatch for foreign tasks; the
    /// second runs on the UI thread because the loop may finish or the overlay may be closed
    /// between the two.
    /// </summary>
    private void AppendLoopLine(string taskId, string text)
    {
        if (_loopTaskId != taskId) return;
        OnUi(() =>
        {
            if (_loopTaskId != taskId || _loopOverlay == null) return;
            try { _loopOverlay.AppendLine(text); }
            catch (Exception) { }
        });
    }

    /// <summary>
    /// _screenLoopId is cleared even when the overlay no longer owns the loop, so AdoptRunningLoop
    /// cannot reattach to a finished task. Only the owning task then writes its final status to the
    /// overlay.
    /// </summary>
    private void FinishLoop(string taskId, string status, bool reveal = false)
    {
        if (_screenLoopId == taskId) _screenLoopId = null;
        if (_loopTaskId != taskId) return;
        _loopTaskId = null;
        OnUi(() =>
        {
            try { _loopOverlay?.FinishRun(status); }
            catch (Exception) { }
            if (reveal) RevealHostWindow();
        });
    }

    /// <summary>
    /// The overlay and its callbacks are built once. Stop reads _loopTaskId at click time, so it
    /// stops whichever loop owns the overlay then, not the one that existed when the overlay was
    /// created. The theme is reapplied on every call.
    /// </summary>
    private LoopOverlay EnsureLoopOverlay()
    {
        if (_loopOverlay == null)
        {
            _loopOverlay = new LoopOverlay
            {
                OnOpenMain = RevealHostWindow,
                OnHide = RestoreMascot,
                OnStop = () =>
                {
                    var tid = _loopTaskId;
                    if (!string.IsNullOrEmpty(tid)) _taskRunner.StopTask(tid);
                }
            };
        }
        _loopOverlay.SetThemePreference(SettingsStore.Load().Theme);
        return _loopOverlay;
    }

    /// <summary>取出待结束的"快速截图识别"任务并收尾：报错时把主窗口顶出来，否则无可见结果时补一次浮窗。</summary>
    private void FinishGrab(string taskId, bool errored)
    {
        var grab = TakeGrab(taskId);
        if (grab == null) return;
        if (errored) OnUi(RevealHostWindow);
        else if (!grab.GotText) ShowGrabOverlay(grab, null);   // 没识别到文字：浮窗里给提示，不顶出主窗口
        // The mascot is hidden during region selection, so it is put back whether the grab failed
        // or succeeded.
        RestoreMascot();
    }

    /// <summary>
    /// Detaches the loop overlay from its task without stopping the task. _screenLoopId is left
    /// set, so AdoptRunningLoop can attach the overlay to the still-running loop again. Both
    /// references are captured before dispatching so the UI action works on the same windows.
    /// </summary>
    public void CloseOverlay()
    {
        _loopTaskId = null;
        var overlay = _overlay;
        var loop = _loopOverlay;
        if (overlay == null && loop == null) return;
        OnUi(() =>
        {
            overlay?.Dismiss();
            loop?.Dismiss();
        });
    }

    /// <summary>图片文件路径 -> 浮窗/截图区显示用的虚拟 URL（melronix.frames.local 映射到临时目录）。</summary>
    private string FrameUrl(string filePath)
    {
        try
        {
            // Only files under the temp "veldarex_frames" folder are mapped. For example,
            // <temp>\veldarex_frames\abc\f1.png becomes the virtual host prefix followed by
            // abc/f1.png, with backslashes turned into forward slashes. Any other path, or any
            // exception, yields "".
            var root = Path.Combine(Path.GetTempPath(), "veldarex_frames");
            if (!filePath.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return "";
            var rel = filePath.Substring(root.Length).TrimStart('\\', '/').Replace('\\', '/');
            return "https://melronix.frames.local/" + rel;
        }
        catch { return ""; }
    }

    public void Shutdown()
    {
        // Waits at most 8000 ms for running tasks to stop.
        _taskRunner.StopAllAndWait(8000);
        _membershipRefreshTimer?.Dispose();
    }

    public void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // The page may post a JSON object or a string holding JSON. In the second case
            // WebMessageAsJson is a JSON string literal, so it is parsed a second time to reach
            // the object. A non-object payload fails the cast below and, like any other exception,
            // is swallowed, so a malformed message gets no reply.
            var token = JToken.Parse(e.WebMessageAsJson);

            if (token.Type == JTokenType.String)
                token = JToken.Parse(token.Value<string>()!);

            var msg = (JObject)token;
            var type = msg.Value<string>("type") ?? "";

            // Unknown types match no case and are ignored without a reply.
            switch (type)
            {
                case "app.ready":
                    HandleAppReady();
                    break;
                case "chat.send":
                    HandleChatSend(msg);
                    break;
                case "chat.cancel":
                    HandleChatCancel(msg);
                    break;
                case "session.list":
                    HandleSessionList();
                    break;
                case "session.get":
                    HandleSessionGet(msg);
                    break;
                case "session.save":
                    HandleSessionSave(msg);
                    break;
                case "session.delete":
                    HandleSessionDelete(msg);
                    break;
                case "session.rename":
                    HandleSessionRename(msg);
                    break;
                case "session.deleteMany":
                    HandleSessionDeleteMany(msg);
                    break;
                case "session.export":
                    HandleSessionExport(msg);
                    break;
                case "session.search":
                    HandleSessionSearch(msg);
                    break;
                case "auth.login":
                    HandleLogin();
                    break;
                case "auth.logout":
                    HandleLogout();
                    break;
                case "auth.pay":
                    HandlePay(msg);
                    break;
                case "profile.account":
                    HandleProfileAccount();
                    break;
                case "ai.quota":
                    HandleAiQuota();
                    break;
                case "task.file.pick":
                    HandleFilePick(msg);
                    break;
                case "task.clipboard.attach":
                    HandleClipboardAttach();
                    break;
                case "task.file.start":
                    HandleFileTaskStart(msg);
                    break;
                case "task.screen.start":
                    HandleScreenTaskStart(msg);
                    break;
                case "task.stop":
                    HandleTaskStop(msg);
                    break;
                case "task.video.region":
                    HandleVideoRegion(msg);
                    break;
                case "task.resample":
                    HandleResample(msg);
                    break;
                case "task.export":
                    HandleTaskExport(msg);
                    break;
                case "settings.get":
                    PostToJs(new JObject
                    {
                        ["type"] = "settings.current",
                        ["settings"] = JObject.FromObject(SettingsStore.Load()),
                        ["appVersion"] = UpdateChecker.GetCurrentVersion()
                    });
                    break;
                case "settings.save":
                    // A missing or null "settings" value saves nothing and sends no reply. Any
                    // theme other than light, dark or system is stored as light, so "blue" becomes
                    // "light".
                    var incoming = msg["settings"]?.ToObject<AppSettings>();
                    if (incoming == null) break;
                    if (incoming.Theme != "light" && incoming.Theme != "dark" && incoming.Theme != "system")
                        incoming.Theme = "light";
                    // Custom scenes are sanitized first because the card and chip lists are then
                    // sanitized against that cleaned list.
                    incoming.CustomScenes = SettingsStore.SanitizeScenes(incoming.CustomScenes);
                    incoming.CardScenes = SettingsStore.SanitizeCardScenes(incoming.CardScenes, incoming.CustomScenes);
                    incoming.ChipScenes = SettingsStore.SanitizeChipScenes(incoming.ChipScenes, incoming.CustomScenes);
                    // 版本跳过是内部状态、设置页不回传：沿用已存值，别被清掉
                    var previous = SettingsStore.Load();
                    if (string.IsNullOrEmpty(incoming.SkippedVersion))
                        incoming.SkippedVersion = previous.SkippedVersion;
                    // 小人坐标由拖动写入本地，设置页回传的 0,0 别覆盖（否则小人下次启动又"回左上角"）
                    incoming.MascotX = previous.MascotX;
                    incoming.MascotY = previous.MascotY;
                    SettingsStore.Save(incoming);
                    // Turning the mascot off hides it at once; turning it on does not show it
                    // here. The reply echoes the stored settings, so the page sees the corrected
                    // theme and the kept mascot position.
                    if (!incoming.MascotEnabled) OnUi(() => (HostWindow() as MainWindow)?.HideMascot());
                    PostToJs(new JObject { ["type"] = "settings.current", ["settings"] = JObject.FromObject(incoming), ["appVersion"] = UpdateChecker.GetCurrentVersion() });
                    break;
                case "update.check":
                    HandleUpdateCheck();
                    break;
                case "update.skip":
                    // A missing version is passed on as an empty string; no reply is sent for skip
                    // or open.
                    UpdateChecker.SkipVersion(msg.Value<string>("version") ?? "");
                    break;
                case "update.open":
                    UpdateChecker.OpenDownloadUrl(msg.Value<string>("url") ?? "");
                    break;
                case "window.minimize":
                    // The window is looked up from the WebView each time rather than cached, so a
                    // missing window is simply skipped.
                    var min = Window.GetWindow(_webView);
                    if (min != null) min.WindowState = WindowState.Minimized;
                    break;
                case "window.toggleMaximize":
                    ToggleMaximize();
                    break;
                case "window.startDrag":
                    StartDrag();
                    break;
                case "window.close":
                    CloseWindow();
                    break;
            }
        }
        catch (Exception)
        {
        }
    }

    private void HandleAppReady()
    {
        // The locally stored status is pushed first so the page can render at once; the network
        // refresh pushes again only if it succeeds.
        PushAuthStatus();
        // 会员数据只在联网成功时更新；这里 fire-and-forget 静默刷新，避免 UI 等待网络
        _ = RefreshMembershipAsync();
    }

    /// <summary>非阻塞地联网刷新会员，成功后把最新状态推给页面。</summary>
    private async Task RefreshMembershipAsync()
    {
        try
        {
            if (await MembershipService.RefreshOnceAsync())
                PushAuthStatus();
        }
        catch { }
    }

    /// <summary>
    /// 启动静默版本检查（不弹窗，页面收到 update.status 后自己弹顶部横幅）。
    /// </summary>
    public async void CheckUpdateOnStartup()
    {
        try
        {
            await Task.Delay(3000);
            var info = await UpdateChecker.CheckForUpdateAsync(false);
            if (info != null)
                PushUpdateAvailable(info);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>用户在设置页主动点检查更新。</summary>
    private async void HandleUpdateCheck()
    {
        try
        {
            var info = await UpdateChecker.CheckForUpdateAsync(checkNow: true);
            if (info != null)
            {
                PushUpdateAvailable(info);
                return;
            }
            PostToJs(new JObject { ["type"] = "update.status", ["available"] = false, ["current"] = UpdateChecker.GetCurrentVersion() });
        }
        catch (Exception ex)
        {
            PostToJs(new JObject { ["type"] = "update.status", ["available"] = false, ["error"] = ex.Message, ["current"] = UpdateChecker.GetCurrentVersion() });
        }
    }

    private void PushUpdateAvailable(VersionInfo info)
    {
        PostToJs(new JObject
        {
            ["type"] = "update.status",
            ["available"] = true,
            ["latest"] = info.Latest,
            ["current"] = UpdateChecker.GetCurrentVersion(),
            ["changelog"] = info.Changelog ?? "",
            ["download"] = info.Download ?? ""
        });
    }

    private void PushAuthStatus()
    {
        // Logged in means a stored login with a non-empty Openid. Membership comes from
        // CanUseFeatures, and the end date is sent as yyyy-MM-dd, or empty when there is no login
        // or the expiry is DateTime.MinValue.
        var login = LoginDataStore.GetLoginData();
        var loggedIn = login != null && !string.IsNullOrEmpty(login.Openid);
        var memberActive = login != null && login.CanUseFeatures;
        string endDate = "";
        if (login != null)
        {
            var end = login.MemberExpireTime;
            if (end != DateTime.MinValue) endDate = end.ToString("yyyy-MM-dd");
        }
        if (BypassAuth)
        {
            loggedIn = true;
            memberActive = true;
            // 预览模式：写死一个未来日期（一年后），比当前时间更早会被页面判没、压住功能界面
            endDate = DateTime.Now.AddYears(1).ToString("yyyy-MM-dd");
        }
        PostToJs(new JObject
        {
            ["type"] = "auth.status",
            ["loggedIn"] = loggedIn,
            ["nickname"] = login?.NickName ?? (BypassAuth ? "开发模式" : ""),
            ["avatar"] = login?.HeadImgUrl ?? "",
            ["memberActive"] = memberActive,
            ["endDate"] = endDate
        });
    }

    /// <summary>
    /// The account id is masked before it reaches the page.
    /// </summary>
    private void HandleProfileAccount()
    {
        PostToJs(new JObject
        {
            ["type"] = "profile.account",
            ["userId"] = MaskOpenid(LoginDataStore.GetLoginData()?.Openid)
        });
    }

    /// <summary>
    /// Ids longer than 8 characters keep only the first and last four: "abcdefghijkl" becomes
    /// "abcd…ijkl". Ids of 8 characters or fewer are returned unchanged, and null or empty gives
    /// "".
    /// </summary>
    private static string MaskOpenid(string? openid)
    {
        if (string.IsNullOrEmpty(openid)) return "";
        return openid.Length > 8 ? openid[..4] + "…" + openid[^4..] : openid;
    }

    private void HandleAiQuota()
    {
        // The query runs on a pool thread so the message handler returns at once; PostToJs brings
        // the reply back to the UI thread.
        _ = Task.Run(async () =>
        {
            var q = await AiQuotaService.QueryAsync();
            PostToJs(new JObject
            {
                ["type"] = "ai.quota",
                ["available"] = q.Available,
                ["remaining"] = q.Remaining,
                ["dailyLimit"] = q.DailyLimit
            });
        });
    }

    private void HandleLogin()
    {
        // BeginInvoke lets the message handler return before the modal login loop starts. After
        // the dialog closes, status is pushed, the heartbeat is started if needed and membership
        // is refreshed, whatever the dialog's result.
        _webView.Dispatcher.BeginInvoke(new Action(() =>
        {
            new WeChatLoginWindow { Owner = Window.GetWindow(_webView) }.ShowDialog();
            PushAuthStatus();
            HeartbeatService.StartIfNeeded();
            _ = RefreshMembershipAsync();
        }));
    }

    private void HandleLogout()
    {
        LoginDataStore.Logout();
        // The heartbeat is stopped after the stored login is cleared, and the page then receives a
        // logged-out status.
        HeartbeatService.Stop();
        PushAuthStatus();
    }

    private void HandlePay(JObject msg)
    {
        // A missing, zero or negative amount is rejected before any window opens. The membership
        // type defaults to the month label when the page does not send one.
        var amountFen = msg.Value<int?>("amount") ?? 0;
        var memberType = msg.Value<string>("memberType") ?? "月";
        if (amountFen <= 0)
        {
            PostToJs(new JObject { ["type"] = "auth.paid", ["ok"] = false, ["message"] = "套餐参数不合法" });
            return;
        }
        // Each outcome handled below posts exactly one auth.paid reply: not logged in, window
        // failure, bad end date, save failure, success, or not paid.
        _webView.Dispatcher.BeginInvoke(new Action(() =>
        {
            var login = LoginDataStore.GetLoginData();
            if (login == null || string.IsNullOrEmpty(login.Openid))
            {
                PostToJs(new JObject { ["type"] = "auth.paid", ["ok"] = false, ["message"] = "请先登录后再开通会员" });
                return;
            }
            var payWindow = new PayWindow(amountFen, login.Openid, memberType) { Owner = Window.GetWindow(_webView) };
            bool? paid;
            try
            {
                paid = payWindow.ShowDialog();
            }
            catch (Exception)
            {
                PostToJs(new JObject { ["type"] = "auth.paid", ["ok"] = false, ["message"] = "支付窗口打不开，请稍后再试" });
                return;
            }
            // Success needs both a true dialog result and a non-blank EndDate. The date must parse
            // before anything is written, but the original string is what gets stored, not a
            // reformatted one.
            if (paid == true && !string.IsNullOrWhiteSpace(payWindow.EndDate))
            {
                if (!DateTime.TryParse(payWindow.EndDate, out _))
                {
                    PostToJs(new JObject { ["type"] = "auth.paid", ["ok"] = false, ["message"] = "支付结果异常，未获取到有效到期时间" });
                    return;
                }
                // The day, month and year labels are mapped to stored type names; any other label
                // keeps the existing type.
                login.MemberTypeStr = memberType switch
                {
                    "天" => "day",
                    "月" => "month",
                    "年" => "year",
                    _ => login.MemberTypeStr
                };
                login.EndDateStr = payWindow.EndDate;
                login.MemberExpireTimeStr = payWindow.EndDate;
                login.IsLogin = true;
                // Status is pushed only after the save succeeds, so the page never shows a
                // membership that was not stored.
                if (!LoginDataStore.Save(login))
                {
                    PostToJs(new JObject { ["type"] = "auth.paid", ["ok"] = false, ["message"] = "支付已完成，但本地会员状态保存失败，请重启应用后重试或联系客服" });
                    return;
                }
                PushAuthStatus();
                PostToJs(new JObject { ["type"] = "auth.paid", ["ok"] = true, ["endDate"] = payWindow.EndDate });
                return;
            }
            // Any other dialog result is reported as cancelled, and the message tells a user
            // cancel apart from a payment that did not complete.
            PostToJs(new JObject
            {
                ["type"] = "auth.paid",
                ["ok"] = false,
                ["cancelled"] = true,
                ["message"] = payWindow.IsUserCancelled ? "已取消支付" : "支付未完成"
            });
        }));
    }

    private static bool BypassAuth => false;

    /// <summary>
    /// Checks run in order: a login with an Openid, then a membership sync that is not stale, then
    /// an active membership. The first failure sets its message and returns false; on success the
    /// message is null.
    /// </summary>
    private static bool IsMemberActive(out string? message)
    {
        if (BypassAuth)
        {
            message = null;
            return true;
        }
        var login = LoginDataStore.GetLoginData();
        if (login == null || string.IsNullOrEmpty(login.Openid))
        {
            message = "请先登录后使用本功能";
            return false;
        }
        if (login.IsSyncStale)
        {
            message = "会员状态未通过联网校验，请连网后重试";
            return false;
        }
        if (!login.IsMemberActive)
        {
            message = "会员未开通或已过期，请升级会员后使用";
            return false;
        }
        message = null;
        return true;
    }

    private void HandleChatSend(JObject msg)
    {
        // A missing requestId is replaced with a new GUID, and the missing-scene default is
        // "chat".
        var requestId = msg.Value<string>("requestId") ?? Guid.NewGuid().ToString("N");
        var text = msg.Value<string>("text") ?? "";
        var scene = msg.Value<string>("scene") ?? "chat";
        // The membership check comes before the empty-text check, so a non-member gets needAuth
        // even for an empty message.
        if (!IsMemberActive(out var authMessage))
        {
            PostToJs(new JObject { ["type"] = "chat.error", ["requestId"] = requestId, ["message"] = authMessage, ["needAuth"] = true });
            return;
        }
        var history = new List<ChatMessage>();
        // History entries missing a role default to "user", and missing content becomes an empty
        // string.
        if (msg["history"] is JArray historyArray)
        {
            foreach (var h in historyArray)
                history.Add(new ChatMessage { Role = h.Value<string>("role") ?? "user", Content = h.Value<string>("content") ?? "" });
        }
        if (string.IsNullOrWhiteSpace(text))
        {
            PostToJs(new JObject { ["type"] = "chat.error", ["requestId"] = requestId, ["message"] = "消息内容为空" });
            return;
        }
        var cts = new CancellationTokenSource();
        // Registered before the stream starts, so a chat.cancel that arrives right away still
        // finds the source. A repeated requestId replaces the earlier entry.
        _pendingRequests[requestId] = cts;
        // The scene prompt is read on the calling thread before the work moves to the pool.
        var scenePrompt = SettingsStore.CustomScenePrompt(scene);
        _ = Task.Run(async () =>
        {
            try
            {
                var login = LoginDataStore.GetLoginData();
                // The AI token is used when present; otherwise the Openid, and "" when neither
                // exists.
                var userToken = string.IsNullOrEmpty(login?.AiToken) ? login?.Openid ?? "" : login.AiToken;
                // Each streamed chunk is posted as its own chat.chunk. After the stream ends
                // normally, a single chat.done follows.
                await foreach (var chunk in _aiChat.ChatStreamAsync(text, scene, scenePrompt, userToken, history, cts.Token))
                {
                    PostToJs(new JObject { ["type"] = "chat.chunk", ["requestId"] = requestId, ["content"] = chunk });
                }
                PostToJs(new JObject { ["type"] = "chat.done", ["requestId"] = requestId });
            }
            catch (OperationCanceledException)
            {
                // Cancellation through HandleChatCancel ends in chat.done with cancelled set
                // rather than in an error.
                PostToJs(new JObject { ["type"] = "chat.done", ["requestId"] = requestId, ["cancelled"] = true });
            }
            catch (Exception ex)
            {
                // When the quota service recognises an exhausted-quota message, the page gets a
                // friendlier text and a quotaExhausted flag; other errors pass their message
                // through.
                var exhausted = AiQuotaService.IsQuotaExhausted(ex.Message);
                var error = new JObject
                {
                    ["type"] = "chat.error",
                    ["requestId"] = requestId,
                    ["message"] = exhausted ? AiQuotaService.FriendlyExhaustedMessage(ex.Message) : ex.Message
                };
                if (exhausted) error["quotaExhausted"] = true;
                PostToJs(error);
            }
            finally
            {
                // The entry is removed before the source is disposed, so HandleChatCancel cannot
                // find a source that has already been disposed once this runs.
                _pendingRequests.TryRemove(requestId, out _);
                cts.Dispose();
            }
        });
    }

    private void HandleChatCancel(JObject msg)
    {
        var requestId = msg.Value<string>("requestId") ?? "";
        // Unknown or finished request ids are ignored. Cancel ends the stream only if the stream
        // observes the token.
        if (_pendingRequests.TryGetValue(requestId, out var cts))
            cts.Cancel();
    }

    private void HandleSessionList()
    {
        // Sessions are sorted newest first by UpdatedAt, and a null title is replaced with the
        // default title text. Delete, rename and bulk delete all answer with this refreshed list.
        var sessions = SessionStore.LoadAll()
            .OrderByDescending(s => s.UpdatedAt)
            .Select(s => new JObject { ["id"] = s.Id, ["title"] = s.Title ?? "未命名会话", ["updatedAt"] = s.UpdatedAt })
            .ToList();
        PostToJs(new JObject { ["type"] = "session.list", ["sessions"] = new JArray(sessions) });
    }

    private void HandleSessionGet(JObject msg)
    {
        var session = SessionStore.GetById(msg.Value<string>("sessionId") ?? "");
        // An unknown id yields a reply whose session is null.
        PostToJs(new JObject { ["type"] = "session.detail", ["session"] = session == null ? null : JObject.FromObject(session) });
    }

    /// <summary>
    /// Sends no reply. A missing token, a missing id or a deserialization error silently drops the
    /// save.
    /// </summary>
    private void HandleSessionSave(JObject msg)
    {
        var token = msg["session"];
        if (token == null) return;
        try
        {
            var session = token.ToObject<Session>();
            if (session == null || string.IsNullOrEmpty(session.Id)) return;
            // A zero or negative UpdatedAt is stamped with the current Unix time in milliseconds,
            // so the session sorts as newest.
            if (session.UpdatedAt <= 0) session.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            SessionStore.Save(session);
        }
        catch (Exception) { }
    }

    private void HandleSessionDelete(JObject msg)
    {
        SessionStore.Delete(msg.Value<string>("sessionId") ?? "");
        HandleSessionList();
    }

    private void HandleSessionRename(JObject msg)
    {
        SessionStore.Rename(msg.Value<string>("sessionId") ?? "", msg.Value<string>("title") ?? "");
        HandleSessionList();
    }

    private void HandleSessionDeleteMany(JObject msg)
    {
        // The list is null when sessionIds is missing or not an array, and it is passed on that
        // way.
        var ids = (msg["sessionIds"] as JArray)?.Select(t => t.Value<string>()!).ToList();
        SessionStore.DeleteMany(ids);
        HandleSessionList();
    }

    /// <summary>
    /// Each path posts one session.exported that echoes the sessionId: needAuth, nothing to export,
    /// cancelled, the exception message, or ok with the saved path.
    /// </summary>
    private void HandleSessionExport(JObject msg)
    {
        var sessionId = msg.Value<string>("sessionId") ?? "";
        var result = new JObject { ["type"] = "session.exported", ["sessionId"] = sessionId };
        if (!IsMemberActive(out var authMessage))
        {
            result["ok"] = false;
            result["needAuth"] = true;
            result["message"] = authMessage;
            PostToJs(result);
            return;
        }
        var content = SessionStore.BuildExportText(sessionId);
        if (string.IsNullOrWhiteSpace(content))
        {
            result["ok"] = false;
            result["message"] = "这个会话里还没有可导出的内容";
            PostToJs(result);
            return;
        }
        try
        {
            var name = SessionStore.GetById(sessionId)?.Title;
            // With no title, the name becomes a timestamp default. Invalid file-name characters
            // are then replaced with '_', so "a/b:c" becomes "a_b_c".
            if (string.IsNullOrWhiteSpace(name))
                name = $"会话记录_{DateTime.Now:yyyyMMdd_HHmmss}";
            foreach (var c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "导出会话记录",
                FileName = name,
                Filter = "文本文件|*.txt",
                DefaultExt = "txt"
            };
            if (dialog.ShowDialog() != true)
            {
                result["ok"] = false;
                result["cancelled"] = true;
                PostToJs(result);
                return;
            }
            // Written as UTF-8 with a byte-order mark.
            File.WriteAllText(dialog.FileName, content, new UTF8Encoding(true));
            result["ok"] = true;
            result["path"] = dialog.FileName;
        }
        catch (Exception ex)
        {
            result["ok"] = false;
            result["message"] = ex.Message;
        }
        PostToJs(result);
    }

    private void HandleSessionSearch(JObject msg)
    {
        var query = msg.Value<string>("query") ?? "";
        var hits = SessionStore.Search(query, 50);
        PostToJs(new JObject
        {
            ["type"] = "session.search",
            ["query"] = query,
            ["hits"] = new JArray(hits.Select(h => JObject.FromObject(h)).ToList())
        });
    }

    /// <summary>
    /// The purpose is echoed back so the page knows what the pick was for. Paths that no longer
    /// exist are dropped, and a cancelled dialog still posts task.picked with an empty list.
    /// </summary>
    private void HandleFilePick(JObject request)
    {
        var purpose = request.Value<string>("purpose") ?? "";
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择图片或视频文件（图片、视频都可多选，两类不能混在一次里）",
            Multiselect = true,
            Filter = "图片/视频|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.tiff;*.mp4;*.avi;*.mkv;*.mov;*.flv;*.wmv;*.ts;*.m4v;*.webm|图片|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.tiff|视频|*.mp4;*.avi;*.mkv;*.mov;*.flv;*.wmv;*.ts;*.m4v;*.webm"
        };
        var files = dialog.ShowDialog() == true
            ? dialog.FileNames.Where(File.Exists).ToList()
            : new List<string>();
        var isAttach = purpose == "attach";
        var skipped = 0;
        // The mixed-type rule applies only when more than one file is picked and the purpose is
        // not "attach". For example, 3 PNG files and 2 MP4 files leave the 3 PNG files with
        // skipped set to 2.
        if (files.Count > 1 && !isAttach)
        {
            // 一次只能是一类：图片和视频混选时只保留图片，视频计入跳过数
            var images = files.Where(IsImageFile).ToList();
            var videos = files.Where(IsVideoFile).ToList();
            if (images.Count > 0 && videos.Count > 0)
            {
                skipped = videos.Count;
                files = images;
            }
            else if (images.Count == 0 && videos.Count == 0)
            {
                PostToJs(new JObject { ["type"] = "task.error", ["message"] = "选的文件里没有能识别的图片或视频" });
                return;
            }
        }
        if (files.Count > 1) SortByExplorerOrder(files);
        var picked = new JObject
        {
            ["type"] = "task.picked",
            ["purpose"] = purpose,
            ["filePaths"] = new JArray(files),
            ["skipped"] = skipped
        };
        // filePath is added only for a single file; multi-file picks rely on filePaths alone.
        if (files.Count == 1) picked["filePath"] = files[0];
        PostToJs(picked);
    }

    /// <summary>
    /// Extensions are lowercased before lookup, so ".PNG" matches ".png".
    /// </summary>
    private static bool IsImageFile(string path) =>
        RecognitionTaskRunner.ImageExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    private static bool IsVideoFile(string path) =>
        RecognitionTaskRunner.VideoExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    private static bool IsSupportedMedia(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return RecognitionTaskRunner.ImageExtensions.Contains(ext) || RecognitionTaskRunner.VideoExtensions.Contains(ext);
    }

    private void HandleClipboardAttach()
    {
        var files = new List<string>();
        var unsupported = 0;
        var error = "";
        // 剪贴板可能被别的程序短暂占用，失败时稍等再试一次
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                files.Clear();
                unsupported = 0;
                ReadClipboardInto(files, out unsupported);
                error = "";
            }
            catch (Exception ex)
            {
                error = ex.Message;
                Thread.Sleep(150);
                continue;
            }
            break;
        }
        if (error != "")
        {
            PostToJs(new JObject { ["type"] = "task.error", ["message"] = "读取剪贴板失败: " + error });
            return;
        }
        if (files.Count == 0)
        {
            // The message depends on whether unsupported files were found or the clipboard simply
            // held nothing usable.
            var message = unsupported > 0 ? "剪贴板里的文件格式不支持，请复制图片或视频文件" : "剪贴板里没有图片或视频";
            PostToJs(new JObject { ["type"] = "task.error", ["message"] = message });
            return;
        }
        if (files.Count > 1) SortByExplorerOrder(files);
        PostToJs(new JObject
        {
            ["type"] = "task.picked",
            ["purpose"] = "attach",
            ["filePaths"] = new JArray(files),
            ["skipped"] = 0
        });
    }

    /// <summary>
    /// A file list is read first: supported files are collected and the others counted. Any
    /// supported file ends the read. When only unsupported files were present, the bitmap is not
    /// checked, so the caller reports the format message. Otherwise a clipboard bitmap with a
    /// positive size is saved as a PNG in the temp paste folder.
    /// </summary>
    private static void ReadClipboardInto(List<string> files, out int unsupported)
    {
        unsupported = 0;
        if (System.Windows.Clipboard.ContainsFileDropList())
        {
            foreach (string path in System.Windows.Clipboard.GetFileDropList())
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) continue;
                if (IsSupportedMedia(path)) files.Add(path);
                else unsupported++;
            }
            if (files.Count > 0) return;
        }
        if (unsupported > 0) return;
        if (System.Windows.Clipboard.ContainsImage())
        {
            var image = System.Windows.Clipboard.GetImage();
            if (image != null && image.PixelWidth > 0 && image.PixelHeight > 0)
            {
                var dir = Path.Combine(Path.GetTempPath(), "veldarex_paste");
                Directory.CreateDirectory(dir);
                var path = NextPastePath(dir);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(image));
                using (var stream = File.Create(path))
                {
                    encoder.Save(stream);
                }
                files.Add(path);
            }
        }
    }

    private static string NextPastePath(string dir)
    {
        // Names use the time to the second, and a collision appends _2, _3 and so on; two pastes
        // at 14:30:15 give "-143015.png" and then "-143015_2.png" after the fixed prefix.
        var baseName = $"粘贴图片-{DateTime.Now:HHmmss}";
        var path = Path.Combine(dir, baseName + ".png");
        var n = 2;
        while (File.Exists(path))
        {
            path = Path.Combine(dir, $"{baseName}_{n}.png");
            n++;
        }
        return path;
    }

    private static void SortByExplorerOrder(List<string> files)
    {
        files.Sort((a, b) =>
        {
            // Files with equal names in different folders fall back to an ordinal comparison of
            // the full path, so the order does not depend on the input order.
            var c = StrCmpLogicalW(Path.GetFileName(a), Path.GetFileName(b));
            return c == 0 ? string.CompareOrdinal(a, b) : c;
        });
    }

    private static List<string> ReadFilePaths(JObject msg)
    {
        // A non-empty filePaths array wins and its blank entries are dropped, so an array of only
        // blanks yields an empty list without falling back to filePath.
        if (msg["filePaths"] is JArray arr && arr.Count > 0)
            return arr.Select(v => v.Value<string>() ?? "").Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        var single = msg.Value<string>("filePath");
        if (!string.IsNullOrWhiteSpace(single)) return new List<string> { single };
        return new List<string>();
    }

    private void HandleFileTaskStart(JObject msg)
    {
        // A missing taskId becomes a new GUID and a missing frameInterval becomes 1.0. Checks run
        // in order (membership, files, a running task), and each failure posts task.error with the
        // taskId.
        var taskId = msg.Value<string>("taskId") ?? Guid.NewGuid().ToString("N");
        var frameInterval = msg.Value<double?>("frameInterval") ?? 1.0;
        var files = ReadFilePaths(msg);
        var tableMode = SettingsStore.Load().TableMode;
        if (!IsMemberActive(out var authMessage))
        {
            PostToJs(new JObject { ["type"] = "task.error", ["taskId"] = taskId, ["message"] = authMessage, ["needAuth"] = true });
            return;
        }
        if (files.Count == 0)
        {
            PostToJs(new JObject { ["type"] = "task.error", ["taskId"] = taskId, ["message"] = "未指定文件" });
            return;
        }
        if (_taskRunner.HasRunningTask)
        {
            PostToJs(new JObject { ["type"] = "task.error", ["taskId"] = taskId, ["message"] = "已有识别任务正在运行，请先停止" });
            return;
        }
        // task.started goes out before the runner starts, so the page is ready before the task's
        // first events arrive.
        PostToJs(new JObject
        {
            ["type"] = "task.started",
            ["taskId"] = taskId,
            ["mode"] = "file",
            ["filePath"] = files[0],
            ["filePaths"] = new JArray(files)
        });
        // This is the list overload; StartFileTaskFromHost uses the single-path overload.
        _taskRunner.StartFileTask(taskId, files, frameInterval, tableMode);
    }

    /// <summary>
    /// Called by the host with one path. Its error replies carry no taskId because none exists yet,
    /// and it always uses a frame interval of 1.0.
    /// </summary>
    public void StartFileTaskFromHost(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath)) return;
        if (!IsMemberActive(out var authMessage))
        {
            PostToJs(new JObject { ["type"] = "task.error", ["message"] = authMessage, ["needAuth"] = true });
            return;
        }
        if (_taskRunner.HasRunningTask)
        {
            PostToJs(new JObject { ["type"] = "task.error", ["message"] = "已有识别任务正在运行，请先停止" });
            return;
        }
        var taskId = Guid.NewGuid().ToString("N");
        PostToJs(new JObject { ["type"] = "task.started", ["taskId"] = taskId, ["mode"] = "file", ["filePath"] = filePath });
        _taskRunner.StartFileTask(taskId, filePath, 1.0, SettingsStore.Load().TableMode);
    }

    private void HandleScreenTaskStart(JObject msg)
    {
        var taskId = msg.Value<string>("taskId") ?? Guid.NewGuid().ToString("N");
        // Defaults are a 1000 ms interval and a continuous loop rather than a single grab.
        var intervalMs = msg.Value<int?>("intervalMs") ?? 1000;
        StartScreenTask(taskId, intervalMs, msg.Value<bool?>("once") ?? false);
    }

    public void StartScreenTaskFromHost()
    {
        // Starts a continuous loop with the interval from settings.
        StartScreenTask(Guid.NewGuid().ToString("N"), SettingsStore.Load().ScreenIntervalMs, false);
    }

    public void StartGrabTaskFromHost()
    {
        // A one-shot grab. The interval is passed, but the runner is also told once, so the task
        // takes a single capture.
        StartScreenTask(Guid.NewGuid().ToString("N"), 1000, true);
    }

    private Window? HostWindow() => Window.GetWindow(_webView);

    /// <summary>
    /// The main window comes back through its tray restore; any other host window is just shown.
    /// </summary>
    private void RevealHostWindow()
    {
        if (HostWindow() is MainWindow main)
        {
            main.ShowFromTray();
            return;
        }
        HostWindow()?.Show();
    }

    /// <summary>识别区域是否被主窗口、小人或循环浮窗挡住（供截图线程调用，跨线程最多等 1 秒）。</summary>
    private bool IsWindowOverRegion(System.Drawing.Rectangle region)
    {
        var dispatcher = _webView.Dispatcher;
        try
        {
            if (dispatcher.CheckAccess()) return OverlapsHostWindow(region);
            // Off the UI thread the check is marshalled with a 1-second timeout. A non-bool result
            // counts as not blocked, and an exception returns the last recorded result.
            var result = dispatcher.Invoke(new Func<bool>(() => OverlapsHostWindow(region)), TimeSpan.FromSeconds(1));
            return result is bool blocked && blocked;
        }
        catch (Exception)
        {
            return _hostBlocked;
        }
    }

    /// <summary>
    /// The host counts only when visible and not minimized. The mascot is checked only if the host
    /// did not already block. The loop overlay is always checked because its own blocked state is
    /// pushed to it through SetBlocked even when something else blocks. The combined result is
    /// stored in _hostBlocked for the fallback.
    /// </summary>
    private bool OverlapsHostWindow(System.Drawing.Rectangle region)
    {
        var blocked = false;
        var host = HostWindow();
        if (host != null && host.IsVisible && host.WindowState != WindowState.Minimized)
        {
            var hwnd = new WindowInteropHelper(host).Handle;
            if (hwnd != IntPtr.Zero && GetWindowRect(hwnd, out var rect))
                blocked = Overlaps(new System.Drawing.Rectangle(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top), region);
        }
        if (!blocked && host is MainWindow main)
        {
            var mascot = main.MascotScreenRect();
            if (mascot.HasValue) blocked = Overlaps(mascot.Value, region);
        }
        var loopRect = _loopOverlay?.ScreenRectIfVisible();
        var loopBlocked = loopRect.HasValue && Overlaps(loopRect.Value, region);
        if (loopBlocked) blocked = true;
        _loopOverlay?.SetBlocked(loopBlocked);
        _hostBlocked = blocked;
        return blocked;
    }

    /// <summary>
    /// Strict comparisons mean rectangles that only share an edge do not overlap: a spanning x 0 to
    /// 100 and b starting at x 100 give false.
    /// </summary>
    private static bool Overlaps(System.Drawing.Rectangle a, System.Drawing.Rectangle b) =>
        a.Left < b.Right && a.Right > b.Left && a.Top < b.Bottom && a.Bottom > b.Top;

    private void RestoreMascot()
    {
        OnUi(() => (HostWindow() as MainWindow)?.RestoreMascotIfWindowAway());
    }

    /// <summary>
    /// Checks membership, then whether something is already running. CompareExchange takes the
    /// selection flag atomically, so a second hotkey press during selection is rejected. Every
    /// rejection reveals the main window so the error can be seen.
    /// </summary>
    private void StartScreenTask(string taskId, int intervalMs, bool once = false)
    {
        if (!IsMemberActive(out var authMessage))
        {
            RevealHostWindow();
            PostToJs(new JObject { ["type"] = "task.error", ["taskId"] = taskId, ["message"] = authMessage, ["needAuth"] = true });
            return;
        }
        // When a task is already running, the || short-circuits and the flag is never taken, so
        // there is nothing to release on that path.
        if (_taskRunner.HasRunningTask || Interlocked.CompareExchange(ref _screenSelecting, 1, 0) != 0)
        {
            RevealHostWindow();
            PostToJs(new JObject { ["type"] = "task.error", ["taskId"] = taskId, ["message"] = "已有识别任务正在运行，请先停止" });
            return;
        }
        // Region selection shows windows, so it must run on the UI thread.
        if (_webView.Dispatcher.CheckAccess()) SelectRegionAndStart();
        else _webView.Dispatcher.BeginInvoke(new Action(SelectRegionAndStart));

        async void SelectRegionAndStart()
        {
            var host = HostWindow();
            var main = host as MainWindow;
            var hidHost = false;
            // Whether the host was in view is captured before hiding it; this later decides
            // whether loop results go to the overlay or the main window.
            var hostWasShown = host != null && host.IsVisible && host.WindowState != WindowState.Minimized;
            try
            {
                try
                {
                    // 先把主窗口藏起来，别让它出现在选区截图里
                    if (host != null && host.IsVisible)
                    {
                        host.Hide();
                        hidHost = true;
                        // The short delay gives the hide time to take effect before the selector
                        // opens.
                        await Task.Delay(160);
                    }
                    main?.HideMascot();
                    var settings = SettingsStore.Load();
                    // One-shot grabs start without a preset, while loops start from the saved
                    // screen preset.
                    var selector = new RegionSelector(once ? null : settings.ScreenPreset);
                    var confirmed = selector.ShowDialog();
                    var region = selector.SelectedRegion;
                    var preset = selector.SelectedPreset;
                    // On cancel or an empty region, the host comes back only if this method hid
                    // it.
                    if (confirmed != true || region.IsEmpty)
                    {
                        if (hidHost) RevealHostWindow();
                        main?.RestoreMascotIfWindowAway();
                        PostToJs(new JObject { ["type"] = "task.error", ["taskId"] = taskId, ["message"] = "未选择识别区域" });
                        return;
                    }
                    if (once)
                    {
                        // The grab is registered before the runner starts, so the first OnText
                        // already finds it.
                        lock (_grabLock) { _grabs[taskId] = new GrabContext { Region = region }; }
                    }
                    PostToJs(new JObject
                    {
                        ["type"] = "task.started",
                        ["taskId"] = taskId,
                        ["mode"] = "screen",
                        ["once"] = once,
                        ["preset"] = preset
                    });
                    // Table mode applies only to one-shot grabs. Auto-stop is 0 for grabs and the
                    // configured minutes for loops.
                    _taskRunner.StartScreenTask(taskId, region, intervalMs, once, once && settings.TableMode, preset, once ? 0 : settings.ScreenAutoStopMin);
                    if (once) return;
                    // The loop's region, preset and id are kept so AdoptRunningLoop can reopen the
                    // overlay later.
                    _screenLoopRegion = region;
                    _screenLoopPreset = preset;
                    _screenLoopId = taskId;
                    // 主窗口原本不在前台：结果走循环浮窗；否则把主窗口放回来显示结果
                    if (!hostWasShown)
                    {
                        BeginLoopRun(taskId, region, preset);
                        return;
                    }
                    await Task.Delay(260);
                    RevealHostWindow();
                }
                catch (Exception ex)
                {
                    // Drops the grab registered above, so a failed start leaves no stale entry for
                    // FinishGrab.
                    TakeGrab(taskId);
                    if (hidHost) RevealHostWindow();
                    main?.RestoreMascotIfWindowAway();
                    PostToJs(new JObject { ["type"] = "task.error", ["taskId"] = taskId, ["message"] = "启动屏幕识别失败：" + ex.Message });
                }
            }
            finally
            {
                // Releases the selection flag on every exit, including cancel and failure.
                Interlocked.Exchange(ref _screenSelecting, 0);
            }
        }
    }

    private void HandleTaskStop(JObject msg)
    {
        // A missing taskId is ignored, and nothing is reported back.
        var taskId = msg.Value<string>("taskId") ?? "";
        if (string.IsNullOrEmpty(taskId)) return;
        _taskRunner.StopTask(taskId);
    }

    private void HandleVideoRegion(JObject msg)
    {
        var taskId = msg.Value<string>("taskId") ?? "";
        if (string.IsNullOrEmpty(taskId)) return;
        // Values are fractions of the frame, and missing ones default to the whole frame. For
        // example, x 0.8 with w 0.5 clamps w to 0.2, and w 0 is raised to the 0.01 minimum.
        var x = msg.Value<float?>("x") ?? 0f;
        var y = msg.Value<float?>("y") ?? 0f;
        var w = msg.Value<float?>("w") ?? 1f;
        var h = msg.Value<float?>("h") ?? 1f;
        x = Math.Max(0f, Math.Min(1f, x));
        y = Math.Max(0f, Math.Min(1f, y));
        w = Math.Max(0.01f, Math.Min(1f - x, w));
        h = Math.Max(0.01f, Math.Min(1f - y, h));
        _taskRunner.SetVideoRegion(taskId, x, y, w, h);
    }

    private void HandleResample(JObject msg)
    {
        var taskId = msg.Value<string>("taskId") ?? "";
        if (string.IsNullOrEmpty(taskId)) return;
        // Only a non-empty taskId is passed on; there is no reply here, and results come back
        // through the runner's events.
        _taskRunner.ResampleFrames(taskId);
    }

    private void HandleTaskExport(JObject msg)
    {
        var taskId = msg.Value<string>("taskId") ?? "";
        var text = msg.Value<string>("text") ?? "";
        var fileName = msg.Value<string>("fileName") ?? "";
        // The format is lowercased, so "SRT" counts as srt. Anything other than srt or csv is
        // exported as plain text.
        var format = (msg.Value<string>("format") ?? "txt").ToLowerInvariant();
        var label = (msg.Value<string>("label") ?? "").Trim();
        var isSrt = format == "srt";
        var isCsv = format == "csv";
        if (!IsMemberActive(out var authMessage))
        {
            PostToJs(new JObject { ["type"] = "task.exported", ["taskId"] = taskId, ["ok"] = false, ["needAuth"] = true, ["message"] = authMessage });
            return;
        }
        if (string.IsNullOrWhiteSpace(text))
        {
            PostToJs(new JObject { ["type"] = "task.exported", ["taskId"] = taskId, ["ok"] = false, ["message"] = "没有可导出的内容" });
            return;
        }
        try
        {
            // For csv, the text is converted to comma-separated rows before naming and saving; srt
            // and txt text is written as received.
            if (isCsv) text = TableText.ToDelimited(text, ',');
            var suffix = isSrt ? "_字幕" : isCsv ? "_表格" : "_识别结果";
            var defaultLabel = isSrt ? "字幕" : isCsv ? "表格" : string.IsNullOrEmpty(label) ? "识别结果" : label;
            // With a source file name, its stem gets a format suffix, so "clip.mp4" exported as
            // srt becomes "clip" plus the subtitle suffix. Without one, a label plus a timestamp
            // is used, and the page's label only applies to plain-text exports.
            var name = string.IsNullOrWhiteSpace(fileName)
                ? $"{defaultLabel}_{DateTime.Now:yyyyMMdd_HHmmss}"
                : Path.GetFileNameWithoutExtension(fileName) + suffix;
            foreach (var c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = isSrt ? "导出字幕文件" : isCsv ? "导出表格" : "导出识别结果",
                FileName = name,
                Filter = isSrt ? "SRT 字幕|*.srt" : isCsv ? "CSV 表格|*.csv" : "文本文件|*.txt",
                DefaultExt = isSrt ? "srt" : isCsv ? "csv" : "txt"
            };
            if (dialog.ShowDialog() != true)
            {
                PostToJs(new JObject { ["type"] = "task.exported", ["taskId"] = taskId, ["ok"] = false, ["cancelled"] = true });
                return;
            }
            // Written as UTF-8 with a byte-order mark; one task.exported reply follows for every
            // outcome.
            File.WriteAllText(dialog.FileName, text, new UTF8Encoding(true));
            PostToJs(new JObject { ["type"] = "task.exported", ["taskId"] = taskId, ["ok"] = true, ["path"] = dialog.FileName });
        }
        catch (Exception ex)
        {
            PostToJs(new JObject { ["type"] = "task.exported", ["taskId"] = taskId, ["ok"] = false, ["message"] = ex.Message });
        }
    }

    private void ToggleMaximize()
    {
        var win = Window.GetWindow(_webView);
        if (win == null) return;
        win.WindowState = win.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    /// <summary>
    /// Skipped while maximized. Otherwise capture is released so the drag message is not swallowed
    /// by the page's mouse capture.
    /// </summary>
    private void StartDrag()
    {
        var win = Window.GetWindow(_webView);
        if (win == null) return;
        if (win.WindowState == WindowState.Maximized) return;
        try
        {
            var hwnd = new WindowInteropHelper(win).Handle;
            ReleaseCapture();
            SendMessage(hwnd, WM_NCLBUTTONDOWN, HTCAPTION, IntPtr.Zero);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Closing is queued on the dispatcher. If there is no window the application shuts down, and
    /// if closing throws, shutdown and then a process exit are tried in turn.
    /// </summary>
    private void CloseWindow()
    {
        _webView.Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                var win = Window.GetWindow(_webView);
                if (win != null) win.Close();
                else System.Windows.Application.Current?.Shutdown();
            }
            catch
            {
                try { System.Windows.Application.Current?.Shutdown(); }
                catch { Environment.Exit(0); }
            }
        }));
    }

    /// <summary>
    /// Called by the host so the page can update its maximize button.
    /// </summary>
    public void NotifyWindowState(bool maximized)
    {
        PostToJs(new JObject { ["type"] = "window.state", ["maximized"] = maximized });
    }

    /// <summary>
    /// Serialized compactly at send time on the UI thread. Nothing is sent while CoreWebView2 is
    /// null, and send errors are swallowed.
    /// </summary>
    private void PostToJs(JObject payload)
    {
        Action post = () =>
        {
            try
            {
                _webView.CoreWebView2?.PostWebMessageAsJson(payload.ToString(Formatting.None));
            }
            catch (Exception) { }
        };
        if (_webView.Dispatcher.CheckAccess()) post();
        else _webView.Dispatcher.BeginInvoke(post);
    }

    /// <summary>
    /// State for one pending one-shot grab: the region places the overlay, and GotText tells
    /// FinishGrab whether the no-text hint is needed.
    /// </summary>
    private class GrabContext
    {
        public System.Drawing.Rectangle Region;
        public bool GotText;
        public bool OverlayShown;
    }

    /// <summary>
    /// Matches the field order of the Win32 RECT that GetWindowRect fills; the width is Right minus
    /// Left and the height is Bottom minus Top.
    /// </summary>
    private struct WinRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
