/*
 * Streams an AI reply for one piece of text. ChatStreamAsync builds a system prompt from the scene
 * default or a custom prompt, adds as much recent history as the size budget allows, and posts it
 * through one shared HttpClient. It then reads the response line by line as server-sent events.
 * Connection faults, non-success statuses and error frames all surface as AiChatException with a
 * message meant for display, while cancellation by the caller passes through unchanged. Each data
 * frame is checked for an error object first and only then parsed for its incremental text, which
 * is yielded as it arrives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace VeldaRex.Services
{
    /// <summary>
    /// AI对话服务 - 调用服务端 AI 代理（SSE流式）
    /// ChatGPT-Next-Web 返回的是标准 SSE 格式: data: {"choices":[{"delta":{"content":"..."}}]}
    /// </summary>
    public class AiChatService
    {
        /// <summary>
        /// One client serves all instances and calls, and its five-minute timeout leaves room for
        /// long streamed replies.
        /// </summary>
        private static readonly HttpClient _httpClient;
        private static readonly string ApiUrl;

        // 超过这个长度时按需截取，避免超出模型上下文窗口
        private const int MaxTotalPrompt = 30000;

        static AiChatService()
        {
            ApiUrl = "https://api.service.example/erwem/ai/proofread";

            var handler = new HttpClientHandler();
            _httpClient = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromMinutes(5)
            };
        }

        /// <summary>
        /// 各场景对应的默认系统提示词；传入了自定义提示词时优先使用自定义的。
        /// </summary>
        private static string GetSystemPrompt(string scene, string scenePrompt)
        {
            // A non-blank custom prompt replaces the scene default entirely, trimmed of
            // surrounding whitespace.
            if (!string.IsNullOrWhiteSpace(scenePrompt))
                return scenePrompt.Trim();

            // Any scene other than translate, proofread or summary, including null, falls to the
            // general assistant prompt.
            return scene switch
            {
                "translate" =>
                    "你是专业翻译。用户给出的是 OCR（文字识别）从屏幕、视频字幕或图片中提取的文本。\n" +
                    "请遵守：\n" +
                    "- 先判断语言：中文译成英文，英文及其他语言译成中文；\n" +
                    "- 译文贴合原文语域：字幕与对白按口语短句处理，合同、技术文档用正式措辞，不扩写也不压缩；\n" +
                    "- 保持输入的行数与行序，一行原文对应一行译文，不要合并或拆分行，也不要删掉重复的行；\n" +
                    "- 看着像识别错误、残缺或乱码的片段照原样保留，不要先猜测补全再翻译；\n" +
                    "- 人名、地名、机构名、型号、数字与单位不意译；\n" +
                    "- 只输出译文，不要解释、不要附上原文、不要加引号或代码块。",

                "proofread" =>
                    "你是 OCR 结果校对专家。用户给出的是文字识别（OCR）从屏幕、视频字幕或图片中提取的文本，不是人手工写下的字。正常情况下识别是准确的，所以你的任务是挑出少量“看错字形”造成的错字，而不是改写这段文字。请照 OCR 特有的错法来查：\n" +
                    "1. 形近字误认：已/己、未/末、曰/日、戊/戌/戍、来/米，以及偏旁部件相同的字互相认错；\n" +
                    "2. 生僻字、人名用字被认成形近的常见字，要结合上下文换回原字；\n" +
                    "3. 字被拆开或粘连：一个字裂成两个部件、上下两行的字并成一行、词中间多出空格；\n" +
                    "4. 标点缺失、错认或全半角混乱；\n" +
                    "5. 数字与字母混淆：0/O、1/l、2/Z、5/S、8/B；\n" +
                    "6. 每行开头或结尾可能丢字（笔画少的短字最容易丢），也可能多出本来没有的字（把噪点、水印或上一句的残影认成了字）。\n" +
                    "请遵守：\n" +
                    "- 只改识别错误：不改措辞、不润色、不做同义替换；\n" +
                    "- 拿不准就不改：只在“这个字几乎可以肯定是看错了”时才动手，绝不要按读音猜字；\n" +
                    "- 补字和删字要格外克制：只有上下文让你确信丢了哪个字、或哪个字是凭空多出来的，才补或删，否则保留原样；\n" +
                    "- 保持输入的行数与行序：不要为了排版合并或拆分行，更不要因为两行看着重复就删掉一行——重复可能正是台词本身在重复；\n" +
                    "- 输出语言与输入一致，只输出校对后的文本，不要解释、不要标出改了哪里。",

                "summary" =>
                    "你是内容分析助手。对用户给出的文本做简明摘要，提炼要点，使用中文输出。",

                _ =>
                    "你是幕析图像AI助手，一个专注视觉内容处理的桌面智能体。请用简洁准确的中文回答用户问题。"
            };
        }

        /// <summary>
        /// 在场景系统提示词之后附上历史对话，让同一个会话里的后续问题能理解前文。
        /// 始终按「最近优先」截取：当前输入往往很长（一段校对可能上万字），若按固定顺序
        /// 从最早一条累加，会把所有后续轮次挤掉、历史窗口形同虚设；从最近一条往前塞，
        /// 才能在超限时丢掉的是最旧的对话，保住最贴近当前问题的上下文。
        /// </summary>
        private static string BuildSystemPrompt(string scene, string scenePrompt, string text, List<ChatMessage> history)
        {
            var basePrompt = GetSystemPrompt(scene, scenePrompt);
            // Without history the scene prompt is returned as is, with no header appended.
            if (history == null || history.Count == 0) return basePrompt;

            const string header = "\n\n以下是你与用户此前的对话历史，仅用于理解上下文，请勿在回复中重复：";
            // The budget is what remains of MaxTotalPrompt after the user's text, the scene prompt
            // and the header. For example, 29,000 characters of text with a 1,200-character prompt
            // leaves a negative budget, so history is dropped and only the scene prompt is
            // returned.
            int budget = MaxTotalPrompt - (text?.Length ?? 0) - basePrompt.Length - header.Length;
            if (budget <= 0) return basePrompt;

            var chosen = new List<string>();
            int used = 0;
            for (int i = history.Count - 1; i >= 0; i--)
            {
                var msg = history[i];
                // Null or blank entries are skipped without ending the loop, so older usable
                // entries can still be added.
                if (msg == null || string.IsNullOrWhiteSpace(msg.Content)) continue;
                // Any role other than exactly "user" is labelled as the assistant.
                var role = msg.Role == "user" ? "用户" : "助手";
                var prefix = "\n" + role + ": ";
                var piece = prefix + msg.Content;
                if (used + piece.Length <= budget)
                {
                    chosen.Add(piece);
                    used += piece.Length;
                    continue;
                }
                // 装不下整句的那条裁一截带省略号放进去，
                // 比直接丢弃好——模型至少知道那里原本说过话；再往前的就一律丢弃。
                int keep = budget - used - prefix.Length - 1;
                // keep reserves one character for the ellipsis. With a budget of 100, 80 already
                // used and a five-character prefix, keep is 14, and prefix plus 14 characters plus
                // the ellipsis fill exactly 100. Zero or less means not even one character fits,
                // so nothing more is added.
                if (keep <= 0) break;
                chosen.Add(prefix + msg.Content.Substring(0, keep) + "…");
                break;
            }

            // If every entry was blank or the newest one could not fit a single character, no
            // header is added.
            if (chosen.Count == 0) return basePrompt;
            // 从最近往前塞，chosen 里是「最近 → 最早」，翻一遍才是对话顺序
            chosen.Reverse();

            var sb = new StringBuilder(basePrompt);
            sb.Append(header);
            foreach (var line in chosen) sb.Append(line);
            return sb.ToString();
        }

        /// <summary>
        /// 取流式响应头；连接层面的故障（连不上、超时）翻成用户能看懂的提示再抛出去。
        ///
        /// 用户主动取消产生的 OperationCanceledException 原样放行，那不是故障。
        /// </summary>
        private static async Task<HttpResponseMessage> SendWithFriendlyErrorAsync(
            HttpRequestMessage request, CancellationToken ct)
        {
            try
            {
                // ResponseHeadersRead returns as soon as the headers arrive, so the body can be
                // read as a stream instead of being buffered whole.
                return await _httpClient.SendAsync(request,
                    HttpCompletionOption.ResponseHeadersRead, ct);
            }
            catch (Exception ex) when (ex is OperationCanceledException || ex is HttpRequestException)
            {
                // When the caller's token is cancelled, the original exception is rethrown.
                // Otherwise an OperationCanceledException here comes from the client's own timeout
                // and is reported as one.
                if (ct.IsCancellationRequested) throw;
                throw new AiChatException(ex is OperationCanceledException
                    ? "AI 服务响应超时，请稍后重试"
                    : "连不上 AI 服务，请检查网络后重试");
            }
        }

        /// <summary>
        /// 只在确实是错误帧时认，文本帧里恰好带上个 "error" 字样不能把正常回复毁掉。
        /// 错误判定严格按 {"error":"..."} 来，不能搜子串：对话内容本身可能带这个词。
        /// </summary>
        private static string ParseSseError(string data)
        {
            try
            {
                using var doc = JsonDocument.Parse(data);
                // Only a top-level "error" property counts. A null value yields a generic message
                // rather than null, so the frame is still treated as an error.
                if (doc.RootElement.TryGetProperty("error", out var err))
                    return err.GetString() ?? "AI服务返回未知错误";
            }
            catch (JsonException)
            {
                // 不是 JSON 就不是错误帧，交给后面当成文本处理
            }
            // Null tells ChatStreamAsync that this is not an error frame.
            return null;
        }

        /// <summary>
        /// 从 SSE data 片段里取出增量文本。
        /// ChatGPT-Next-Web 返回结构: {"choices":[{"delta":{"content":"文字"}}]}
        /// </summary>
        private static string ParseSseChunk(string data)
        {
            try
            {
                using var doc = JsonDocument.Parse(data);
                var root = doc.RootElement;

                // Only the first choice is read. Frames without choices, delta or content return
                // null and are skipped by the caller.
                if (root.TryGetProperty("choices", out var choices) && choices.GetArrayLength() > 0)
                {
                    var choice = choices[0];
                    if (choice.TryGetProperty("delta", out var delta) &&
                        delta.TryGetProperty("content", out var content))
                    {
                        return content.GetString();
                    }
                }
            }
            catch (JsonException)
            {
                // 忽略无法解析的 chunk
            }
            return null;
        }

        /// <summary>
        /// 流式对话 - 逐块返回AI回复文本
        /// </summary>
        public async IAsyncEnumerable<string> ChatStreamAsync(string text, string scene,
            string scenePrompt, string userToken, List<ChatMessage> history = null,
            [EnumeratorCancellation] CancellationToken ct = default)
        {
            // Null or empty text ends the stream at once without sending a request.
            if (string.IsNullOrEmpty(text))
                yield break;

            var requestBody = new Dictionary<string, object>
            {
                { "text", text },
                { "stream", true },
                { "systemPrompt", BuildSystemPrompt(scene, scenePrompt, text, history) }
            };

            var json = JsonSerializer.Serialize(requestBody);
            var request = new HttpRequestMessage(HttpMethod.Post, ApiUrl)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };

            if (!string.IsNullOrEmpty(userToken))
                request.Headers.Add("Authorization", "Bearer " + userToken);

            // The using scope spans the whole iterator, so the response and its connection are
            // released when the caller finishes or stops enumerating.
            using var response = await SendWithFriendlyErrorAsync(request, ct);

            if (!response.IsSuccessStatusCode)
            {
                var errorBody = await response.Content.ReadAsStringAsync();

                // Known statuses get specific messages. Any other failure shows its numeric code,
                // so a 502 appears in the text as 502.
                string errorMessage = response.StatusCode switch
                {
                    HttpStatusCode.Unauthorized => "登录已过期，请重新登录",
                    HttpStatusCode.Forbidden => "无权限使用AI功能，请升级会员",
                    HttpStatusCode.TooManyRequests => "请求过于频繁，请稍后再试",
                    HttpStatusCode.RequestEntityTooLarge => "文本过长，请分批处理",
                    _ => $"AI 服务暂时不可用（{(int)response.StatusCode}），请稍后重试"
                };

                throw new AiChatException(errorMessage);
            }

            using var stream = await response.Content.ReadAsStreamAsync();

            using var reader = new StreamReader(stream, Encoding.UTF8);

            while (true)
            {
                string line;
                try
                {
                    // Passing ct lets a caller cancel while waiting for the next line, and the
                    // filter below leaves that cancellation unwrapped.
                    line = await reader.ReadLineAsync(ct);
                }
                catch (Exception ex) when (ex is IOException || ex is HttpRequestException ||
                                            (ex is OperationCanceledException && !ct.IsCancellationRequested))
                {
                    // 读流时掐断（半路上网关超时、代理掉线）和起头失败一样是连接层故障，
                    // 同样不能让原始异常冒到界面上
                    throw new AiChatException("AI 回复中断了，请重试");
                }
                // Null marks the end of the stream, which ends the reply even without a [DONE]
                // frame.
                if (line == null) break;
                // Blank lines separate SSE events and carry no data.
                if (string.IsNullOrEmpty(line)) continue;

                // 兼容两种写法: "data: xxx" 和 "data:xxx"
                string data = null;
                if (line.StartsWith("data: "))
                    data = line.Substring(6).Trim();
                else if (line.StartsWith("data:"))
                    data = line.Substring(5).Trim();

                // Lines without a data prefix, such as event or comment lines, are ignored.
                if (data == null) continue;
                // The [DONE] sentinel ends the reply before any JSON parsing.
                if (data == "[DONE]") break;

                // 错误帧按 {"error":"..."} 判定，不搜子串，避免回复内容里的 "error" 被当成报错
                var errorText = ParseSseError(data);
                if (errorText != null)
                    throw new AiChatException(errorText);

                var content = ParseSseChunk(data);
                if (!string.IsNullOrEmpty(content))
                    yield return content;
            }
        }
    }

    /// <summary>
    /// AI 对话失败时抛出的异常，Message 可直接展示给用户
    /// </summary>
    public class AiChatException : Exception
    {
        public AiChatException(string message) : base(message) { }
    }
}
