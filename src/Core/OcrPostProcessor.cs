/*
 * Cleans one recognized text string through a fixed chain of private passes called from Process,
 * most of which take and return a string, with Process returning an empty string as soon as a pass
 * leaves nothing. The chain first normalizes the text: it removes control characters and edge
 * symbols and applies two phrase corrections. It then drops whole short texts that are a lone rare
 * character or a listed two-character function-word pair. Next it trims single edge characters
 * judged as misreads, brackets or punctuation, and finally removes Latin-letter noise. Letter
 * noise is judged by IsNonsenseLetterSequence: two passes in Process call it in conservative mode,
 * and IsNonsenseText calls it in non-conservative mode as the last gate. No state is shared
 * between calls, because the only static fields are read-only lookup tables and every other table
 * is built inside the method that uses it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace VeldaRex.Core
{
    /// <summary>
    /// 后置过滤器：清洗 OCR/AI 识别结果中的明显噪点
    /// </summary>
    public static class OcrPostProcessor
    {
        /// <summary>
        /// 词尾幻觉字 → 允许出现在它前面的字（前一个字不在集合中时视为幻觉并剥掉）
        /// </summary>
        private static readonly Dictionary<char, HashSet<char>> TrailingHallucinationValidPrev = new()
        {
            { '一', new HashSet<char> { '第', '唯', '统', '同', '专', '万', '合', '如', '不', '划', '归', '单', '纯', '始', '终', '上', '下' } },
            { '你', new HashSet<char> { '是', '有', '和', '跟', '给', '让', '对', '向', '问', '看', '告', '带', '帮', '拉', '推', '陪', '求', '请', '叫', '爱', '想', '恨', '管', '信', '怨', '怪', '谢', '念', '随', '当' } },
            { '蓝', new HashSet<char> { '蔚', '宝', '天', '深', '浅', '淡', '藏', '翠', '碧', '靛', '海', '蓝', '科', '格', '阿' } }
        };

        /// <summary>
        /// 真实英文常用词不能误判为噪点
        /// </summary>
        private static readonly string[] KnownRealEnglish = {
            // 绝对常用
            "ok", "no", "hi", "go", "up", "on", "in", "at", "to", "is", "it", "of", "or",
            "an", "so", "do", "by", "if", "my", "we", "he", "me", "us", "am", "pm", "tv", "vs", "dj", "id", "ip",
            "qq", "vip",
            // 3-4 字
            "the", "and", "for", "are", "but", "not", "you", "all", "can", "had", "her", "was", "one", "our", "out",
            "day", "get", "has", "him", "his", "how", "its", "let", "may", "new", "now", "old", "see", "way", "who",
            "did", "got", "put", "say", "she", "too", "use", "yes", "yet", "love", "life", "time", "good", "come",
            "know", "take", "make", "like", "just", "over", "back", "with", "from", "have", "been", "will", "your",
            "they", "this", "that", "what", "when", "were", "them", "than", "then", "some", "very", "also", "more",
            "much", "here", "well", "only", "into",
            // 更长的常用词
            "allow", "call", "ball", "wall", "coal", "doll", "local", "lawn", "loan", "wool", "yawn", "bawl",
            "below", "follow", "common", "balance", "always",
            // 缩写/品牌术语
            "usa", "ceo", "cfo", "app", "web", "api", "pdf", "gif", "cpu", "gpu", "ktv", "diy", "wifi", "baby",
            "cool", "help", "stop", "miss", "name", "please", "sorry", "thank", "hello", "world", "balloon",
            "banana", "canyon", "cowboy", "volcano", "balcony", "lobby",
            // 其他常见词
            "cannon", "canal", "anyway", "noway", "bowl", "claw", "blow", "bacon", "cocoa"
        };


        /// <summary>
        /// 处理识别结果（主入口）
        /// </summary>
        /// <param name="text">原始识别文本</param>
        /// <returns>清洗后的文本，空白或无意义文本返回空字符串</returns>
        public static string Process(string text)
        {
            // Null and empty input both come back as string.Empty, and every later return is
            // either string.Empty or a string produced by string or Regex operations, so Process
            // never returns null.
            if (string.IsNullOrEmpty(text)) return string.Empty;

            // 去掉控制字符和首尾空白
            text = Regex.Replace(text, @"[\x00-\x1F\x7F-\x9F]", "");
            // The control-character class also removes tabs and line breaks, so a multi-line
            // result is joined without a separator, e.g. "ab\ncd" becomes "abcd". The two Regex
            // lines after this trim then remove every leading and trailing run of characters that
            // is not an ideograph in the three listed ranges, an ASCII letter or a digit,
            // including quotes, brackets and spaces.
            text = text.Trim();

            // 去掉开头的标点符号（除了中文和英文字母数字）
            text = Regex.Replace(text, @"^[^\u4e00-\u9fff\u3400-\u4dbf\uf900-\ufaffa-zA-Z0-9]+", "");
            // 去掉结尾的标点符号
            text = Regex.Replace(text, @"[^\u4e00-\u9fff\u3400-\u4dbf\uf900-\ufaffa-zA-Z0-9]+$", "");

            // Input made only of symbols ends here, e.g. "!?" becomes empty. From now on both
            // edges are ideographs, letters or digits, so the later punctuation and bracket passes
            // only see a symbol at an edge after the '勳' strip or the trailing-character strip has
            // exposed one.
            if (string.IsNullOrEmpty(text)) return string.Empty;

            // 在所有过滤之前纠正常见错误识别
            text = CorrectCommonMisrecognizedPhrases(text);

            // 过滤过短的无意义文本
            text = FilterShortMeaninglessText(text);
            if (string.IsNullOrEmpty(text)) return string.Empty;

            // 处理开头和结尾的错误识别字符
            text = ProcessStartEndMisrecognizedChars(text);
            if (string.IsNullOrEmpty(text)) return string.Empty;

            // 过滤词尾幻觉字
            text = StripTrailingHallucinationChar(text);
            if (string.IsNullOrEmpty(text)) return string.Empty;

            // 处理开头的标点和括号
            text = ProcessStartPunctuation(text);
            // Edge punctuation and unmatched brackets are handled only after the '勳' and
            // trailing-character strips, because those are the steps that can uncover them.
            text = ProcessEndBracket(text);

            // 处理尾部噪点和尾部相似字误识别
            text = ProcessTrailingNoise(text);
            // The noise pass runs before the look-alike pass, so in "时钟中 A" the trailing " A" goes
            // first and the exposed '中' is then dropped as a look-alike of '钟', giving "时钟".
            text = ProcessTrailingSimilarChar(text);

            // 处理中文+单个英文字母混识别的情况
            text = ProcessSingleEnglishInChinese(text);

            // 过滤短文本中「单个汉字+单个字母」的组合
            text = FilterChineseLetterMix(text);

            // 过滤中文中混入的无意义英文字母
            text = FilterNonsenseEnglishInChinese(text);
            if (string.IsNullOrEmpty(text)) return string.Empty;

            // 强制过滤所有【单独出现】的无意义字母（独立token形式的噪声）
            text = FilterStandaloneNonsenseLetters(text);
            // FilterStandaloneNonsenseLetters can drop every token, e.g. a text that is only
            // "eiwT" (mixed case) becomes empty here.
            if (string.IsNullOrEmpty(text)) return string.Empty;

            // 检查是否为无意义的字母序列文本
            if (IsNonsenseText(text)) return string.Empty;

            // Reaching this line means IsNonsenseText, which uses the non-conservative rules, did
            // not reject the text; letter-only text that survived the conservative passes, such as
            // "lawb", is rejected there by the 90% letter-set rule.
            return text;
        }

        /// <summary>
        /// 纠正常见误识别短语（如"什公"、"怎公"）
        /// </summary>
        private static string CorrectCommonMisrecognizedPhrases(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;

            // Runs before the short-text filter, so a text like "什公" is judged only after it has
            // become "什么".
            var correctionMap = new Dictionary<string, string>
            {
                { "什公", "什么" }, // "么"被识别成"公"
                { "怎公", "怎么" }, // "么"被识别成"公"
            };

            foreach (var kvp in correctionMap)
            {
                if (text.Contains(kvp.Key))
                {
                    // String.Replace is ordinal and replaces every occurrence, e.g. "你怎公了" becomes
                    // "你怎么了"; neither replacement contains either key, so the order of the two
                    // entries does not change the result.
                    text = text.Replace(kvp.Key, kvp.Value);
                }
            }

            return text;
        }

        /// <summary>
        /// 过滤去掉标点后过短且没有实际含义的文本
        /// 1. 去掉标点和空白后只剩一个字：只有明确的生僻字才过滤，其他单字保留
        /// 2. 只剩两个字：属于常见虚词/助词组合的过滤
        /// </summary>
        private static string FilterShortMeaninglessText(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;

            // \s removes Unicode whitespace and \p{P} every Unicode punctuation category, so "好！"
            // and " 好 " both count as length 1; only the length checks use this stripped copy, and
            // a kept text is returned unchanged.
            string cleanText = Regex.Replace(text, @"[\s\p{P}]", "");

            if (cleanText.Length == 1)
            {
                // 只过滤明确的生僻字（极少用的古字），常用字保留
                string uncommonChars = "勳勛廢巖鬱龘龕鬮鬣鬚"; // 这些才是真正的生僻字

                // Only the ten listed characters are rejected; any other single character,
                // including a digit or a letter, passes with its surrounding punctuation intact.
                if (uncommonChars.Contains(cleanText[0]))
                {
                    return string.Empty;
                }

                // 其他单字都保留
                return text;
            }

            // A two-character remainder is dropped only on an exact, ordered match with the table,
            // e.g. "为了" and "了为" are dropped while "为何" is kept; texts of three or more characters
            // are never rejected here.
            if (cleanText.Length == 2)
            {
                // 这个列表包含大多数常见的中文虚词、助词、介词组合——这些确实无实际含义
                string[] commonCombinations = {
                    "的是", "了是", "中在", "在的", "了的", "和了", "了和", "了在", "在了",
                    "的了", "是了", "了不", "不了", "了有", "有了", "了人", "人了", "了这", "这了",
                    "了中", "中了", "了大", "大了", "了为", "为了", "了上", "上了", "了国", "国了",
                    "了个", "个了", "了们", "们了", "了和", "和了", "了到", "到了", "了说", "说了",
                    "了就", "就了", "了出", "出了", "了会", "会了", "了可", "可了", "了而", "而了",
                    "了那", "那了", "了能", "能了", "了下", "下了", "了好", "好了", "了后", "后了",
                    "了都", "都了", "了学", "学了", "了过", "过了", "了开", "开了", "了手", "手了",
                    "了地", "地了", "了很", "很了", "了心", "心了", "了看", "看了", "了身", "身了",
                    "了发", "发了", "了长", "长了", "了如", "如了", "了女", "女了", "了前", "前了",
                    "了也", "也了", "了时", "时了", "了老", "老了", "了成", "成了", "了高", "高了",
                    "了动", "动了", "了间", "间了", "了进", "进了", "了样", "样了", "了分", "分了",
                    "了信", "信了", "了把", "把了", "了当", "当了", "了与", "与了", "了同", "同了",
                    "了行", "行了", "了些", "些了", "了方", "方了", "了从", "从了", "了才", "才了",
                    "了想", "想了", "了实", "实了", "了本", "本了", "了么", "么了", "了之", "之了",
                    "了问", "问了", "了生", "生了"
                };

                // 直接匹配：这两个确实是无意义组合
                if (commonCombinations.Contains(cleanText))
                {
                    return string.Empty;
                }
            }

            return text;
        }

        /// <summary>
        /// 过滤「中文」与「单个英文字母」混识别
        /// 2-4 字文本中，若整段只是一个汉字加一个字母（字母在前或在后），去掉字母
        /// </summary>
        private static string FilterChineseLetterMix(string text)
        {
            if (string.IsNullOrEmpty(text) || text.Length < 2) return text;

            // Both tallies count only U+4E00–U+9FFF and ASCII letters; digits and other characters
            // add to the length but to neither tally.
            int chineseCount = text.Count(c => c >= '\u4e00' && c <= '\u9fff');
            int englishCount = text.Count(c => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'));

            // 2-4 字文本，必含中文 + 必含英文
            if (text.Length >= 2 && text.Length <= 4 && chineseCount > 0 && englishCount > 0)
            {
                // 拿掉字母，看剩下什么
                string chineseOnly = Regex.Replace(text, @"[a-zA-Z]", "").Trim();

                // Both anchored patterns require the whole text to be exactly one ideograph and
                // one ASCII letter, as in "好a" or "a好", and only the ideograph is returned.
                // Process reaches this after ProcessSingleEnglishInChinese, whose 70% threshold a
                // one-of-two text (50%) cannot meet.
                if (chineseOnly.Length <= 2)
                {
                    // 中文在前+字母在后，或字母在前+中文在后 → 判定为「真词+噪声」
                    if (Regex.IsMatch(text, @"^[\u4e00-\u9fff][a-zA-Z]$") ||
                        Regex.IsMatch(text, @"^[a-zA-Z][\u4e00-\u9fff]$"))
                    {
                        return chineseOnly;
                    }
                }
            }
            return text;
        }


        /// <summary>
        /// 处理开头和结尾的误识别字符（如开头的"勳"）
        /// </summary>
        private static string ProcessStartEndMisrecognizedChars(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;

            // '勳' is also in the single-character list of FilterShortMeaninglessText, so a text
            // that is only '勳' is already gone; here it is peeled off longer texts.
            char[] errorChars = { '勳' }; // 误识别装饰符

            // 处理开头
            while (text.Length > 0 && errorChars.Contains(text[0]))
            {
                // Each removal is followed by Trim, so repeated marks separated by spaces are all
                // removed, e.g. "勳 勳你好" becomes "你好".
                text = text.Substring(1).Trim();
            }

            // 处理结尾
            while (text.Length > 0 && errorChars.Contains(text[text.Length - 1]))
            {
                // The end loop works on what the start loop left, so a text made only of marks and
                // spaces ends as an empty string, which Process checks next.
                text = text.Substring(0, text.Length - 1).Trim();
            }

            return text;
        }
        /// <summary>
        /// Removes up to two final characters that are keys of TrailingHallucinationValidPrev when
        /// the preceding character is not in that key's allowed set. It stops at the first key
        /// whose predecessor is allowed or at the first character that is not a key. For example,
        /// "晴空一蓝" loses '蓝' (its predecessor '一' is not allowed) and then '一' (its predecessor '空'
        /// is not allowed), giving "晴空". "我爱你" is unchanged because '爱' is allowed before '你'.
        /// </summary>
        private static string StripTrailingHallucinationChar(string text)
        {
            // Texts shorter than three characters are left alone, and the loop keeps the same
            // floor, so this step never leaves fewer than two characters.
            if (string.IsNullOrEmpty(text) || text.Length < 3) return text;

            // The cap limits how much one call removes: "你你你你" loses only two characters and comes
            // back as "你你".
            int maxStrips = 2; // 最多去掉2个（防止把真正的句末字删没）
            int stripped = 0;

            while (text.Length >= 3 && stripped < maxStrips)
            {
                char last = text[text.Length - 1];

                // 只检查表中的词尾字（你/蓝/一）
                if (!TrailingHallucinationValidPrev.ContainsKey(last))
                    break;

                // The loop condition guarantees at least three characters, so the character before
                // the last always exists.
                char prev = text[text.Length - 2];

                // 如果上一个字在允许的列表里，说明是合法组合，停止
                if (TrailingHallucinationValidPrev[last].Contains(prev))
                    break;

                // 上一个字不在允许列表里，剥掉词尾字
                text = text.Substring(0, text.Length - 1);
                stripped++;
            }

            return text;
        }



        /// <summary>
        /// 处理开头的标点符号（逗号、问号、感叹号等）
        /// </summary>
        private static string ProcessStartPunctuation(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;

            // ASCII and full-width separators, plus the closers '」' and '』', count as leading
            // punctuation; the two characters at the end of the string are both the ASCII double
            // quote.
            string punctuationChars = ",.?!;:，、，。？！；：」』\"\"";

            // 第一步：去掉开头的所有标点符号（连续的）
            while (!string.IsNullOrEmpty(text))
            {
                char firstChar = text[0];

                // 检查是否为标点符号
                bool isPunctuation = punctuationChars.Contains(firstChar);

                // 特殊处理开引号：单独的开引号去掉，完整的引号对（如"「」"）保留
                if (!isPunctuation && (firstChar == '「' || firstChar == '『' || firstChar == '\"'))
                {
                    // 检查是否是完整的括号对
                    if (text.Length > 1)
                    {
                        // An opening '「' or '『' is kept only when its own closer is the very next
                        // character, as in "「」"; any other leading one is removed like
                        // punctuation, e.g. "「你好」" becomes "你好」" here.
                        char secondChar = text[1];
                        // 完整括号对的开合检查
                        string matchingPairs = "「」『』\"\"";
                        int pairIndex = matchingPairs.IndexOf(firstChar);
                        if (pairIndex >= 0 && pairIndex + 1 < matchingPairs.Length)
                        {
                            char closingChar = matchingPairs[pairIndex + 1];
                            // 如果第二个字符是对应的关闭括号，说明是完整括号对，跳过
                            if (secondChar == closingChar)
                            {
                                // Leaving the loop here also skips the bracket step below for this
                                // text, because its first character is then not '(' or '（'.
                                break; // 跳出循环，保留这个括号对
                            }
                        }
                    }
                    isPunctuation = true;
                }

                if (isPunctuation)
                {
                    // Trim after each removal lets a run like "，、 ？你好" be cleared in one call.
                    text = text.Substring(1).Trim();
                }
                else
                {
                    break;
                }
            }

            // 第二步：处理开头的单个括号（需要特殊逻辑）
            if (!string.IsNullOrEmpty(text))
            {
                char firstChar = text[0];

                if (firstChar == '（' || firstChar == '(')
                {
                    // 检查是否有对应的闭合括号
                    char closingChar = firstChar == '（' ? '）' : ')';
                    // A leading round bracket survives only if its closer appears anywhere in the
                    // text, e.g. "(注)说明" keeps it while "(说明" becomes "说明"; only the first
                    // character is examined.
                    bool hasClosing = text.Contains(closingChar);

                    // 如果没有闭合括号，去掉开头的括号
                    if (!hasClosing)
                    {
                        text = text.Substring(1).Trim();
                    }
                }
            }

            return text;
        }

        /// <summary>
        /// 处理结尾的单个括号
        /// </summary>
        private static string ProcessEndBracket(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;

            char lastChar = text[text.Length - 1];

            // 处理结尾的单个右括号
            if (lastChar == '）' || lastChar == ')')
            {
                char openingChar = lastChar == '）' ? '（' : '(';
                // Mirrors the leading-bracket rule: a final ')' or '）' is dropped only when its
                // opener appears nowhere in the text, and at most one character is removed per
                // call, e.g. "说明)" becomes "说明" while "(注)" is kept.
                bool hasOpening = text.Contains(openingChar);

                // 如果没有对应的开始括号，去掉这个单独的右括号
                if (!hasOpening)
                {
                    text = text.Substring(0, text.Length - 1).Trim();
                }
            }

            return text;
        }

        /// <summary>
        /// 处理常见的尾部噪声：中文结尾后面残留的孤立字母、标点、单字
        /// </summary>
        private static string ProcessTrailingNoise(string text)
        {
            // The five replacements run in this order, each anchored at the end and keeping the
            // ideograph captured as $1. "大家好 A" becomes "大家好", "你好 ，" becomes "你好", "今天天气 好"
            // becomes "今天天气" (the lone ideograph needs at least two ideographs before the space),
            // "你好 abc" becomes "你好" and "大家aa" becomes "大家".
            if (string.IsNullOrEmpty(text)) return text;

            // 检查最后是否有孤立的大写字母（通常是噪点）
            text = Regex.Replace(text, @"([\u4e00-\u9fff])\s+[A-Z]\s*$", "$1"); // 中文+空格+大写字母

            // 检查最后是否有孤立的标点（带前导空格）
            text = Regex.Replace(text, @"([\u4e00-\u9fff])\s+[,.。，;；:：!！?？、]\s*$", "$1"); // 中文+空格+标点

            // 检查最后是否有空格隔开的孤立单个汉字
            text = Regex.Replace(text, @"([\u4e00-\u9fff]{2,})\s+[\u4e00-\u9fff]\s*$", "$1"); // 两个及以上中文+空格+单个中文

            // 检查最后是否有空格隔开的英文噪点字母
            text = Regex.Replace(text, @"([\u4e00-\u9fff])\s+[a-zA-Z]{2,8}\s*$", "$1"); // 中文+空格+2-8个字母

            // 检查是否有英文字母噪点紧贴中文结尾（如"大家aa"）
            text = Regex.Replace(text, @"([\u4e00-\u9fff])[a-zA-Z]{2,8}\s*$", "$1");

            // Each pattern is anchored to the end, so it matches at most once per call; the final
            // Trim removes any whitespace left at either edge.
            return text.Trim();
        }

        /// <summary>
        /// 处理尾部相似字符误识别（如"钟"后的"中"）
        /// </summary>
        private static string ProcessTrailingSimilarChar(string text)
        {
            if (string.IsNullOrEmpty(text) || text.Length < 2) return text;

            // 相似字符映射（倒数第二个字 -> 结尾可能出现的相似误识别字）
            var similarMappings = new Dictionary<char, char[]>
            {
                { '钟', new[] { '中', '钟' } }, // 钟 vs 中

                { '的', new[] { '勺', '白' } }, // 的 vs 勺、白
                { '人', new[] { '入', '八' } }, // 人 vs 入、八
                { '入', new[] { '人', '八' } }, // 入 vs 人、八

                { '日', new[] { '曰', '白' } },
                { '曰', new[] { '日' } },

                { '田', new[] { '由', '甲' } }, // 田 vs 由、甲
                { '由', new[] { '田', '甲' } }, // 由 vs 田、甲
                { '甲', new[] { '田', '由' } }, // 甲 vs 田、由

                { '未', new[] { '末' } }, // 未 vs 末
                { '末', new[] { '未' } }, // 末 vs 未
                { '土', new[] { '士' } }, // 土 vs 士
                { '士', new[] { '土' } }, // 士 vs 土
                { '己', new[] { '已', '巳' } }, // 己 vs 已、巳
                { '已', new[] { '己', '巳' } }, // 已 vs 己、巳
                { '巳', new[] { '己', '已' } }, // 巳 vs 己、已

                { '大', new[] { '太', '天' } }, // 大的噪点：大天 → 大
                { '太', new[] { '大', '天' } }, // 太 vs 大、天
                { '天', new[] { '大', '太' } }, // 天 vs 大、太
                { '夫', new[] { '天', '大' } }, // 夫 vs 天、大

                { '千', new[] { '干', '于' } }, // 千 vs 干、于
                { '干', new[] { '千', '于' } }, // 干 vs 千、于
                { '于', new[] { '千', '干' } }, // 于 vs 千、干

                { '毛', new[] { '手' } }, // 毛 vs 手
                { '手', new[] { '毛' } }, // 手 vs 毛
                { '午', new[] { '牛' } }, // 午 vs 牛
                { '牛', new[] { '午' } }, // 牛 vs 午
                { '王', new[] { '玉', '主' } }, // 王 vs 玉、主
                { '玉', new[] { '王', '主' } }, // 玉 vs 王、主
                { '主', new[] { '王', '玉' } }, // 主 vs 王、玉

                { '刀', new[] { '力', '刃' } }, // 刀 vs 力、刃
                { '力', new[] { '刀', '刃' } }, // 力 vs 刀、刃
                { '刃', new[] { '刀', '力' } }, // 刃 vs 刀、力

                { '万', new[] { '方' } }, // 万 vs 方
                { '方', new[] { '万' } }, // 方 vs 万

                { '义', new[] { '叉' } }, // 义 vs 叉
                { '叉', new[] { '义' } }, // 叉 vs 义
                { '开', new[] { '并' } }, // 开 vs 并
                { '并', new[] { '开' } }, // 并 vs 开
                { '元', new[] { '无' } }, // 元 vs 无
                { '无', new[] { '元' } }, // 无 vs 元
                { '乌', new[] { '鸟' } }, // 乌 vs 鸟
                { '鸟', new[] { '乌' } }, // 鸟 vs 乌
                { '免', new[] { '兔' } }, // 免 vs 兔
                { '兔', new[] { '免' } }, // 兔 vs 免
                { '杭', new[] { '抗' } }, // 杭 vs 抗
                { '抗', new[] { '杭' } }  // 抗 vs 杭
            };

            // 检查结尾单独字符是否为特别的误识别
            char secondLastChar = text[text.Length - 2];
            // When the second-to-last is a key and the last is one of its listed look-alikes, the
            // last is dropped, e.g. "时钟中" becomes "时钟" and "大天" becomes "大"; at most one
            // character is removed per call.
            char lastChar = text[text.Length - 1];

            if (similarMappings.ContainsKey(secondLastChar))
            {
                foreach (var similarChar in similarMappings[secondLastChar])
                {
                    // The inequality rules out the '钟' entry that lists itself, so "钟钟" is kept.
                    if (lastChar == similarChar && lastChar != secondLastChar)
                    {
                        // 去掉结尾的误识别字符
                        return text.Substring(0, text.Length - 1);
                    }
                }
            }

            return text;
        }

        /// <summary>
        /// 过滤中文文本中混入的无意义英文字母（如"俺dd"）
        /// </summary>
        private static string FilterNonsenseEnglishInChinese(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;

            // 检查是否有中文字符
            int chineseCount = text.Count(c => c >= '\u4e00' && c <= '\u9fff');
            // Texts without any ideograph in U+4E00–U+9FFF are returned untouched; letter-only
            // noise is left to FilterStandaloneNonsenseLetters and IsNonsenseText.
            if (chineseCount == 0) return text; // 纯英文文本不处理

            // 检查是否有连续的无意义英文字母组合
            var letterMatches = Regex.Matches(text, @"[a-zA-Z]{2,}");
            // Matches are runs of two or more ASCII letters, so a single letter never matches
            // here.
            if (letterMatches.Count == 0) return text;

            string result = text;
            // 从后向前处理（避免影响索引）
            for (int i = letterMatches.Count - 1; i >= 0; i--)
            {
                // Walking the matches from last to first means each removal only changes the
                // string at or after the current match, so the Index values of earlier matches,
                // taken from the original text, still point at the same characters.
                var match = letterMatches[i];
                string letters = match.Value;

                // 判断是否为无意义字母（严格模式，避免误删真英文词）
                if (IsNonsenseLetterSequence(letters, conservative: true))
                {
                    // Conservative mode skips the letter-share rule, so a match is removed only
                    // through the mixed-case rule, a run of four identical letters or one of the
                    // fixed substrings.
                    int matchStart = match.Index;
                    int matchEnd = match.Index + match.Length;

                    // 向前查找：吸收字母前面的空格
                    while (matchStart > 0 && result[matchStart - 1] == ' ')
                    {
                        matchStart--; // 吸收前面的空格
                    }

                    // 向后查找：吸收字母后面的空格
                    while (matchEnd < result.Length && result[matchEnd] == ' ')
                    {
                        // Only ASCII spaces are absorbed. The gap becomes one space only when text
                        // remains on both sides, e.g. "我 ABcd 你" becomes "我 你", while "ABcd 你"
                        // becomes "你".
                        matchEnd++; // 吸收后面的空格
                    }

                    // 删除整个噪点片段（包括两侧的空格）
                    result = result.Substring(0, matchStart) +
                             (matchStart > 0 && matchEnd < result.Length ? " " : "") +
                             result.Substring(matchEnd);
                }
            }

            return result.Trim();
        }

        /// <summary>
        /// 过滤以空格分隔、单独出现的无意义字母 token
        /// </summary>
        private static string FilterStandaloneNonsenseLetters(string text)
        {
            // Unlike the previous pass, this one runs whether or not the text contains ideographs.
            if (string.IsNullOrEmpty(text)) return text;

            // Splits on the ASCII space only; consecutive spaces give empty tokens, which the loop
            // skips.
            string[] tokens = text.Split(' ', StringSplitOptions.None);
            var kept = new List<string>();

            foreach (var token in tokens)
            {
                if (string.IsNullOrEmpty(token)) continue;

                // 纯字母、长度 2-10 且判定为噪点的 token 丢弃
                bool allLetters = token.All(c => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'));
                // A token is dropped only if it is made entirely of ASCII letters, is 2–10 long
                // and is judged noise in conservative mode, e.g. "hello eiwT 你好" becomes "hello
                // 你好"; tokens mixing letters with ideographs or digits are kept.
                if (allLetters && token.Length >= 2 && token.Length <= 10 && IsNonsenseLetterSequence(token, conservative: true))
                    continue;

                kept.Add(token);
            }

            // Rejoining with single spaces and then collapsing every whitespace run means the
            // result never has two spaces in a row.
            return Regex.Replace(string.Join(" ", kept), @"\s+", " ").Trim();
        }

        /// <summary>
        /// 判断字母序列是否为无意义的OCR噪点
        /// 根据实际测试数据扩展的特征库
        /// </summary>
        /// <param name="conservative">保守模式：只处理最明确的无意义序列，避免误删真实英文缩写</param>
        private static bool IsNonsenseLetterSequence(string letters, bool conservative = false)
        {
            // Empty input and single letters are never noise for this check.
            if (string.IsNullOrEmpty(letters) || letters.Length < 2) return false;

            string lower = letters.ToLower();
            int len = letters.Length;

            // The whitelist is checked on the lowercased form, so "OK", "Ok" and "ok" all return
            // false before any case rule runs.
            if (KnownRealEnglish.Contains(lower)) return false;

            // 纯大写短词 ≤4 个字母：常见缩写/品牌整词放行
            if (letters.All(char.IsUpper) && len <= 4)
            {
                // All-uppercase strings of up to four letters are whitelisted only by an exact
                // match with this list; an unlisted one such as "ABCD" falls through to the later
                // rules.
                if (new[] { "AA", "BB", "CC", "DD", "OK", "TV", "VS", "DJ", "ID", "IP", "QQ", "AI",
                        "HR", "IT", "UK", "US", "VIP", "CEO", "CFO", "CTO", "APP", "CPU", "GPU", "RAM", "USB",
                        "LED", "DVD", "GPS", "NBA", "FIFA" }.Contains(letters))
                    return false;
            }

            // 大小写混排：只有「首字大写+后续全小写」才继续检查，其余混排视为噪点
            bool hasUp = letters.Any(char.IsUpper);
            bool hasLow = letters.Any(char.IsLower);
            // Mixed case counts as noise unless the first letter is uppercase and all the rest are
            // lowercase: "Hello" goes on to the later checks, while "eiwT" and "CYbM" return true.
            if (hasUp && hasLow)
            {
                // 其他大小写混排（eiwT/CYbM）= OCR 噪声
                if (!(char.IsUpper(letters[0]) && letters.Skip(1).All(char.IsLower)))
                    return true;
            }

            // 非保守模式：特征字母占比高的序列直接判为噪点
            if (!conservative)
            {
                // 长度≥4 且 90% 以上是特征噪点字母 → 噪点
                string knownNonsenseLetters = "cwblaoynv";
                // With nine letters in the set, at length 4 all four must come from it (3.6
                // needed), e.g. "lawb" is noise in non-conservative mode; at length 10, nine of
                // ten are enough.
                if (lower.Count(c => knownNonsenseLetters.Contains(c)) >= len * 0.9 && len >= 4)
                    return true;
            }

            // === 通用规则（适用于所有模式）===

            // 规则1：4个及以上连续重复字母（如"aaaaa"）
            int maxRepeat = 1, currentRepeat = 1;
            // Tracks the longest run of one letter, ignoring case, e.g. "xAaaAy" has a run of four
            // and is noise in both modes.
            for (int i = 1; i < len; i++)
            {
                if (lower[i] == lower[i - 1])
                {
                    currentRepeat++;
                    if (currentRepeat > maxRepeat) maxRepeat = currentRepeat;
                }
                else currentRepeat = 1;
            }
            if (maxRepeat >= 4) return true;

            // 规则2：特定无意义字母组合（基于实际视频OCR数据收集扩充）
            string[] nonsensePatterns = {
                "cwb", "cyal", "cyaw", "calw", "caal", "lnvo", "lwba", "lwb", "clwa", "lcba", "llwb", "aawl",
                "bwl", "invm", "avnv", "naaaw", "aaawb", "cyaan", "wbl", "yalw"
            };
            // Substring test, so any sequence containing a pattern, e.g. "xcwbx", is noise in both
            // modes.
            foreach (var pattern in nonsensePatterns)
            {
                if (lower.Contains(pattern))
                    return true;
            }

            // A sequence that passes every rule, such as "abc", is treated as real text.
            return false;
        }

        /// <summary>
        /// 以中文为主的文本中，去掉开头、结尾和夹在汉字之间的单个英文字母
        /// </summary>
        private static string ProcessSingleEnglishInChinese(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;

            // 中文占比不足 70% 不处理
            int chineseCount = text.Count(c => c >= '\u4e00' && c <= '\u9fff');
            // The 70% share is computed once on the input: "你好世界a" has 4 of 5 ideographs (80%) and
            // is processed, while "你好a" has 2 of 3 (below the 2.1 needed) and is not.
            if (chineseCount < text.Length * 0.7) return text;

            // 去掉结尾孤立的单个字母
            text = Regex.Replace(text, @"(?<![a-zA-Z])[a-zA-Z]\s*$", "");
            // 去掉开头孤立的单个字母
            text = Regex.Replace(text, @"^\s*[a-zA-Z](?![a-zA-Z])", "");
            // 去掉夹在两个汉字之间的单个字母
            text = Regex.Replace(text, @"([\u4e00-\u9fff])[a-zA-Z]([\u4e00-\u9fff])", "$1$2");

            // The lookarounds keep the edge patterns from cutting into a longer word, so
            // "今天天气很好ok" (75% ideographs) keeps "ok", while the middle pattern turns "中a文" into
            // "中文".
            return text.Trim();
        }

        /// <summary>
        /// 检查文本是否为无意义的噪点内容
        /// </summary>
        public static bool IsNonsenseText(string text)
        {
            // Used by Process as the last gate. Returns true only for texts that, once whitespace
            // and punctuation are removed, have 2–8 characters, all accepted by char.IsLetter, and
            // none in U+4E00–U+9FFF.
            if (string.IsNullOrEmpty(text)) return false;

            // 先去掉标点符号和空格
            string cleanText = Regex.Replace(text, @"[\s\p{P}]", "");
            // Fewer than two remaining characters are never noise, e.g. "a!" is kept.
            if (cleanText.Length < 2) return false;

            // 判断是否包含中文字符
            bool hasChinese = cleanText.Any(c => c >= '\u4e00' && c <= '\u9fff');

            // 包含中文则不视为噪点
            if (hasChinese) return false;

            // 纯英文但无意义的字母序列（如"caal"、"calw"等）需要被过滤
            int letterCount = cleanText.Count(char.IsLetter);
            // A digit keeps a text out of every rule below, as in "abc1", and so does a length
            // above eight.
            int totalChars = cleanText.Length;

            // 全部是字母且长度 2-8 时进一步检查
            if (letterCount == totalChars && totalChars >= 2 && totalChars <= 8)
            {
                // A listed word, or a phrase of listed words such as "go on", is real text.
                if (Regex.Matches(text, @"\p{L}+").All(m => KnownRealEnglish.Contains(m.Value.ToLower()))) return false;
                // 调用专门的无意义字母序列判断（非保守模式）
                if (IsNonsenseLetterSequence(cleanText, conservative: false)) return true;
                // The call above uses non-conservative mode, so the letter-share rule applies
                // here, unlike in the earlier Process passes. After it, each rule returns true on
                // its own, e.g. "xaxbxc" is caught by the three-times rule and "abcdcd" by the
                // repeated-pair rule.
                string lower = cleanText.ToLower();

                // ★规则3：任一字母（不分大小写）出现 3 次及以上
                if (cleanText.GroupBy(c => char.ToLower(c)).Any(g => g.Count() >= 3))
                    return true;

                // ★规则4：包含连续3个及以上相同字母
                if (Regex.IsMatch(lower, @"([a-z])\1{2,}"))
                    return true;

                // ★规则5：6字及以上且含连续重复的字母对
                if (lower.Length >= 6 && Regex.IsMatch(lower, @"([a-z]{2})\1")) // 6字及以上的重复对
                    return true;

                // ★规则6：特定的无意义组合
                string[] nonsensePatterns = { "caal", "calw", "calb", "callw", "caalw", "calwb", "calwbl", "caalwb",
                                              "lnvoa", "lwnba", "clwa", "lcba", "llwb", "aawl", "bwl", "invm", "avnv",
                                              "amaywn", "keiey", "kivu", "eirv", "lnva", "nzen", "eiwv", "amay", "keie",
                                              "eir", "lnv", "nze", // 截断后的短版
                                              "yaanaa", "naaaw", "aaawb", "cyaan", "cyaana", "cwb", "cyal", "cyaw", "yalw", "wbl", "cwby" };
                // Substring matches on the lowercased text, e.g. "xkivux" contains "kivu".
                foreach (var pattern in nonsensePatterns)
                {
                    if (lower.Contains(pattern))
                        return true;
                }

                // ★规则7：低频噪点字母占比 70% 以上（如"clwacw"、"BYCWB"）
                string commonNonsenseLetters = "lwbacoynv";
                // At least 70% of the letters must come from the set. "ybn" meets this with 3 of
                // 3, "ok" has 1 of 2 (below the 1.4 needed) and is kept, and "aw" meets the share
                // but is excluded by the list.
                if (lower.Count(c => commonNonsenseLetters.Contains(c)) >= lower.Length * 0.7
                    && !new[] { "aa", "ab", "co", "ca", "la", "ba", "al", "aw" }.Contains(lower)) // 排除真实2字母：CO/CA/LA/BA/AL/AW
                    return true;

                // ★规则8：无意义的大写组合（如"XYZ"），但排除品牌术语
                if (cleanText.All(char.IsUpper) && totalChars >= 3 && totalChars <= 6
                    && !new[] { "USA", "UK", "TV", "OK", "CEO", "CFO", "CTO", "HR", "IT", "AI", "APP", "WEB",
                                                "API", "SDK", "PDF", "JPG", "PNG", "GIF", "MP3", "MP4", "AM", "PM", "BC", "AD",
                                                "ID", "IP", "URL", "CPU", "GPU", "RAM", "AA", "BB", "CC", "DD", "QQ", "VS",
                                                "DJ", "KTV", "VIP", "DIY", "USB", "LED", "DVD", "GPS", "NBA", "FIFA" }.Contains(cleanText))
                {
                    // 没有元音字母，或长度达到 4 及以上 → 噪点
                    if (!"aeiouAEIOU".Any(c => cleanText.Contains(c)) || totalChars >= 4)
                        return true;
                }
            }

            // All-uppercase texts of 3–6 letters that are not listed count as noise when they have
            // no vowel or have four or more letters, so "XYZ" is noise and "ABE" is kept; every
            // other text that reaches this point is kept.
            return false;
        }
    }
}
