/*
 * Asks the server once for the member's current membership and server time, and writes any news
 * into the stored profile through LoginDataStore. It reads the profile and sends a bearer-token
 * request. On a code-200 reply it copies the type, the end date and the server clock into
 * LoginData before saving.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace VeldaRex.Services
{
    public static class MembershipService
    {
        private const string Endpoint = "https://www.service.example/erwem/user/member";

        // 静默刷新：只返回服务器续费后的会员信息，在本地更新，不弹窗
        // 失败/无变化时返回 false
        public static async Task<bool> RefreshOnceAsync()
        {
            try
            {
                var login = LoginDataStore.GetLoginData();
                // Without an openid and an AiToken there is nothing to authenticate with.
                if (login == null || string.IsNullOrEmpty(login.Openid) || string.IsNullOrEmpty(login.AiToken))
                    return false;

                var handler = new HttpClientHandler();
                // A new client is created per call with an 8-second timeout; a timeout throws and
                // ends in the catch, which returns false.
                using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(8) };
                using var req = new HttpRequestMessage(HttpMethod.Get, Endpoint);
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + login.AiToken);
                using var resp = await http.SendAsync(req);
                if (!resp.IsSuccessStatusCode) return false;

                var root = JObject.Parse(await resp.Content.ReadAsStringAsync());
                // A missing code counts as -1 and fails the check.
                if ((root.Value<int?>("code") ?? -1) != 200) return false;
                if (root["data"] is not JObject data) return false;

                string memberType = data.Value<string>("proMemberType") ?? "";
                string endDate = data.Value<string>("proEnddate") ?? "";
                long serverTime = data.Value<long?>("serverTime") ?? 0;
                bool? memberActive = data.Value<bool?>("memberActive");

                // 服务器返回了 memberActive 或到期日时才应用会员信息
                bool serverSaysValid = memberActive.HasValue || !string.IsNullOrWhiteSpace(endDate);
                bool infoChanged = !string.Equals(login.MemberTypeStr ?? "", memberType, StringComparison.Ordinal)
                                || !string.Equals(login.EndDateStr ?? "", endDate, StringComparison.Ordinal);
                bool update = serverSaysValid && infoChanged;

                // 已经是最新就不用再改写文件
                if (!update && serverTime <= 0) return false;

                if (serverSaysValid)
                {
                    login.MemberTypeStr = memberType;
                    login.EndDateStr = endDate;
                    // The expiry is taken from the end date, so a date without a time is read as
                    // 23:59:59 by MemberExpireTime.
                    login.MemberExpireTimeStr = endDate;
                }
                if (serverTime > 0)
                {
                    login.ServerTimeMs = serverTime;
                    // The local time is stamped together with the server time so that LoginData
                    // can compute the drift.
                    login.LocalTimeMs = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                }

                bool saved = LoginDataStore.Save(login);
                // Returns true only when the member info changed and the save succeeded; a save
                // that merely refreshes the clock returns false.
                return update && saved;
            }
            catch
            {
                return false;
            }
        }
    }
}
