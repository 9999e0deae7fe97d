/*
 * Shows a QR-code login page in an embedded WebView2, watches for navigation to the callback
 * address, pulls the login JSON out of the reply and saves it through LoginDataStore before
 * closing with DialogResult true. The reply can be read on two paths: WebResourceResponseReceived
 * reads the response stream, and NavigationCompleted after a callback navigation reads the
 * rendered page text. _loginProcessedFlag, swapped with Interlocked.Exchange, lets only the first
 * path that claims it process the reply, and each failure releases it so a later scan or refresh
 * can try again. A 15-second timer offers a refresh button if the page never finishes loading.
 * Callers read LoginSuccess, WeChatNickname and ErrorMessage after the dialog closes.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using VeldaRex.Services;

namespace VeldaRex.Login
{
    /// <summary>
    /// 微信扫码登录窗口
    /// </summary>
    public partial class WeChatLoginWindow : Window
    {
        #region 字段

        // 登录结果
        private string _weChatNickname = "微信用户";
        /// <summary>
        /// Set true only after SaveLoginInfo succeeds; the catch blocks and the finally in
        /// ProcessLoginJson test it so a late error neither shows a message nor releases the claim
        /// after a good login.
        /// </summary>
        private bool _loginSuccess = false;
        private string? _errorMessage = null;
        private DispatcherTimer? _timeoutTimer;
        private bool _isWebViewReady = false;
        /// <summary>
        /// Set by NavigationStarting for a callback URL and consumed by the next
        /// NavigationCompleted, which then reads the page body instead of revealing the QR page.
        /// </summary>
        private bool _isProcessingCallback = false;
        /// <summary>
        /// 0 means free and 1 means a callback reply has been claimed; Interlocked.Exchange returns
        /// the old value, so whichever reader swaps in 1 first sees 0 and proceeds while the other
        /// sees 1 and stops.
        /// </summary>
        private int _loginProcessedFlag = 0;

        // 登录页面 URL
        private const string LoginUrl = "https://www.qrlogin.example/erwem/e.html";

        // 网站地址常量（不带斜杠结尾）
        private const string CallbackPrefix = "https://www.qrlogin.example/erwem/user/callback";
        /// <summary>
        /// Both the agreement link and the privacy link open this same address.
        /// </summary>
        private const string OfficialSite = "https://www.qrlogin.example";

        #endregion

        #region 属性

        /// <summary>微信昵称</summary>
        public string WeChatNickname => _weChatNickname;

        /// <summary>是否登录成功</summary>
        public bool LoginSuccess => _loginSuccess;

        /// <summary>错误信息</summary>
        public string ErrorMessage => _errorMessage ?? string.Empty;

        #endregion

        #region 构造函数

        public WeChatLoginWindow()
        {
            InitializeComponent();
            DialogTheme.Apply(this, SettingsStore.Load().Theme);

            Loaded += WeChatLoginWindow_Loaded;
            Closed += WeChatLoginWindow_Closed;
        }

        #endregion

        #region WebView2 初始化

        /// <summary>
        /// async void handler: the timer starts before any await, so a hang in environment creation
        /// or WebView2 initialization still shows the refresh button after 15 seconds.
        /// </summary>
        private async void WeChatLoginWindow_Loaded(object sender, RoutedEventArgs e)
        {
            StartTimeoutTimer();

            try
            {
                CoreWebView2Environment environment = await App.GetWebViewEnvironmentAsync();
                await webView.EnsureCoreWebView2Async(environment);

                // BtnRefresh_Click returns early until this is set.
                _isWebViewReady = true;

                // Handlers are attached before Navigate so the first navigation's events are seen.
                webView.CoreWebView2.NavigationStarting += CoreWebView2_NavigationStarting;
                webView.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;
                webView.CoreWebView2.WebResourceResponseReceived += CoreWebView2_WebResourceResponseReceived;

                webView.CoreWebView2.Navigate(LoginUrl);
            }
            catch (Exception ex)
            {
                // Stopping the timer keeps its tick from replacing this error text with the
                // timeout text.
                _timeoutTimer?.Stop();
                txtLoadingText.Text = $"二维码加载失败：{ex.Message}";
                btnRefresh.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Any earlier timer is stopped before being replaced, so only one tick can be pending; the
        /// tick stops its own timer, so it fires once, and changes the text only while loadingMask
        /// is still visible, meaning the page has not completed.
        /// </summary>
        private void StartTimeoutTimer()
        {
            _timeoutTimer?.Stop();
            _timeoutTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(15)
            };
            _timeoutTimer.Tick += (s, e) =>
            {
                _timeoutTimer.Stop();
                if (loadingMask.Visibility == Visibility.Visible)
                {
                    txtLoadingText.Text = "加载超时，请点击刷新";
                    btnRefresh.Visibility = Visibility.Visible;
                }
            };
            _timeoutTimer.Start();
        }

        private void CoreWebView2_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // The flag is cleared here so later navigations take the normal path; the body read is
            // started without awaiting and reports its own errors.
            if (_isProcessingCallback)
            {
                _isProcessingCallback = false;
                _ = ReadCallbackBodyAndProcessAsync();
                return;
            }

            // On success the QR page is revealed and the timeout cancelled; on failure the mask
            // stays up with the refresh button.
            if (e.IsSuccess)
            {
                webView.Visibility = Visibility.Visible;
                loadingMask.Visibility = Visibility.Collapsed;
                _timeoutTimer?.Stop();
                MatchPageBackground();
            }
            else
            {
                txtLoadingText.Text = "二维码加载失败";
                btnRefresh.Visibility = Visibility.Visible;
            }
        }

        private async void MatchPageBackground()
        {
            try
            {
                // The document.body guard makes the script a no-op when the page has no body.
                await webView.CoreWebView2.ExecuteScriptAsync(
                    $"document.body && (document.body.style.background='{DialogTheme.BackgroundHex}')");
            }
            catch (Exception)
            {
                // 背景匹配为视觉优化，失败可忽略
            }
        }

        /// <summary>
        /// 处理登录回调：读取响应流拿到登录 JSON。
        /// </summary>
        private async void CoreWebView2_WebResourceResponseReceived(object? sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            try
            {
                // A missing request gives an empty string, which fails the prefix check below.
                string requestUri = e.Request?.Uri ?? string.Empty;

                if (!requestUri.StartsWith(CallbackPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // If ReadCallbackBodyAndProcessAsync or an earlier response already claimed the
                // reply, this one is ignored.
                if (Interlocked.Exchange(ref _loginProcessedFlag, 1) != 0)
                {
                    return;
                }

                using Stream stream = await e.Response.GetContentAsync();

                // A null stream or blank body releases the claim so another attempt can process a
                // reply.
                if (stream == null)
                {
                    ReleaseProcessingFlag();
                    return;
                }

                using StreamReader reader = new(stream, Encoding.UTF8);
                string body = await reader.ReadToEndAsync();

                if (string.IsNullOrWhiteSpace(body))
                {
                    ReleaseProcessingFlag();
                    return;
                }

                // ProcessLoginJson shows message boxes and closes the window, so it is run through
                // the dispatcher.
                await Dispatcher.InvokeAsync(() => ProcessLoginJson(body));
            }
            catch (Exception ex)
            {
                // The claim is released first; the error box is skipped if a login already
                // succeeded on another path.
                ReleaseProcessingFlag();
                await Dispatcher.InvokeAsync(() =>
                {
                    if (_loginSuccess) return;
                    MessageBox.Show($"读取登录回调失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                });
            }
        }

        private void ReleaseProcessingFlag()
        {
            Interlocked.Exchange(ref _loginProcessedFlag, 0);
        }

        /// <summary>
        /// Fallback reader run from NavigationCompleted on the UI thread; it claims
        /// _loginProcessedFlag the same way as the stream reader.
        /// </summary>
        private async Task ReadCallbackBodyAndProcessAsync()
        {
            if (Interlocked.Exchange(ref _loginProcessedFlag, 1) != 0)
            {
                return;
            }

            try
            {
                // ExecuteScriptAsync returns the script result JSON-encoded, so the text comes
                // back as a quoted, escaped JSON string.
                string jsonText = await webView.CoreWebView2.ExecuteScriptAsync(
                    "document.body ? (document.body.innerText || document.body.textContent || '') : ''");

                string clean;
                try
                {
                    // Deserializing as a string removes the quotes and escapes; a JSON null yields
                    // an empty string, and text that is not a JSON string falls back to trimming
                    // quote characters.
                    clean = JsonSerializer.Deserialize<string>(jsonText) ?? string.Empty;
                }
                catch
                {
                    clean = jsonText.Trim('"');
                }

                if (!string.IsNullOrEmpty(clean))
                {
                    // Keeps only the outermost braces: for body text ok {"code":200}, start is 3
                    // and end is 14, so Substring(3, 12) yields {"code":200}. Text with no braces
                    // passes unchanged and fails parsing in ProcessLoginJson, which reports it.
                    int start = clean.IndexOf('{');
                    int end = clean.LastIndexOf('}');
                    if (start >= 0 && end > start)
                    {
                        clean = clean.Substring(start, end - start + 1);
                    }
                }

                // ProcessLoginJson releases the claim itself on any non-success outcome.
                ProcessLoginJson(clean);
            }
            catch (Exception ex)
            {
                ReleaseProcessingFlag();
                _loginSuccess = false;
                _errorMessage = ex.Message;
                MessageBox.Show($"登录处理失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Callback navigations are not cancelled; they set _isProcessingCallback and cover the web
        /// view with a logging-in mask so the raw reply page is not seen.
        /// </summary>
        private void CoreWebView2_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
        {
            string requestUri = e.Uri ?? string.Empty;

            if (!requestUri.StartsWith(CallbackPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _isProcessingCallback = true;

            try
            {
                webView.Visibility = Visibility.Hidden;
                txtLoadingText.Text = "登录中···";
                btnRefresh.Visibility = Visibility.Collapsed;
                loadingMask.Visibility = Visibility.Visible;
            }
            catch
            {
                // 隐藏 UI 失败不影响回调解析
            }
        }

        #endregion

        #region 登录处理逻辑

        /// <summary>
        /// Success needs Code 200 and a non-null Data; any other reply shows Msg (or a default) and
        /// navigates back to LoginUrl for a fresh QR code.
        /// </summary>
        private void ProcessLoginJson(string jsonString)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(jsonString))
                {
                    _loginSuccess = false;
                    _errorMessage = "服务器未返回有效数据";
                    MessageBox.Show("登录失败：服务器未返回有效数据", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    webView.CoreWebView2?.Navigate(LoginUrl);
                    return;
                }

                // Matches the JsonPropertyName names without regard to case.
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var loginResult = JsonSerializer.Deserialize<WeChatLoginResult>(jsonString, options);

                if (loginResult?.Code == 200 && loginResult.Data != null)
                {
                    _weChatNickname = loginResult.Data.NickName ?? "微信用户";

                    if (!SaveLoginInfo(loginResult.Data))
                    {
                        _loginSuccess = false;
                        _errorMessage = "登录信息保存失败，请重试";
                        MessageBox.Show(
                            "登录信息保存失败（磁盘或权限问题），请重新扫码。",
                            "错误",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        // Reloads the QR page so the user can scan again; the claim is released in
                        // the finally below.
                        webView.CoreWebView2?.Navigate(LoginUrl);
                        return;
                    }

                    _loginSuccess = true;
                    _errorMessage = null;

                    // Reached only when the reply parsed and saved.
                    TrySetDialogResultAndClose(true);
                }
                else
                {
                    _loginSuccess = false;
                    _errorMessage = loginResult?.Msg ?? "登录失败";
                    MessageBox.Show($"登录失败：{_errorMessage}\n\n请点击「刷新二维码」重试。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    webView.CoreWebView2?.Navigate(LoginUrl);
                }
            }
            catch (Exception ex)
            {
                // An exception after success, for example while closing, is not reported as a
                // login failure.
                if (_loginSuccess) return;

                _loginSuccess = false;
                _errorMessage = ex.Message;
                MessageBox.Show($"登录处理失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                webView.CoreWebView2?.Navigate(LoginUrl);
            }
            finally
            {
                // Every non-success outcome, including the early returns, frees the claim for the
                // next reply; after success it stays 1 so duplicate replies are ignored.
                if (!_loginSuccess)
                {
                    ReleaseProcessingFlag();
                }
            }
        }

        /// <summary>
        /// 保存登录信息到全局
        /// </summary>
        private bool SaveLoginInfo(WeChatLoginResult.WeChatLoginData data)
        {
            // Read first so TrialUseCount carries over from the stored record, or is 0 when none
            // exists.
            LoginData? existing = LoginDataStore.GetLoginData();

            // Membership fields take the pro values, with ProEndDate filling both EndDateStr and
            // MemberExpireTimeStr.
            LoginData loginData = new()
            {
                Token = data.Token,
                AiToken = data.AiToken,
                Openid = data.Openid,
                Unionid = data.Unionid,
                HeadImgUrl = data.HeadImgUrl,
                NickName = data.NickName,
                IsLogin = true,
                TrialUseCount = existing?.TrialUseCount ?? 0,
                MemberTypeStr = data.ProMemberType,
                EndDateStr = data.ProEndDate,
                MemberExpireTimeStr = data.ProEndDate
            };

            // A false result sends ProcessLoginJson down its save-failed path.
            bool saved = LoginDataStore.Save(loginData);
            return saved;
        }

        #endregion

        #region 清理逻辑

        /// <summary>
        /// Stopping the timer keeps a pending tick from touching the controls after the window
        /// closes.
        /// </summary>
        private void WeChatLoginWindow_Closed(object? sender, EventArgs e)
        {
            _timeoutTimer?.Stop();
            _timeoutTimer = null;
        }

        #endregion

        #region UI 事件处理

        private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            {
                // DragMove throws if the left button is no longer down, so the error is swallowed.
                try { DragMove(); } catch { }
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Closing without setting DialogResult makes ShowDialog return false to the caller.
            Close();
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing until WebView2 initialization has succeeded.
            if (!_isWebViewReady || webView.CoreWebView2 == null) return;

            // Clears the claim and the previous result so a new scan can be processed.
            ReleaseProcessingFlag();
            _loginSuccess = false;
            _errorMessage = null;

            loadingMask.Visibility = Visibility.Visible;
            txtLoadingText.Text = "正在加载二维码...";
            btnRefresh.Visibility = Visibility.Collapsed;

            // Restarts the 15-second load timeout for the new page.
            StartTimeoutTimer();
            webView.CoreWebView2.Navigate(LoginUrl);
        }

        private void Agreement_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            OpenExternalUrl(OfficialSite);
        }

        private void Privacy_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            OpenExternalUrl(OfficialSite);
        }

        /// <summary>
        /// 使用系统默认浏览器打开 URL（与登录页「服务协议」「隐私政策」行为一致）
        /// </summary>
        private static void OpenExternalUrl(string url)
        {
            try
            {
                // UseShellExecute true is needed on .NET 8 for a URL to open in the default
                // browser.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
                // 打开失败时保持窗口可用，不强制结束登录流程
            }
        }

        #endregion

        /// <summary>
        /// Setting DialogResult and calling Close each have their own try, so a failure in the
        /// first still lets Close run; callers can then rely on LoginSuccess.
        /// </summary>
        private void TrySetDialogResultAndClose(bool result)
        {
            try
            {
                DialogResult = result;
            }
            catch
            {
                // 回调发生在 WebView2 嵌套消息泵中时，DialogResult 会抛 InvalidOperationException
            }

            try
            {
                Close();
            }
            catch
            {
            }
        }

        #region 数据模型

        /// <summary>
        /// 微信登录接口返回结果
        /// </summary>
        public class WeChatLoginResult
        {
            /// <summary>状态码: 200成功</summary>
            [JsonPropertyName("code")]
            public int Code { get; set; }

            /// <summary>提示消息</summary>
            [JsonPropertyName("msg")]
            public string? Msg { get; set; }

            /// <summary>返回数据</summary>
            [JsonPropertyName("data")]
            public WeChatLoginData? Data { get; set; }

            /// <summary>微信登录数据</summary>
            public class WeChatLoginData
            {
                /// <summary>微信访问令牌</summary>
                [JsonPropertyName("access_token")]
                public string? Token { get; set; }

                /// <summary>AI模块登录Token</summary>
                [JsonPropertyName("aiToken")]
                public string? AiToken { get; set; }

                /// <summary>微信OpenID</summary>
                [JsonPropertyName("openid")]
                public string? Openid { get; set; }

                /// <summary>微信UnionID</summary>
                [JsonPropertyName("unionid")]
                public string? Unionid { get; set; }

                /// <summary>微信头像URL</summary>
                [JsonPropertyName("headimgurl")]
                public string? HeadImgUrl { get; set; }

                /// <summary>微信昵称</summary>
                [JsonPropertyName("nickname")]
                public string? NickName { get; set; }

                /// <summary>会员类型</summary>
                [JsonPropertyName("memberType")]
                public string? MemberType { get; set; }

                /// <summary>会员到期时间 yyyy-MM-dd</summary>
                [JsonPropertyName("enddate")]
                public string? EndDate { get; set; }

                /// <summary>会员到期时间（原始格式）</summary>
                [JsonPropertyName("memberExpireTime")]
                public string? MemberExpireTime { get; set; }

                /// <summary>专业版会员类型</summary>
                [JsonPropertyName("proMemberType")]
                public string? ProMemberType { get; set; }

                /// <summary>专业版会员到期时间 yyyy-MM-dd</summary>
                [JsonPropertyName("proEnddate")]
                public string? ProEndDate { get; set; }
            }
        }

        #endregion
    }
}
