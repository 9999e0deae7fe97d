/*
 * Keeps the recognition conversations in one JSON file in the user's roaming application data
 * folder, and offers load, save, rename, delete, search and plain-text export over them. Each
 * public operation takes one static lock, reads the whole list, changes it in memory and writes
 * the whole list back, so operations within this process never interleave. Writes go to a temp
 * file that then replaces the store in one step. A file that fails to parse is moved aside, so
 * later loads start from an empty list; a file that cannot be read or written throws. The message
 * and session classes are the JSON shapes kept in that file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace VeldaRex.Services
{
    // 带时间戳的一行文本
    public class TimedLine
    {
        [JsonProperty("t")]    public double T { get; set; }
        [JsonProperty("text")] public string? Text { get; set; }
    }

    // 批量识别中的单个文件条目
    public class BatchItem
    {
        [JsonProperty("fileName")]  public string? FileName { get; set; }
        /// <summary>
        /// Optional fields marked NullValueHandling.Ignore are left out of the JSON when they are
        /// null.
        /// </summary>
        [JsonProperty("filePath", NullValueHandling = NullValueHandling.Ignore)]  public string? FilePath { get; set; }
        [JsonProperty("text")]      public string? Text { get; set; }
        [JsonProperty("error", NullValueHandling = NullValueHandling.Ignore)]     public string? Error { get; set; }
        [JsonProperty("timed", NullValueHandling = NullValueHandling.Ignore)]     public List<TimedLine>? Timed { get; set; }
    }

    // 一条会话消息（一次识别/翻译结果）
    public class ChatMessage
    {
        [JsonProperty("role")]    public string? Role { get; set; }     // user / ai
        [JsonProperty("content")] public string? Content { get; set; }  // 纯文本
        [JsonProperty("taskKind", NullValueHandling = NullValueHandling.Ignore)] public string? TaskKind { get; set; }
        [JsonProperty("taskFile", NullValueHandling = NullValueHandling.Ignore)] public string? TaskFile { get; set; }

        // 带时间戳的结果区
        [JsonProperty("timed", NullValueHandling = NullValueHandling.Ignore)] public List<TimedLine>? Timed { get; set; }

        // 批量 OCR 的逐文件结果
        [JsonProperty("items", NullValueHandling = NullValueHandling.Ignore)] public List<BatchItem>? Items { get; set; }
    }

    // 一条会话（左侧列表的一项）
    public class Session
    {
        [JsonProperty("id")]        public string? Id { get; set; }
        [JsonProperty("title")]     public string? Title { get; set; }
        // 用户手动重命名过的会话：之后 autoTitle 不再改写标题，保证自己取的名字不会被啃掉
        [JsonProperty("titleLocked")] public bool TitleLocked { get; set; }
        [JsonProperty("createdAt")] public long CreatedAt { get; set; }
        [JsonProperty("updatedAt")] public long UpdatedAt { get; set; }
        /// <summary>
        /// Starts as an empty list; Search and BuildExportText still guard against a null list.
        /// </summary>
        [JsonProperty("messages")]  public List<ChatMessage> Messages { get; set; } = new();
    }

    // 搜索命中结果：不含完整 Messages 以避免全量返回
    public class SessionSearchHit
    {
        [JsonProperty("id")] public string? Id { get; set; }
        [JsonProperty("title")] public string? Title { get; set; }
        [JsonProperty("updatedAt")] public long UpdatedAt { get; set; }
        // 命中摘要（最多 60 字），命中类型：title 或 message
        [JsonProperty("snippet")] public string? Snippet { get; set; }
        /// <summary>
        /// Set when the query matched the title; in that case Snippet is null because the messages
        /// are not searched.
        /// </summary>
        [JsonProperty("titleHit")] public bool TitleHit { get; set; }
    }

    // 会话仓库：整个会话清单放在一个 JSON 文件里
    // 每次读写都整文件进出
    public static class SessionStore
    {
        /// <summary>
        /// Guards every read-modify-write, but only serializes callers inside this process.
        /// </summary>
        private static readonly object _lock = new();

        private static string StorePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VeldaRex", "sessions.json");

        public static List<Session> LoadAll()
        {
            // Returns a freshly loaded list on each call; changes to it are not stored until a
            // session is passed to Save.
            lock (_lock) return LoadAllInternal();
        }

        public static Session? GetById(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // Loads the whole file just to find one session; the first session with a matching Id
            // wins.
            lock (_lock) return LoadAllInternal().FirstOrDefault(s => s.Id == id);
        }

        // 按 Id 覆盖保存整个会话
        public static void Save(Session session)
        {
            // Sessions without an Id are ignored, since the Id is the key used for overwriting.
            if (session == null || string.IsNullOrEmpty(session.Id)) return;
            lock (_lock)
            {
                var all = LoadAllInternal();
                int i = all.FindIndex(s => s.Id == session.Id);
                if (i >= 0)
                {
                    // 标题锁：用户对这条会话手动改过名字就不能被 autoTitle 静默推翻
                    var prev = all[i];
                    // An incoming unlocked copy cannot replace a locked title: the stored title is
                    // kept and the lock is carried over. A caller that sets TitleLocked itself can
                    // still change the title.
                    if (prev.TitleLocked && !session.TitleLocked)
                    {
                        session.Title = prev.Title;
                        session.TitleLocked = true;
                    }
                    // A CreatedAt of zero or less is taken from the stored copy, so callers need
                    // not carry it.
                    if (session.CreatedAt <= 0) session.CreatedAt = prev.CreatedAt;
                    all[i] = session;
                }
                else
                {
                    // Sessions with new Ids are appended at the end of the list.
                    all.Add(session);
                }
                WriteAllInternal(all);
            }
        }

        public static void Rename(string id, string title)
        {
            if (string.IsNullOrEmpty(id)) return;
            // Example: "  Meeting\n notes  " becomes "Meeting notes".
            string t = NormalizeTitle(title);
            if (t.Length == 0) return; // 拒绝空标题，避免侧边栏显示空白行
            lock (_lock)
            {
                var all = LoadAllInternal();
                var s = all.FirstOrDefault(x => x.Id == id);
                if (s == null) return;
                s.Title = t;
                // Setting the lock makes later Save calls keep this name.
                s.TitleLocked = true;
                WriteAllInternal(all);
            }
        }

        public static void Delete(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            lock (_lock)
            {
                var all = LoadAllInternal();
                // The file is rewritten only when something was removed.
                if (all.RemoveAll(s => s.Id == id) > 0)
                    WriteAllInternal(all);
            }
        }

        // 按标题或消息内容搜索会话（大小写不敏感；按更新时间倒序）；空查询返回空列表
        public static List<SessionSearchHit> Search(string query, int limit = 50)
        {
            var result = new List<SessionSearchHit>();
            // A blank query returns no hits rather than every session.
            if (string.IsNullOrWhiteSpace(query)) return result;
            string q = query.Trim();
            lock (_lock)
            {
                // Sessions are visited newest first, and the limit is checked before each one. At
                // most limit hits come back, and they are the most recent matches; a limit of zero
                // or less returns nothing.
                foreach (var s in LoadAllInternal().OrderByDescending(x => x.UpdatedAt))
                {
                    if (result.Count >= limit) break;
                    bool titleHit = !string.IsNullOrEmpty(s.Title) && s.Title.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
                    string? bodyHit = null;
                    // Messages are scanned only when the title missed, and only up to the first
                    // message that contains the query.
                    if (!titleHit && s.Messages != null)
                    {
                        foreach (var msg in s.Messages)
                        {
                            if (string.IsNullOrEmpty(msg.Content)) continue;
                            int idx = msg.Content.IndexOf(q, StringComparison.OrdinalIgnoreCase);
                            if (idx >= 0) { bodyHit = MakeSnippet(msg.Content, idx, q.Length); break; }
                        }
                    }
                    if (titleHit || bodyHit != null)
                    {
                        result.Add(new SessionSearchHit
                        {
                            Id = s.Id,
                            Title = s.Title ?? "未命名会话",
                            UpdatedAt = s.UpdatedAt,
                            Snippet = bodyHit,
                            TitleHit = titleHit,
                        });
                    }
                }
            }
            return result;
        }

        // 从命中位置前 20 字符起取 60 字符作为摘要，保留关键词上下文
        private static string MakeSnippet(string content, int idx, int len)
        {
            // Example: a match at index 50 in 100 characters gives start 30 and end 90, shown as
            // "…" plus characters 30–89 plus "…". A match at index 5 starts at 0 with no leading
            // mark. The window is always 60 characters from start, whatever the query length.
            int start = Math.Max(0, idx - 20);
            int end = Math.Min(content.Length, start + 60);
            // Line feeds become spaces so the snippet stays on one line.
            string part = content.Substring(start, end - start).Replace('\n', ' ');
            return (start > 0 ? "…" : "") + part + (end < content.Length ? "…" : "");
        }

        // 批量删除，一次加锁、一次落盘，用于大量会话一键清除
        public static int DeleteMany(IEnumerable<string> ids)
        {
            // The set drops duplicate ids, and a null sequence counts as empty.
            var set = new HashSet<string>(ids ?? Enumerable.Empty<string>());
            if (set.Count == 0) return 0;
            lock (_lock)
            {
                var all = LoadAllInternal();
                int before = all.Count;
                // The count returned is those actually removed, which is fewer than the ids passed
                // in when some are unknown or repeated.
                all.RemoveAll(s => set.Contains(s.Id));
                int removed = before - all.Count;
                if (removed > 0) WriteAllInternal(all);
                return removed;
            }
        }

        // 把整条会话拼成纯文本（无消息时返回空串，避免写出空文件）；供导出会话使用
        public static string BuildExportText(string id)
        {
            // GetById takes the lock itself; the text is then built outside the lock from the
            // loaded copy.
            var s = GetById(id);
            if (s == null) return "";
            var sb = new StringBuilder();
            string t = NormalizeTitle(s.Title);
            sb.AppendLine(t.Length > 0 ? t : "未命名会话");
            sb.AppendLine($"导出时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}");

            int n = 0;
            foreach (var m in s.Messages ?? new List<ChatMessage>())
            {
                if (string.IsNullOrEmpty(m.Content)) continue;
                sb.AppendLine();
                // Any role other than "user" is labeled as the assistant side.
                sb.AppendLine(m.Role == "user" ? "—— 我 ——" : "—— 幕析 ——");
                sb.AppendLine(m.Content);
                n++;
            }
            // Messages with empty content are not counted. TrimEnd drops the final line break left
            // by AppendLine.
            return n == 0 ? "" : sb.ToString().TrimEnd();
        }

        // 标题重排：空白折叠、限长 30 字。完全空则返回空串（调用方需判断）
        private static string NormalizeTitle(string? title)
        {
            if (string.IsNullOrWhiteSpace(title)) return "";
            // Splitting on spaces, tabs and line breaks with empty entries removed collapses every
            // run of them to a single space and trims both ends.
            string collapsed = string.Join(" ", title.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
            // The 30-character limit counts UTF-16 units.
            return collapsed.Length <= 30 ? collapsed : collapsed.Substring(0, 30);
        }

        private static List<Session> LoadAllInternal()
        {
            try
            {
                // A missing file yields an empty list without quarantine, and a file holding JSON
                // null also yields an empty list.
                if (!File.Exists(StorePath)) return new List<Session>();
                return JsonConvert.DeserializeObject<List<Session>>(File.ReadAllText(StorePath)) ?? new List<Session>();
            }
            catch (JsonException ex)
            {
                // A read failure such as a locked file is thrown to the caller, so Save does not
                // rewrite the store from an empty list.
                // JSON 损坏常见于上次写入被强杀。改名留存坏档而不是留原地，否则每次启动都立刻
                // 再次失败；损坏档也方便排查
                QuarantineCorruptStore(ex);
                return new List<Session>();
            }
        }

        /// <summary>
        /// The corrupt file is renamed with a per-second timestamp. If that name already exists,
        /// the move throws and is ignored, leaving the file in place.
        /// </summary>
        private static void QuarantineCorruptStore(Exception cause)
        {
            try
            {
                if (!File.Exists(StorePath)) return;
                var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                var corruptPath = Path.Combine(Path.GetDirectoryName(StorePath)!, $"sessions.corrupt-{stamp}.json");
                File.Move(StorePath, corruptPath);
            }
            catch (Exception) { }
        }

        private static void WriteAllInternal(List<Session> all)
        {
            string? tempPath = null;
            // Any failure is thrown on to callers such as Save and Rename, and the finally block
            // removes the leftover temp file.
            try
            {
                string dir = Path.GetDirectoryName(StorePath)!;
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                string json = JsonConvert.SerializeObject(all);
                tempPath = StorePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                // Written as UTF-8 without a byte-order mark.
                File.WriteAllText(tempPath, json, new UTF8Encoding(false));
                if (File.Exists(StorePath))
                {
                    // File.Replace needs an existing target, so the first write falls back to
                    // Move.
                    File.Replace(tempPath, StorePath, null);
                }
                else
                {
                    File.Move(tempPath, StorePath);
                }
                // Clearing tempPath marks success, so the finally block does not try to delete the
                // renamed file.
                tempPath = null;
            }
            finally
            {
                if (tempPath != null)
                {
                    try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                }
            }
        }
    }
}
