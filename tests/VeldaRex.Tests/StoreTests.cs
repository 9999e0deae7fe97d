/*
 * Exercises the settings and session stores and the update checker inside the scratch config
 * folder that TestSupport sets. Settings are saved and read back, and defaults replace them when
 * the file is corrupt or missing. Scene lists are cleaned of blank entries, duplicate keys and
 * unknown references. Sessions are saved, searched, renamed, exported and deleted, and a failed
 * session write must leave the stored list as it was. The session tests share one file on disk, so
 * each one empties the store first.
 */
using VeldaRex.Services;
using Xunit;

namespace VeldaRex.Tests;

public class StoreTests
{
    [Fact]
    public void SettingsRoundTripAndCorruptFileGivesDefaults()
    {
        // The file lives in VeldaRex/settings.json under XDG_CONFIG_HOME, which TestSupport points
        // at Dir.
        var path = Path.Combine(TestSupport.Dir, "VeldaRex", "settings.json");
        SettingsStore.Save(new AppSettings { Theme = "dark", ScreenIntervalMs = 800, CardScenes = new() { "summary" },
            CustomScenes = new() { new AiSceneSetting { Key = "custom_1", Label = "诗", Prompt = "写成诗" } } });
        Assert.True(File.Exists(path));
        var loaded = SettingsStore.Load();
        Assert.Equal(("dark", 800, "summary"), (loaded.Theme, loaded.ScreenIntervalMs, loaded.CardScenes!.Single()));
        Assert.Equal("写成诗", SettingsStore.CustomScenePrompt("custom_1"));
        // A key with no custom scene gives an empty prompt, not null.
        Assert.Equal("", SettingsStore.CustomScenePrompt("translate"));

        // A file that does not parse yields default settings, with a screen interval of 500. A
        // missing file yields defaults with no chip scene list.
        File.WriteAllText(path, "{ not json");
        Assert.Equal(500, SettingsStore.Load().ScreenIntervalMs);
        File.Delete(path);
        Assert.Null(SettingsStore.Load().ChipScenes);
    }

    [Fact]
    public void SanitizeDropsBlankScenesAndRekeysClashes()
    {
        // Labels and prompts are trimmed, and a scene with a blank label or an empty prompt is
        // dropped. The first "mine" keeps its key, while the second "mine" and the scene keyed
        // "summary" get new keys of the form custom_ plus eight hex digits.
        var scenes = SettingsStore.SanitizeScenes(new List<AiSceneSetting>
        {
            new() { Key = "mine", Label = " 诗 ", Prompt = " 写成诗 " },
            new() { Key = "mine", Label = "歌", Prompt = "写成歌" },
            new() { Key = "summary", Label = "总结", Prompt = "再总结" },
            new() { Key = "blank", Label = " ", Prompt = "x" },
            new() { Key = "noprompt", Label = "x", Prompt = "" },
        });
        Assert.Equal(3, scenes.Count);
        Assert.Equal(("mine", "诗", "写成诗"), (scenes[0].Key, scenes[0].Label, scenes[0].Prompt));
        Assert.All(scenes.Skip(1), s => Assert.Matches("^custom_[0-9a-f]{8}$", s.Key));
        Assert.NotEqual(scenes[1].Key, scenes[2].Key);

        // Scene lists keep only known keys, drop repeats and keep first-seen order. "translate"
        // and "summary" are kept although no custom scene now has those keys, and a null list
        // stays null.
        Assert.Equal(new[] { "translate", "mine" },
            SettingsStore.SanitizeCardScenes(new() { "translate", "gone", "mine", "translate" }, scenes));
        Assert.Equal(new[] { "summary" }, SettingsStore.SanitizeChipScenes(new() { "summary", "blank" }, scenes));
        Assert.Null(SettingsStore.SanitizeCardScenes(null, scenes));
    }

