/*
 * The topmost panel that follows a continuous screen loop while the main window is away: each
 * recognised line is appended, the status shows whether the loop is running or how it ended, and
 * a hint appears while the panel itself covers the capture region. Its buttons stop the loop,
 * open the main window, or hide the panel and leave the loop running. Closing only hides it,
 * because the host reuses one instance.
 */
using System.ComponentModel;
using System.Windows;
using VeldaRex.Core;

namespace VeldaRex
{
    public partial class LoopOverlay : Window
    {
        public Action? OnOpenMain { get; set; }
        public Action? OnHide { get; set; }
        public Action? OnStop { get; set; }

        public LoopOverlay()
        {
            InitializeComponent();
        }

        public void SetThemePreference(string theme) => DialogTheme.Apply(this, theme);

        public void BeginRun(System.Drawing.Rectangle region, string? preset)
        {
            var key = ScreenPresets.Normalize(preset);
            txtTitle.Text = "屏幕连续识别 · " + ScreenPresets.All.First(p => p.Key == key).Label;
            txtStatus.Text = "识别中…";
            txtLines.Clear();
            txtBlocked.Visibility = Visibility.Collapsed;
            btnStop.IsEnabled = true;
            ScreenPixels.PlaceNear(this, region);
        }

        public void AppendLine(string text)
        {
            if (txtLines.Text.Length > 0) txtLines.AppendText(Environment.NewLine);
            txtLines.AppendText(text);
            txtLines.ScrollToEnd();
        }

        public void FinishRun(string status)
        {
            txtStatus.Text = status;
            txtBlocked.Visibility = Visibility.Collapsed;
            btnStop.IsEnabled = false;
        }

        public void Dismiss() => Hide();

        public void SetBlocked(bool blocked) =>
            txtBlocked.Visibility = blocked ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>浮窗在屏幕上时返回它的像素矩形，否则 null。</summary>
        public System.Drawing.Rectangle? ScreenRectIfVisible() =>
            IsVisible && WindowState != WindowState.Minimized ? ScreenPixels.Of(this) : null;

        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            HidePanel();
        }

        private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => DragMove();

        private void BtnStop_Click(object sender, RoutedEventArgs e) => OnStop?.Invoke();

        private void BtnOpenMain_Click(object sender, RoutedEventArgs e) => OnOpenMain?.Invoke();

        private void BtnHide_Click(object sender, RoutedEventArgs e) => HidePanel();

        /// <summary>收起浮窗，循环照跑</summary>
        private void HidePanel()
        {
            Hide();
            OnHide?.Invoke();
        }
    }
}
