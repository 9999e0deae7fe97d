/*
 * Holds a signed-in member's profile and decides from it whether membership is active, using a
 * clock tied to the server instead of the raw local clock. LoginData pairs the server's timestamp
 * with the local time at which it was recorded and derives a drift from them. It then compares the
 * expiry against local now plus that drift. It also flags the data as stale when the local clock
 * has gone back too far, or too long has passed since the last sync. LoginDataStore serializes a
 * LoginData to JSON, encrypts it with Windows DPAPI for the current user, and writes it to a
 * per-openid file and a current file under the app's static folder; reads come only from the
 * current file.
 */
namespace VeldaRex.Services;

using System;
using System.IO;
using System.Text.Json.Serialization;

// 登录用户数据
public class LoginData
{
    // 是否有有效的服务器时间戳（兼容旧版本 userinfo.json，没有时间戳时为假）
    [JsonIgnore] public bool HasClockSync => ServerTimeMs > 0 && LocalTimeMs > 0;

    // 漂移 = serverNow - localNow；正值说明服务器时间比本机快，反之亦然
    [JsonIgnore] public double ClockDriftMs => HasClockSync ? ServerTimeMs - LocalTimeMs : 0;

    // 基于"服务器时间 = 本机时间 + 漂移"推算的当前时间。没有时间戳时退化为本机时间
    [JsonIgnore] public DateTime EffectiveNow => DateTime.Now.AddMilliseconds(ClockDriftMs);

    // 自上次写入服务器时间以来经过的本机时间（毫秒）。没有时间戳返回 long.MinValue
    [JsonIgnore] public long ElapsedSinceSyncMs =>
        HasClockSync ? DateTimeOffset.Now.ToUnixTimeMilliseconds() - LocalTimeMs : long.MinValue;

    // 本机时钟"足够新"的判定容忍窗口：回拨超过 1 小时 OR 超过 7 天未同步 都视为失效
    public const long SyncGraceMs = 7L * 24 * 60 * 60 * 1000;
    /// <summary>
    /// This is 3,600,000 ms, one hour. Together with SyncGraceMs (604,800,000 ms, seven days), it
    /// bounds how far ElapsedSinceSyncMs may move from zero before the sync is treated as unusable.
    /// </summary>
    public const long ClockJitterMs = 60L * 1000 * 60;

    /// <summary>
    /// Stale when the local clock reads more than an hour earlier than it did at sync time, or more
    /// than seven days later. Example: after a sync the user sets the clock back two hours, so
    /// ElapsedSinceSyncMs is about -7,200,000, which is below -3,600,000. The data is stale and
    /// CanUseFeatures turns false even for an active member. Without sync timestamps it is never
    /// stale, so the long.MinValue sentinel is never compared.
    /// </summary>
    [JsonIgnore]
    public bool IsSyncStale =>
        HasClockSync && (ElapsedSinceSyncMs < -ClockJitterMs || ElapsedSinceSyncMs > SyncGraceMs);

    // 是否允许使用截图识别功能（考虑本地时钟漂移 + 服务器时间戳新鲜度）
    [JsonIgnore]
    public bool CanUseFeatures => IsMemberActive && !IsSyncStale;

    [JsonPropertyName("access_token")]
    public string? Token { get; set; }

    /// <summary>
    /// Sent as the bearer token by MembershipService; a profile without it is never refreshed
    /// there.
    /// </summary>
    [JsonPropertyName("aiToken")]
    public string? AiToken { get; set; }

    /// <summary>
    /// Also names the per-user file in LoginDataStore.Save, after invalid file-name characters are
    /// replaced.
    /// </summary>
    [JsonPropertyName("openid")]
    public string? Openid { get; set; }

    // 微信 unionid
    [JsonPropertyName("unionid")]
    public string? Unionid { get; set; }

    [JsonPropertyName("headimgurl")]
    public string? HeadImgUrl { get; set; }

    [JsonPropertyName("nickname")]
    public string? NickName { get; set; }

    // 会员类型字符串：如 "年度会员"、"月度会员"、"每日会员"、"体验会员"
    [JsonPropertyName("memberType")]
    public string? MemberTypeStr { get; set; }