    [Fact]
    public async Task UpdateCheckWithoutCheckNowAsksAtMostOnceADay()
    {
        // The update server keeps its placeholder host, so asking it fails here.
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => UpdateChecker.CheckForUpdateAsync(false));
        // After one unforced attempt, even a failed one, another unforced check returns null
        // without asking the server. A forced check asks again and fails again.
        Assert.Null(await UpdateChecker.CheckForUpdateAsync(false));
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => UpdateChecker.CheckForUpdateAsync(true));
    }

    /// <summary>
    /// Created and updated are both set to the given value, so later checks can see whether a save
    /// keeps the first CreatedAt.
    /// </summary>
    private static Session NewSession(string id, string title, long updated, params (string Role, string Content)[] messages) =>
        new() { Id = id, Title = title, UpdatedAt = updated, CreatedAt = updated,
            Messages = messages.Select(m => new ChatMessage { Role = m.Role, Content = m.Content }).ToList() };

    [Fact]
    public void SessionsSaveSearchRenameExportAndDelete()
    {
        // Starts from an empty store, because the sessions file is shared by the tests in this
        // class.
        SessionStore.DeleteMany(SessionStore.LoadAll().Select(s => s.Id!));
        SessionStore.Save(NewSession("s1", "Meeting", 1, ("user", "识别这张图"), ("ai", "Quarterly report draft")));
        SessionStore.Save(NewSession("s2", "Other", 2, ("user", "nothing here")));
        SessionStore.Save(NewSession("s3", "Third", 3));

        // Search ignores case and looks in titles and message text. A message hit gives TitleHit
        // false with the matching message as the snippet, and a blank query finds nothing.
        var hits = SessionStore.Search("REPORT");
        var hit = Assert.Single(hits);
        Assert.Equal(("s1", false, "Quarterly report draft"), (hit.Id, hit.TitleHit, hit.Snippet));
        Assert.True(SessionStore.Search("other").Single().TitleHit);
        Assert.Empty(SessionStore.Search("  "));

        // Rename trims the title and collapses the newline and spaces inside it to one space.
        // Saving again with an automatic title and CreatedAt 0 keeps the renamed title and the
        // first CreatedAt of 1.
        SessionStore.Rename("s1", "  Weekly\n sync  ");
        var again = NewSession("s1", "auto title", 4, ("user", "again"));
        again.CreatedAt = 0;
        SessionStore.Save(again);
        Assert.Equal("Weekly sync", SessionStore.GetById("s1")!.Title);
        Assert.Equal(1, SessionStore.GetById("s1")!.CreatedAt);

        // The export starts with the title and ends with the last message under its speaker
        // heading, 我 for the user. A session with no messages exports as an empty string.
        var export = SessionStore.BuildExportText("s1");
        Assert.StartsWith("Weekly sync\n", export.Replace("\r", ""));
        Assert.EndsWith("—— 我 ——\nagain", export.Replace("\r", ""));
        Assert.Equal("", SessionStore.BuildExportText("s3"));

        SessionStore.Delete("s3");
        // The count covers only sessions actually removed, so the repeated id and the unknown id
        // add nothing.
        Assert.Equal(1, SessionStore.DeleteMany(new[] { "s2", "s2", "nope" }));
        Assert.Equal("s1", SessionStore.LoadAll().Single().Id);
    }

    [Fact]
    public void SessionStoreFailuresKeepTheStoredSessions()
    {
        var path = Path.Combine(TestSupport.Dir, "VeldaRex", "sessions.json");
        SessionStore.DeleteMany(SessionStore.LoadAll().Select(s => s.Id!));
        SessionStore.Save(NewSession("k1", "Kept", 1));
        SessionStore.Save(NewSession("k2", "Also kept", 2));
        // Another process holds the store while a session is saved.
        using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.ThrowsAny<IOException>(() => SessionStore.Save(NewSession("k3", "New", 3)));
        // The failed save leaves both stored sessions, in their order.
        Assert.Equal(new[] { "k1", "k2" }, SessionStore.LoadAll().Select(s => s.Id));

        // The store's place is taken, so the new list cannot be moved in.
        File.Delete(path);
        // A directory at the store's path makes the save fail. It is removed afterwards so that
        // later tests can write the file again.
        Directory.CreateDirectory(path);
        try { Assert.ThrowsAny<IOException>(() => SessionStore.Save(NewSession("k4", "Lost", 4))); }
        finally { Directory.Delete(path); }
    }
}
