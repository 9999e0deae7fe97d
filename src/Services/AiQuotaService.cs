/*
 * Turns quota-related server errors into friendly text and fetches the remaining daily AI count
 * using the stored AI token. QueryAsync never throws to its caller. A missing token, non-success
 * status, missing field, timeout or parse failure all return an empty Quota whose Available is
 * false, so callers can simply hide the count.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VeldaRex.Services
{
    /// <summary>
    /// AI 次数查询 - 调服务端的 /erwem/ai/remaining
    /// </summary>
    public static class AiQuotaService
    {
        private const string Endpoint = "https://api.service.example/erwem/ai/remaining";

        /// <summary>
        /// 报错里带「今日已用完」，或同时带「每日限」和「次」，就认作额度耗尽；其余服务端异常仍照原文弹。
        /// </summary>
        public static bool IsQuotaExhausted(string message)
        {
            if (string.IsNullOrEmpty(message)) return false;
            return message.Contains("今日已用完") ||
                   (message.Contains("每日限") && message.Contains("次"));
        }

        /// <summary>
        /// 把「今日已用完」之类的原话换成说人听的句子，并标出每天能用几次、什么时候恢复。
        /// 报错里带了次数（"每日限 50 次"）就带上括号，没有就不带。
        /// </summary>
        public static string FriendlyExhaustedMessage(string serverMessage)
        {
            // 报错里夹了次数就顺手拿出来，没夹就只给一句笼统的话，不硬编号防止告诉用户一个假额度
            var match = Regex.Match(serverMessage ?? "", @"\d+");
            // The first run of digits is taken, so a message reading 每日限 50 次 gives the hint 50
            // 次/天.
            var hint = match.Success ? $"（{match.Value} 次/天）" : "";
            return $"今日 AI 次数{hint}已用完，明天 0 点自动恢复；文字识别不限次数，不受影响。";
        }

        public static async Task<Quota> QueryAsync()
        {
            var loginData = LoginDataStore.GetLoginData();
            if (loginData == null || string.IsNullOrEmpty(loginData.AiToken))
                return new Quota();

            try
            {
                var handler = new HttpClientHandler();
                // A new client is created for each query and disposed when the method returns.
                using var http = new HttpClient(handler)
                {
                    Timeout = TimeSpan.FromSeconds(8) // 额度只是锦上添花，查不到就跳过，别拖死界面
                };

                using var req = new HttpRequestMessage(HttpMethod.Get, Endpoint);
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + loginData.AiToken);

                using var resp = await http.SendAsync(req);
                if (!resp.IsSuccessStatusCode) return new Quota();

                var body = await resp.Content.ReadAsStringAsync();
                var json = JObject.Parse(body);
                // Value<int?> gives null when a field is absent, which leads to the empty Quota
                // below rather than a zero count.
                var remaining = json.Value<int?>("remaining");
                var dailyLimit = json.Value<int?>("dailyLimit");
                if (remaining == null || dailyLimit == null) return new Quota();

                return new Quota { Available = true, Remaining = remaining.Value, DailyLimit = dailyLimit.Value };
            }
            catch
            {
                return new Quota();
            }
        }

        /// <summary>
        /// A default instance means "unknown": Available is false and both counts are zero.
        /// </summary>
        public class Quota
        {
            public bool Available;
            public int Remaining;
            public int DailyLimit;
        }
    }
}