    // 到期日期字符串；不带时分秒时补齐到 23:59:59（见 MemberExpireTime getter）
    [JsonPropertyName("enddate")]
    public string? EndDateStr { get; set; }

    /// <summary>
    /// IsMemberActive checks this first, so a logged-out profile is never active whatever its dates
    /// say.
    /// </summary>
    [JsonPropertyName("islogin")]
    public bool IsLogin { get; set; }

    // 会员到期的精确时间
    [JsonPropertyName("memberExpireTime")]
    public string? MemberExpireTimeStr { get; set; }

    // 试用剩余次数
    [JsonPropertyName("trialUseCount")]
    public int TrialUseCount { get; set; }

    // 服务器签发响应时的 Unix 毫秒时间戳。
    // 用途：用户改本地时钟推进时间会让"按 DateTime.Now 比较会员是否过期"失效，必须用
    //      '服务器时间 + 本地经过的时间' 代替
    [JsonPropertyName("serverTimeMs")]
    public long ServerTimeMs { get; set; }

    // 客户端写入上述 serverTimeMs 时的本机 Unix 毫秒时间戳
    [JsonPropertyName("localTimeMs")]
    public long LocalTimeMs { get; set; }

    [JsonIgnore]
    public DateTime MemberExpireTime
    {
        get
        {
            // MemberExpireTimeStr wins when it has any non-blank text; otherwise EndDateStr is
            // used. If both are missing, the empty string fails to parse and MinValue results.
            string str = string.IsNullOrWhiteSpace(MemberExpireTimeStr) ? (EndDateStr ?? string.Empty) : MemberExpireTimeStr;
            // DateTime.TryParse follows the current culture's date formats.
            if (DateTime.TryParse(str, out DateTime dt))
            {
                // 只给 yyyy-MM-dd、不带时间时补全至当天 23:59:59，否则到期当天 00:00 就会被判过期
                if (!str.Contains(":"))
                {
                    dt = dt.Date.AddHours(23).AddMinutes(59).AddSeconds(59);
                }
                return dt;
            }
            // MinValue is earlier than any EffectiveNow, so an unparseable expiry makes
            // IsMemberActive false and gives Trial in the MemberType fallback.
            return DateTime.MinValue;
        }
    }

    /// <summary>
    /// Compares against EffectiveNow, so moving the local clock backward does not extend membership
    /// once a server timestamp is stored. With a drift of +10 minutes, an expiry at 12:00 is
    /// already past when local time reads 11:55.
    /// </summary>
    [JsonIgnore]
    public bool IsMemberActive => IsLogin && MemberType != MemberType.None && MemberExpireTime > EffectiveNow;

    [JsonIgnore]
    public MemberType MemberType
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(MemberTypeStr))
            {
                string mt = MemberTypeStr.ToLower();
                // Checks run from year down to trial and the first match wins, so a string
                // containing both 年 and 月 counts as Year; "vip" and 永久 also map to Year.
                if (mt.Contains("year") || mt.Contains("年") || mt == "vip" || mt.Contains("年度") || mt.Contains("年卡") || mt == "yearly" || mt.Contains("永久"))
                    return MemberType.Year;
                if (mt.Contains("month") || mt.Contains("月") || mt.Contains("月度") || mt.Contains("月卡") || mt == "monthly")
                    return MemberType.Month;
                if (mt.Contains("day") || mt.Contains("日") || mt.Contains("每日") || mt.Contains("日卡") || mt == "daily" || mt.Contains("临时"))
                    return MemberType.Day;
                // A non-empty string that matches none of the four groups falls through to the
                // time-based fallback below.
                if (mt == "trial" || mt.Contains("试用") || mt.Contains("free") || mt.Contains("体验") || mt == "temp" || mt == "temporary")
                    return MemberType.Trial;
            }

            // 回退：根据剩余时间判断
            DateTime expireTime = MemberExpireTime;
            DateTime effectiveNow = EffectiveNow;
            // Fallback by remaining time: 400 days left gives Year, 45 days gives Month and 2 days
            // gives Day; an expiry at or before EffectiveNow gives Trial.
            if (expireTime > effectiveNow)
            {
                double days = (expireTime - effectiveNow).TotalDays;
                if (days >= 365) return MemberType.Year;
                if (days >= 30) return MemberType.Month;
                return MemberType.Day;
            }
            return MemberType.Trial;
        }
    }
}

