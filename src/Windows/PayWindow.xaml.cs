/*
 * STAND-IN for the payment window. The payment service is outside this project and is not rebuilt
 * here. This window only shows the amount and always answers unpaid: ShowDialog returns false,
 * EndDate stays empty, and IsUserCancelled is true once the user closes it. Nothing here can mark
 * a member as paid.
 */
using System.Windows;
using VeldaRex.Services;

namespace VeldaRex
{
    public partial class PayWindow : Window
    {
        /// <summary>会员到期日；这个替身从不填写</summary>
        public string EndDate { get; } = "";

        /// <summary>用户自己关掉了窗口</summary>
        public bool IsUserCancelled { get; private set; }

        public PayWindow(int amountFen, string openid, string memberType)
        {
            InitializeComponent();
            DialogTheme.Apply(this, SettingsStore.Load().Theme);
            txtAmount.Text = $"开通{memberType}会员：¥{amountFen / 100.0:0.00}";
            Closing += (_, _) => IsUserCancelled = true;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
