/*
 * A dimmed window over the whole virtual screen on which the user drags the area to recognise.
 * The chosen rectangle is returned in screen pixels. For a continuous loop the user also picks
 * one of the screen presets; a one-shot grab is opened without a preset and shows no choice.
 * Esc cancels with DialogResult false; a drag too small to hold text is ignored.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using VeldaRex.Core;

namespace VeldaRex
{
    public partial class RegionSelector : Window
    {
        private Point _start;

        /// <summary>屏幕像素坐标的选区；取消时为空</summary>
        public System.Drawing.Rectangle SelectedRegion { get; private set; }

        /// <summary>选中的预设 key；打开时没给预设则为 null</summary>
        public string? SelectedPreset { get; private set; }

        public RegionSelector(string? preset)
        {
            InitializeComponent();
            Left = SystemParameters.VirtualScreenLeft;
            Top = SystemParameters.VirtualScreenTop;
            Width = SystemParameters.VirtualScreenWidth;
            Height = SystemParameters.VirtualScreenHeight;
            SelectedPreset = preset == null ? null : ScreenPresets.Normalize(preset);
            if (SelectedPreset == null)
            {
                lblPreset.Visibility = Visibility.Collapsed;
                cmbPreset.Visibility = Visibility.Collapsed;
            }
            else
            {
                cmbPreset.ItemsSource = ScreenPresets.All.Select(p => new { p.Key, p.Label }).ToList();
                cmbPreset.SelectedValue = SelectedPreset;
            }
            Loaded += (_, _) => Activate();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) DialogResult = false;
        }

        private void Canvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _start = e.GetPosition(canvas);
            canvas.CaptureMouse();
            UpdateSelection(_start);
            selection.Visibility = Visibility.Visible;
        }

        private void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (canvas.IsMouseCaptured) UpdateSelection(e.GetPosition(canvas));
        }

        private void Canvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!canvas.IsMouseCaptured) return;
            canvas.ReleaseMouseCapture();
            var rect = new Rect(_start, e.GetPosition(canvas));
            var dpi = VisualTreeHelper.GetDpi(this);
            var region = new System.Drawing.Rectangle(
                (int)Math.Round((Left + rect.X) * dpi.DpiScaleX), (int)Math.Round((Top + rect.Y) * dpi.DpiScaleY),
                (int)Math.Round(rect.Width * dpi.DpiScaleX), (int)Math.Round(rect.Height * dpi.DpiScaleY));
            // 太小的框装不下文字，当作误点
            if (region.Width < 8 || region.Height < 8)
            {
                selection.Visibility = Visibility.Collapsed;
                return;
            }
            SelectedRegion = region;
            if (SelectedPreset != null) SelectedPreset = cmbPreset.SelectedValue as string ?? SelectedPreset;
            DialogResult = true;
        }

        private void UpdateSelection(Point current)
        {
            var rect = new Rect(_start, current);
            Canvas.SetLeft(selection, rect.X);
            Canvas.SetTop(selection, rect.Y);
            selection.Width = rect.Width;
            selection.Height = rect.Height;
        }
    }
}
