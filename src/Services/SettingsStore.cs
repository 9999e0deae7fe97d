/*
 * Defines the JSON shapes of the user's preferences and custom scenes. The defaults apply whenever
 * a key is missing from the JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace VeldaRex.Services
{
    // 用户自定义场景请求参数
    public class AiSceneSetting
    {
        /// <summary>
        /// The property initializers give each field its default when the JSON omits it; UseHistory
        /// defaults to true.
        /// </summary>
        [JsonProperty("key")]        public string Key { get; set; } = "";
        [JsonProperty("label")]      public string Label { get; set; } = "";
        [JsonProperty("prompt")]     public string Prompt { get; set; } = "";
        [JsonProperty("useHistory")] public bool UseHistory { get; set; } = true;
    }

    // 应用偏好设置
    public class AppSettings
    {
        /// <summary>
        /// The auto-stop value defaults to 0 and the screen interval to 500 ms, with the subtitle
        /// preset, the light theme, tray minimizing and the mascot on.
        /// </summary>
        [JsonProperty("screenAutoStopMin")] public int  ScreenAutoStopMin { get; set; } = 0;
        [JsonProperty("screenIntervalMs")]  public int  ScreenIntervalMs  { get; set; } = 500;
        [JsonProperty("frameInterval")]     public double FrameInterval    { get; set; } = 0.5;
        [JsonProperty("screenPreset")]      public string ScreenPreset     { get; set; } = "subtitle";
        [JsonProperty("tableMode")]         public bool TableMode          { get; set; } = false;
        [JsonProperty("theme")]             public string Theme            { get; set; } = "light";
        [JsonProperty("skippedVersion")]    public string SkippedVersion   { get; set; } = "";
        [JsonProperty("minimizeToTray")]    public bool MinimizeToTray     { get; set; } = true;
        [JsonProperty("mascotEnabled")]     public bool MascotEnabled      { get; set; } = true;
        /// <summary>
        /// The mascot coordinates start at -1 rather than at a screen position.
        /// </summary>
        [JsonProperty("mascotX")]           public int MascotX             { get; set; } = -1;
        [JsonProperty("mascotY")]           public int MascotY             { get; set; } = -1;
        [JsonProperty("autoCopyGrabbed")]   public bool AutoCopyGrabbed    { get; set; } = false;
        // 屏幕识别/录屏的场景卡自选集合（key 集合）。null 表示用户没自定义
        [JsonProperty("cardScenes")]        public List<string>? CardScenes { get; set; }
        /// <summary>
        /// Like CardScenes, stays null when the key is absent from the JSON.
        /// </summary>
        [JsonProperty("chipScenes")]        public List<string>? ChipScenes { get; set; }
        /// <summary>
        /// Starts as an empty list so that a missing key needs no null check.
        /// </summary>
        [JsonProperty("customScenes")]      public List<AiSceneSetting> CustomScenes { get; set; } = new();
    }

    // 设置仓库：整份设置放在一个 JSON 文件里
    public static class SettingsStore
    {
        private static readonly string[] BuiltInScenes = { "translate", "proofread", "summary" };

        private static string StorePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VeldaRex", "settings.json");

        // 文件缺失或损坏时回到默认设置
        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(StorePath))
                    return JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(StorePath)) ?? new AppSettings();
            }
            catch (Exception) { }
            return new AppSettings();
        }

        public static void Save(AppSettings settings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
            File.WriteAllText(StorePath, JsonConvert.SerializeObject(settings, Formatting.Indented));
        }

        // 去掉没有名称或提示词的场景，key 缺失或重复时重新生成
        public static List<AiSceneSetting> SanitizeScenes(List<AiSceneSetting>? scenes)
        {
            var result = new List<AiSceneSetting>();
            foreach (var s in scenes ?? new List<AiSceneSetting>())
            {
                if (s == null || string.IsNullOrWhiteSpace(s.Label) || string.IsNullOrWhiteSpace(s.Prompt)) continue;
                var key = s.Key?.Trim() ?? "";
                if (key.Length == 0 || BuiltInScenes.Contains(key) || result.Any(r => r.Key == key))
                    key = "custom_" + Guid.NewGuid().ToString("N")[..8];
                result.Add(new AiSceneSetting { Key = key, Label = s.Label.Trim(), Prompt = s.Prompt.Trim(), UseHistory = s.UseHistory });
            }
            return result;
        }

        public static List<string>? SanitizeCardScenes(List<string>? keys, List<AiSceneSetting> custom) => SanitizeKeys(keys, custom);

        public static List<string>? SanitizeChipScenes(List<string>? keys, List<AiSceneSetting> custom) => SanitizeKeys(keys, custom);

        // null 表示用户没自定义，原样保留；只留下内置或自定义场景里存在的 key
        private static List<string>? SanitizeKeys(List<string>? keys, List<AiSceneSetting> custom)
        {
            if (keys == null) return null;
            return keys.Where(k => BuiltInScenes.Contains(k) || custom.Any(c => c.Key == k)).Distinct().ToList();
        }

        // 自定义场景的提示词；内置或未知场景返回空串
        public static string CustomScenePrompt(string scene) =>
            Load().CustomScenes.FirstOrDefault(c => c.Key == scene)?.Prompt ?? "";
    }
}
