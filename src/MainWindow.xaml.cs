/*
 * The borderless main window. It hosts the WebView2 page that JsBridge talks to, maps the page's
 * folder and the frames folder to their virtual hosts, and joins the host-side parts: the
 * Ctrl+Alt+A hotkey starts a screen grab, a file dropped on the page starts a file task, and
 * minimising with MinimizeToTray set hides the window behind a tray icon. While the window is
 * away the floating mascot (MascotEnabled) stays on screen; dragging it saves its place and a
 * click brings the window back. Closing the window ends the program and stops running tasks.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using VeldaRex.Host;
using VeldaRex.Services;

namespace VeldaRex
{
    public partial class MainWindow : Window
    {
        private const string PageHost = "veldarex.app";
        private const string FramesHost = "melronix.frames.local";

        private readonly JsBridge _bridge;
        private GlobalHotkey? _hotkey;
        private System.Windows.Forms.NotifyIcon? _tray;
        private Window? _mascot;
        private bool _updateChecked;

        public MainWindow()
        {
            InitializeComponent();
            DialogTheme.Apply(this, SettingsStore.Load().Theme);
            _bridge = new JsBridge(webView);
            SourceInitialized += (_, _) => _hotkey = new GlobalHotkey(this, _bridge.StartGrabTaskFromHost);
            Loaded += MainWindow_Loaded;
            StateChanged += MainWindow_StateChanged;
            Closed += MainWindow_Closed;
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                await webView.EnsureCoreWebView2Async(await App.GetWebViewEnvironmentAsync());
                var core = webView.CoreWebView2;
                var frames = Path.Combine(Path.GetTempPath(), "veldarex_frames");
                Directory.CreateDirectory(frames);
                core.SetVirtualHostNameToFolderMapping(PageHost, Path.Combine(AppContext.BaseDirectory, "web"), CoreWebView2HostResourceAccessKind.Allow);
                core.SetVirtualHostNameToFolderMapping(FramesHost, frames, CoreWebView2HostResourceAccessKind.Allow);
                core.WebMessageReceived += _bridge.OnWebMessageReceived;
                core.WebMessageReceived += OnFilesDropped;
                core.NavigationCompleted += (_, args) =>
                {
                    if (!args.IsSuccess || _updateChecked) return;
                    _updateChecked = true;
                    _bridge.CheckUpdateOnStartup();
                };
                core.Navigate($"https://{PageHost}/index.html");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"页面加载失败：{ex.Message}\n\n请确认已安装 WebView2 运行时。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>页面把拖进来的文件随消息一起发来；取第一个交给文件识别。</summary>
        private void OnFilesDropped(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            var file = e.AdditionalObjects?.OfType<CoreWebView2File>().FirstOrDefault();
            if (file != null) _bridge.StartFileTaskFromHost(file.Path);
        }

        /// <summary>
        /// While the window is away a running loop moves to the loop overlay (AdoptRunningLoop) and
        /// the mascot comes back.
        /// </summary>
        private void MainWindow_StateChanged(object? sender, EventArgs e)
        {
            _bridge.NotifyWindowState(WindowState == WindowState.Maximized);
            if (WindowState != WindowState.Minimized) return;
            if (SettingsStore.Load().MinimizeToTray)
            {
                EnsureTray();
                Hide();
            }
            _bridge.AdoptRunningLoop();
            RestoreMascotIfWindowAway();
        }

        private void MainWindow_Closed(object? sender, EventArgs e)
        {
            _bridge.Shutdown();
            _hotkey?.Dispose();
            _tray?.Dispose();
            _mascot?.Close();
        }

        /// <summary>把主窗口从托盘、最小化或隐藏中放回前台；结果改回主窗口显示，浮窗收起。</summary>
        public void ShowFromTray()
        {
            Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
            HideMascot();
            _bridge.CloseOverlay();
        }

        private void EnsureTray()
        {
            if (_tray != null) return;
            var menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add("打开主窗口", null, (_, _) => ShowFromTray());
            menu.Items.Add($"截图识别（{GlobalHotkey.ShortcutText}）", null, (_, _) => _bridge.StartGrabTaskFromHost());
            menu.Items.Add("屏幕连续识别", null, (_, _) => _bridge.StartScreenTaskFromHost());
            menu.Items.Add("退出", null, (_, _) => Close());
            _tray = new System.Windows.Forms.NotifyIcon
            {
                Icon = System.Drawing.SystemIcons.Application,
                Text = "VeldaRex",
                ContextMenuStrip = menu,
                Visible = true
            };
            _tray.DoubleClick += (_, _) => ShowFromTray();
        }

        // ---- 悬浮小人 ----

        public void HideMascot() => _mascot?.Hide();

        /// <summary>主窗口不在屏幕上且设置里开着小人时，把小人显示出来。</summary>
        public void RestoreMascotIfWindowAway()
        {
            if (IsVisible && WindowState != WindowState.Minimized) return;
            if (!SettingsStore.Load().MascotEnabled) return;
            EnsureMascot().Show();
        }

        public System.Drawing.Rectangle? MascotScreenRect() =>
            _mascot != null && _mascot.IsVisible ? ScreenPixels.Of(_mascot) : null;

        private Window EnsureMascot()
        {
            if (_mascot != null) return _mascot;
            var settings = SettingsStore.Load();
            var area = SystemParameters.WorkArea;
            _mascot = new Window
            {
                Width = 64,
                Height = 64,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                Topmost = true,
                ShowInTaskbar = false,
                ShowActivated = false,
                Cursor = Cursors.Hand,
                ToolTip = "点击打开主窗口，拖动可换位置",
                Left = settings.MascotX >= 0 ? settings.MascotX : area.Right - 96,
                Top = settings.MascotY >= 0 ? settings.MascotY : area.Bottom - 96,
                Content = new Border
                {
                    CornerRadius = new CornerRadius(32),
                    Background = DialogTheme.Brush("#1E88E5"),
                    Child = new TextBlock
                    {
                        Text = "识",
                        FontSize = 28,
                        Foreground = Brushes.White,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                }
            };
            _mascot.MouseLeftButtonDown += Mascot_MouseDown;
            _mascot.Closed += (_, _) => _mascot = null;
            return _mascot;
        }

        /// <summary>拖动小人时保存新位置；几乎没动就当点击，打开主窗口。</summary>
        private void Mascot_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var mascot = (Window)sender;
            var left = mascot.Left;
            var top = mascot.Top;
            mascot.DragMove();
            if (Math.Abs(mascot.Left - left) < 3 && Math.Abs(mascot.Top - top) < 3)
            {
                ShowFromTray();
                return;
            }
            var settings = SettingsStore.Load();
            settings.MascotX = (int)mascot.Left;
            settings.MascotY = (int)mascot.Top;
            SettingsStore.Save(settings);
        }
    }
}
