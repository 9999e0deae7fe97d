/*
 * Defines the JSON shapes of the user's preferences and custom scenes. The defaults apply whenever
 * a key is missing from the JSON.
 */
using System.Collections.Generic;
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
}