public static class LoginDataStore
{
    /// <summary>
    /// 获取当前登录用户的数据（保证返回最新）
    /// </summary>
    public static LoginData? GetLoginData()
    {
        // Reads only userinfo_current.bin, so the per-openid copies written by Save are never
        // loaded here.
        try
        {
            string currentPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "static", "userinfo_current.bin");
            if (!File.Exists(currentPath)) return null;

            byte[] encryptedData = File.ReadAllBytes(currentPath);
            // Decryption must match Save: no entropy and CurrentUser scope, so another Windows
            // account cannot read the file.
            byte[] jsonBytes = System.Security.Cryptography.ProtectedData.Unprotect(encryptedData, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            string json = System.Text.Encoding.UTF8.GetString(jsonBytes);
            LoginData? data = System.Text.Json.JsonSerializer.Deserialize<LoginData>(json);
            return data;
        }
        catch (Exception)
        {
            // 文件损坏或解密失败时返回 null
            return null;
        }
    }

    /// <summary>
    /// 保存用户数据（同时保存到以 openid 命名的文件和 userinfo_current.bin）
    /// </summary>
    public static bool Save(LoginData data)
    {
        if (data == null) return false;

        try
        {
            string staticDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "static");
            Directory.CreateDirectory(staticDir);

            // 序列化
            var jsonOptions = new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };
            // UnsafeRelaxedJsonEscaping keeps non-ASCII text such as Chinese nicknames unescaped
            // in the JSON before encryption.
            string json = System.Text.Json.JsonSerializer.Serialize(data, jsonOptions);

            // 加密
            byte[] jsonBytes = System.Text.Encoding.UTF8.GetBytes(json);
            byte[] encryptedBytes = System.Security.Cryptography.ProtectedData.Protect(jsonBytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);

            // 保存到以 openid 命名的文件
            string fileName = !string.IsNullOrEmpty(data.Openid)
                ? $"userinfo_{SanitizeFileName(data.Openid)}.bin"
                : $"userinfo_current.bin";

            string specificPath = Path.Combine(staticDir, fileName);
            string currentPath = Path.Combine(staticDir, "userinfo_current.bin");

            // 先落到特定文件（以后能按 openid 恢复用户信息），再镜像到 current。两步都用
            // 临时文件 + File.Replace 原子替换，避免冷启动时读到写了一半的坏档
            WriteAtomic(specificPath, encryptedBytes);
            // When Openid is empty, both paths name the current file, so one write is enough. The
            // comparison ignores case because Windows paths do.
            if (!string.Equals(specificPath, currentPath, StringComparison.OrdinalIgnoreCase))
            {
                WriteAtomic(currentPath, encryptedBytes);
            }

            // Any exception from serialization, encryption or either write returns false; if the
            // second write fails, the per-openid file may already hold the new data.
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    // 临时文件写入 + File.Replace 原子替换。断电/进程被杀时磁盘上要么是旧档要么是新档，
    // 不会出现"内容被截断"或"加解密头缺失"的中间态
    private static void WriteAtomic(string destPath, byte[] content)
    {
        // The GUID in N format gives each save its own temp file name.
        string tempPath = destPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(tempPath, content);
            // File.Replace needs an existing destination, so the first save uses Move instead; no
            // backup file is requested.
            if (File.Exists(destPath))
            {
                File.Replace(tempPath, destPath, null);
            }
            else
            {
                File.Move(tempPath, destPath);
            }
        }
        catch
        {
            // Removes the leftover temp file, then rethrows so that Save reports false.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Replaces each character that is invalid in a file name with '_', so the result keeps the
    /// input's length.
    /// </summary>
    private static string SanitizeFileName(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return raw;
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            raw = raw.Replace(c, '_');
        }
        return raw;
    }

    /// <summary>
    /// Deletes only the current file; the per-openid copy stays on disk, and any error is ignored.
    /// </summary>
    public static void Logout()
    {
        try
        {
            string currentPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "static", "userinfo_current.bin");
            if (File.Exists(currentPath))
            {
                File.Delete(currentPath);
            }
        }
        catch (Exception)
        {
        }
    }
}
