/*
 * The small topmost window that shows a one-shot screen grab's text next to the grabbed region.
 * Table text is laid out as a grid of cells. With auto-copy on, the text also goes to the
 * clipboard. Closing only hides it, because the host reuses one instance for every grab.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using VeldaRex.Core;

namespace VeldaRex
{
    public partial class ResultOverlay : Window
    {
        private string _text = "";

        /// <summary>「打开主窗口」按钮的回调</summary>
        public Action? OnOpenMain { get; set; }

        public ResultOverlay()
        {
            InitializeComponent();
        }

        public void SetThemePreference(string theme) => DialogTheme.Apply(this, theme);

        /// <summary>null 文本表示没识别到文字，只给提示，不复制。</summary>
        public void ShowNear(System.Drawing.Rectangle region, string? text, bool isTable, bool autoCopy)
        {
            _text = text ?? "";
            var rows = isTable ? TableText.Parse(text) : null;
            txtResult.Text = text ?? "没有识别到文字";
            txtResult.Visibility = rows == null ? Visibility.Visible : Visibility.Collapsed;
            tableGrid.Visibility = rows == null ? Visibility.Collapsed : Visibility.Visible;
            if (rows != null) FillTable(rows);
            var copied = autoCopy && text != null && TryCopy();
            txtTitle.Text = copied ? "识别结果（已复制）" : "识别结果";
            ScreenPixels.PlaceNear(this, region);
        }

        public void Dismiss() => Hide();

        private void FillTable(List<List<string>> rows)
        {
            tableGrid.Children.Clear();
            tableGrid.RowDefinitions.Clear();
            tableGrid.ColumnDefinitions.Clear();
            var columns = rows.Max(r => r.Count);
            for (var c = 0; c < columns; c++) tableGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            for (var r = 0; r < rows.Count; r++)
            {
                tableGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                for (var c = 0; c < rows[r].Count; c++)
                {
                    var cell = new Border
                    {
                        BorderBrush = DialogTheme.Brush("#9E9E9E"),
                        BorderThickness = new Thickness(0.5),
                        Padding = new Thickness(6, 2, 6, 2),
                        Child = new TextBlock { Text = rows[r][c], FontWeight = r == 0 ? FontWeights.SemiBold : FontWeights.Normal }
                    };
                    Grid.SetRow(cell, r);
                    Grid.SetColumn(cell, c);
                    tableGrid.Children.Add(cell);
                }
            }
        }

        private bool TryCopy()
        {
            try
            {
                Clipboard.SetText(_text);
                return true;
            }
            catch (Exception)
            {
                // 剪贴板被别的程序占用时只是不复制
                return false;
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }

        private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => DragMove();

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Hide();

        private void BtnCopy_Click(object sender, RoutedEventArgs e)
        {
            if (_text.Length > 0 && TryCopy()) txtTitle.Text = "识别结果（已复制）";
        }

        private void BtnOpenMain_Click(object sender, RoutedEventArgs e)
        {
            Hide();
            OnOpenMain?.Invoke();
        }
    }
}
