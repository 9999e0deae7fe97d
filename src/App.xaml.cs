/*
 * The program's start: App.xaml opens MainWindow, and closing it ends the program. Every WebView2
 * in the app shares one browser environment whose data folder lies under the user's app data.
 */
using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace VeldaRex
{
    public partial class App : Application
    {
        private static Task<CoreWebView2Environment>? _webViewEnvironment;

        /// <summary>在 UI 线程调用；第一次调用时创建，之后都返回同一个。</summary>
        public static Task<CoreWebView2Environment> GetWebViewEnvironmentAsync() =>
            _webViewEnvironment ??= CoreWebView2Environment.CreateAsync(null,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VeldaRex", "WebView2"));
    }
}
