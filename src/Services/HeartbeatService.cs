/*
 * Reports the signed-in user's openid, product tag and assembly version to the server once at
 * start and then every 60 seconds. StartIfNeeded and Stop share one lock over the timer and the
 * lazily created HttpClient. Calling StartIfNeeded without an openid stops any running timer
 * instead. Each send rereads the login data, so a logout stops reporting on the next tick even
 * before Stop is called.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reflection;
using System.Timers;

namespace VeldaRex.Services
{
    /// <summary>
    /// 在线心跳 - 登录后每 60 秒向服务端上报一次在线状态（openid、产品标识和版本号）。
    /// </summary>
    public static class HeartbeatService
    {
        private const string Endpoint = "https://api.service.example/subtitle/users/heartbeat";

        // 本产品上报的客户端标识
        private const string ClientProduct = "ai";

        private static System.Timers.Timer _timer;
        private static HttpClient _http;
        private static readonly object _gate = new object();

        /// <summary>
        /// 没有 openid 就停掉心跳；登录补全后再调一次即可开始上报。
        /// </summary>
        public static void StartIfNeeded()
        {
            lock (_gate)
            {
                var loginData = LoginDataStore.GetLoginData();
                if (loginData == null || string.IsNullOrEmpty(loginData.Openid))
                {
                    StopNoLock();
                    return;
                }
                // Returning here also skips the immediate send below, so a repeated call does not
                // post an extra beat.
                if (_timer != null && _timer.Enabled) return; // 已在跑就不重复建

                EnsureClientNoLock();
                _timer = new System.Timers.Timer(60000);
                // Elapsed runs on a thread-pool thread. SendOnce catches its own exceptions, so
                // none escape this handler.
                _timer.Elapsed += async (_, __) => await SendOnce();
                _timer.Start();
            }
            // 启动时先发一次，别等满一个周期才出现在线
            System.Threading.Tasks.Task.Run(SendOnce);
        }

        /// <summary>停止心跳定时器</summary>
        public static void Stop()
        {
            lock (_gate) { StopNoLock(); }
        }

        private static void StopNoLock()
        {
            _timer?.Stop();
            _timer?.Dispose();
            // Nulling the field lets the next StartIfNeeded build a fresh timer.
            _timer = null;
        }

        private static void EnsureClientNoLock()
        {
            if (_http != null) return;
            var handler = new HttpClientHandler();
            _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5) };
        }

        private static async System.Threading.Tasks.Task SendOnce()
        {
            try
            {
                var loginData = LoginDataStore.GetLoginData();
                if (loginData == null || string.IsNullOrEmpty(loginData.Openid)) return;

                // The lock keeps a concurrent start from creating a second client.
                lock (_gate) { EnsureClientNoLock(); }

                var version = Assembly.GetExecutingAssembly().GetName().Version;
                var ver = version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "0.0.0";

                using var content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("openid", loginData.Openid),
                    new KeyValuePair<string, string>("clientProduct", ClientProduct),
                    new KeyValuePair<string, string>("clientVersion", ver)
                });

                await _http.PostAsync(Endpoint, content);
            }
            catch
            {
                // 静默失败，避免影响主流程；下个 60 秒还会再发一次，不用重试
            }
        }
    }
}
