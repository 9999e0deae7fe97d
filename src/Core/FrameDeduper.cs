/*
 * Decides which texts to skip in a time-ordered stream of recognised frame texts. Each call first
 * compares against the previous text. It then compares against the newest five of up to ten kept
 * texts, where an identical entry counts only if it was kept less than two seconds earlier. State
 * lives in the instance, so each stream needs its own instance.
 */
using System;
using System.Collections.Generic;

namespace VeldaRex.Core
{
    /// <summary>「PPT 图片字幕条」的帧级文本去重：近期文本记忆 + 与上一帧相似则跳过。
    /// 阈值 85%、记忆容量 10、比较窗口 5。</summary>
    public class FrameDeduper
    {
        private const int RecentCapacity = 10;   // 只记 10 条，太大会把合法重复吃掉
        private const int RecentCompareCount = 5; // 相似度比较窗口
        private const double RecentThreshold = 85.0;
        private const int MinLengthForRecentCheck = 4;
        private const double RepeatGapSec = 2.0; // 与 SubtitleStabilizer.RepeatGapSec 同名同义
        private readonly List<string> _recent = new List<string>();
        /// <summary>
        /// Parallel to _recent: index i holds the second at which _recent[i] was kept, and both
        /// lists are added to and trimmed together.
        /// </summary>
        private readonly List<double> _recentAt = new List<double>();
        private string _previous = "";

        /// <summary>判定这一条识别文本是否与最近的内容重复（应跳过）；调用方须按时间顺序逐条送入。
        /// <paramref name="atSec"/> 传帧所在的视频/音频秒数：记忆窗口内的【精确相同】文本，若停留超过 <see cref="RepeatGapSec"/>（=2 秒，
        /// 跟 SubtitleStabilizer.RepeatGapSec 同名同义）则判为合法的"再次出现"，不去重。模糊判重（≥85%）不受此限制，照旧把变体折叠。
        /// 非法重复（同一行被逐帧重复识别）停留时间极短（一两帧），仍会被去掉。</summary>
        public bool IsDuplicate(string text, double atSec)
        {
            if (string.IsNullOrEmpty(text)) return false;

            // Text similar to the previous text counts as a duplicate regardless of time, so a
            // line read on consecutive frames is skipped each time.
            bool isDup = !string.IsNullOrEmpty(_previous) && TextSimilarity.ShouldDeduplicate(_previous, text, RecentThreshold);
            // 只检查最近几条，避免把合法的重复字幕（比如太阳出来了两次）给吃掉
            if (!isDup && _recent.Count > 0)
            {
                // 短文本（≤4 字）不做近期判重（噪点+合法短重复）。
                if (text.Trim().Length > MinLengthForRecentCheck)
                {
                    string normalized = TextSimilarity.Normalize(text);
                    int start = Math.Max(0, _recent.Count - RecentCompareCount);
                    for (int i = _recent.Count - 1; i >= start; i--)
                    {
                        bool exactSame = _recent[i] == text;   // 精确相同=同一帧重复
                        if (exactSame)
                        {
                            // For example, a text kept at 10.0 and seen again at 12.5, after a
                            // different line, passes this entry; seen again at 11.0 it is dropped.
                            if (atSec - _recentAt[i] >= RepeatGapSec) continue; // 间隔足够 → 合法重复，继续查窗口内其他条
                            isDup = true; break;                               // 时间近 → 同一行复读，去重
                        }
                        if (TextSimilarity.CalculateSimilarity(TextSimilarity.Normalize(_recent[i]), normalized)
                            >= RecentThreshold) { isDup = true; break; }       // 模糊判重命中 → 去重
                    }
                }
            }
            // Duplicates also become the previous text, so the comparison always follows the
            // latest frame.
            _previous = text;
            if (isDup) return true; // 与近期已有内容重复，跳过不存

            _recent.Add(text);
            _recentAt.Add(atSec);
            if (_recent.Count > RecentCapacity) { _recent.RemoveAt(0); _recentAt.RemoveAt(0); }
            return false;
        }
    }
}
