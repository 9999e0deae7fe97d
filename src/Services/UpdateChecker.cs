/*
 * Asks the update server for the latest version. The server is outside this project and keeps its
 * placeholder host. Without checkNow the check runs at most once a day (the day is stamped in the
 * user's app data before asking) and a version the user chose to skip is not offered again. Network
 * and parse errors reach the caller as exceptions.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using Newtonsoft.Json;

namespace VeldaRex.Services
{
    public class VersionInfo
    {
        [JsonProperty("latest")]    public string Latest { get; set; } = "";
        [JsonProperty("changelog")] public string? Changelog { get; set; }
        [JsonProperty("download")]  public string? Download { get; set; }
    }

    public static class UpdateChecker
    {
        private const string Endpoint = "https://api.service.example/erwem/app/version";

        private static string StampPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VeldaRex", "update_check.txt");

        public static string GetCurrentVersion() =>
            (Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0)).ToString(3);

        /// <summary>有新版本时返回它，否则 null。</summary>
        public static async Task<VersionInfo?> CheckForUpdateAsync(bool checkNow)
        {
            if (!checkNow)
            {
                var today = DateTime.Now.ToString("yyyy-MM-dd");
                if (File.Exists(StampPath) && File.ReadAllText(StampPath).Trim() == today) return null;
                Directory.CreateDirectory(Path.GetDirectoryName(StampPath)!);
                File.WriteAllText(StampPath, today);
            }
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var info = JsonConvert.DeserializeObject<VersionInfo>(await http.GetStringAsync(Endpoint));
            if (info == null || !Version.TryParse(info.Latest, out var latest)) return null;
            if (latest <= Version.Parse(GetCurrentVersion())) return null;
            if (!checkNow && info.Latest == SettingsStore.Load().SkippedVersion) return null;
            return info;
        }

        public static void SkipVersion(string version)
        {
            var settings = SettingsStore.Load();
            settings.SkippedVersion = version;
            SettingsStore.Save(settings);
        }

        /// <summary>用默认浏览器打开下载页</summary>
        public static void OpenDownloadUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            try
            {
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception)
            {
                // 打不开浏览器时什么也不做
            }
        }
    }
}
