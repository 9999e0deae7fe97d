/*
 * Collapses a time-ordered stream of per-frame recognised texts into committed subtitle lines. The
 * current segment holds text variants with vote counts. TryCommit votes for an exact or similar
 * variant, or else replaces the segment, and commits the best variant once two votes are counted.
 * TryFlush emits a segment that never committed. Both suppress a line that IsSameSubtitle matches
 * to the last committed one, unless it is identical and at least two seconds later.
 */
using System;
using System.Collections.Generic;

namespace VeldaRex.Core
{
    /// <summary>把"逐帧识别"流（文本随时变：被遮挡/半残/下一句预热插入/复读）收敛成"稳定行"流。
    /// 同一行的多次变体累计票，⭐让票数最高那一版（≥2 票）出行 —— 消除『Hello world』『Hell world』『Hello world!』互抢；
    /// 换行/结束 → 冲刷最高票者；同一行复读（间隔 > 2 秒）或相邻重复 → 折叠不刷屏。
    /// 抽成 Core 无 UI 依赖，便于移植/单测。</summary>
    public class SubtitleStabilizer
    {
        private const int VotesToCommit = 2;          // 票数最高者累计 ≥ 此票，作为当前行出行
        private const double SameSubtitleThreshold = 85.0; // 与 FrameDeduper 同款相似度阈值
        private const double ContainmentMinRatio = 0.6;    // 变体是其最长版 ≥ 此比例 → 算同字幕（吸收缺片段的半残）
        private const double RepeatGapSec = 2.0;     // 两次相同出现相隔 > 此秒数视为"复读新一行"（含新字幕被识别成相同内容）

        private readonly List<string> _variants = new List<string>(); // 当前字幕的变体文本（按首次出现顺序）
        /// <summary>
        /// Parallel to _variants; both lists are always cleared and refilled together.
        /// </summary>
        private readonly List<int> _votes = new List<int>();          // 每个变体累计的票数
        private int _totalVotes;                                      // 累计票数
        private double _startSec;                                     // 当前行开始于视频内秒数
        private double _lastSeenSec;                                  // 最近一票出现的 atSec
        private bool _committed;                                      // 当前行是否已出行
        private string? _lastCommitted;                               // 上一次出的行（去重用）
        private double _lastCommittedSec;                             // 上一次出行的 atSec

        public SubtitleStabilizer() { }

        /// <summary>喂入一条"该时刻画面上是什么字幕"。返回本次是否出了一行，及其文本/起始秒。
        /// 上一帧为空由调用方用 <see cref="TryFlush"/> 表达。</summary>
        public bool TryCommit(string text, double atSec, out string line, out double lineStartSec)
        {
            line = null; lineStartSec = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            text = text.Trim();

            // 上一次出现距今 ≥ RepeatGapSec → 以上一段票数最高者重新开始一段
            if (_variants.Count > 0 && atSec - _lastSeenSec >= RepeatGapSec) StartNewOccurrence(BestVariant(), atSec);
            // This is updated before matching, so the two-second gap is measured between
            // consecutive non-blank feeds. After such a gap, the previous best restarts with one
            // vote but a total of zero, so two more matching feeds are needed to commit.
            _lastSeenSec = atSec;

            int match = _variants.IndexOf(text);            // 与已有变体精确同，直接计票
            // A similar text becomes its own variant with zero votes, which is raised to one just
            // below.
            if (match < 0 && IndexOfSameVariant(text) >= 0) // 或与某变体算作同一字幕 → 作为新变体加入并计票
            { match = _variants.Count; _variants.Add(text); _votes.Add(0); }

            if (match >= 0)
            {
                _votes[match]++; _totalVotes++;
                // Example: "Hello world" at 1.0 opens a segment with one vote. "Hell world" at 1.1
                // is 90 percent similar after normalizing, so the total reaches two and the tied,
                // shorter later variant "Hell world" is committed.
                if (!_committed && _totalVotes >= VotesToCommit)
                {
                    // This is set before the duplicate check, so a suppressed segment does not
                    // retry on later votes or in TryFlush.
                    _committed = true;
                    string chosen = BestVariant();          // ⭐取票数最高者出行：稳定，不再随机切换 Helloworld/Hellworld/Helloworld!
                    // 与上一次出的行同一字幕（同位就是同一句）→ 不再出行，防两次相同出现刷屏
                    bool dupOfLast = _lastCommitted != null && IsSameSubtitle(_lastCommitted, chosen);
                    // 同一字幕：变体不完全相同，或完全相同但间隔 < 2 秒 → 不出行；
                    // 完全相同且间隔 ≥ 2 秒视为复读新一行，放行。
                    if (dupOfLast && (_lastCommitted != chosen || atSec - _lastCommittedSec < RepeatGapSec)) return false;
                    _lastCommitted = chosen; _lastCommittedSec = atSec;
                    // The line is stamped with the segment start, not the commit time.
                    line = chosen; lineStartSec = _startSec; return true;
                }
                return false;
            }

            // 新字幕变体开始
            StartNewSegment(text, atSec);
            // An uncommitted segment is discarded here without output.
            return false;
        }

        /// <summary>流程结束时冲刷残余行：当前行若已出行返回 false；否则出票数最高者。</summary>
        public bool TryFlush(out string line, out double lineStartSec)
        {
            line = null; lineStartSec = 0;
            if (_committed || _totalVotes == 0) return false;
            _committed = true;          // 冲刷后置 true，防重复冲刷
            string chosen = BestVariant();
            // 与上一次出的行同一字幕 → 抑制冲刷，防刷屏：
            //   只有完全相同且间隔 ≥ RepeatGapSec(2s) 时才放行这一次最终刷。
            if (_lastCommitted != null && IsSameSubtitle(_lastCommitted, chosen)
                && (_lastCommitted != chosen || _lastSeenSec - _lastCommittedSec < RepeatGapSec)) return false;
            // TryFlush gets no time argument, so the last feed time is recorded as the commit
            // time.
            _lastCommitted = chosen; _lastCommittedSec = _lastSeenSec;
            line = chosen; lineStartSec = _startSec; return true;
        }

        /// <summary>以前一段票数最高者为唯一变体（1 票、总票数清零）重新开始一段，用于跨过时间间隔。</summary>
        private void StartNewOccurrence(string previousBest, double atSec)
        { _variants.Clear(); _votes.Clear(); _variants.Add(previousBest); _votes.Add(1); _totalVotes = 0; _startSec = atSec; _committed = false; }

        /// <summary>
        /// This differs from StartNewOccurrence only in counting the first vote in the total, so
        /// one more matching feed commits.
        /// </summary>
        private void StartNewSegment(string text, double atSec)
        { _variants.Clear(); _votes.Clear(); _variants.Add(text); _votes.Add(1); _totalVotes = 1; _startSec = atSec; _committed = false; }

        private int IndexOfSameVariant(string text)
        { for (int i = 0; i < _variants.Count; i++) if (IsSameSubtitle(_variants[i], text)) return i; return -1; }

        /// <summary>取累计票数最高的变体文本；票数相同时取较后出现且不更长者。</summary>
        private string BestVariant()
        {
            int best = 0;
            for (int i = 1; i < _variants.Count; i++)
            {
                // Ties go to the later variant when it is no longer. With "Hello world!" then
                // "Hello world" at two votes each, the second wins; in the reverse order the first
                // is kept.
                if (_votes[i] > _votes[best]) best = i;
                else if (_votes[i] == _votes[best] && _variants[i].Length <= _variants[best].Length) best = i;
            }
            return _variants[best];
        }

        /// <summary>两段文本是否视为同一字幕：归一化后相等，或被文本算法判作同一句。</summary>
        public static bool IsSameSubtitle(string a, string b)
        {
            if (a == b) return true;
            string na = TextSimilarity.Normalize(a), nb = TextSimilarity.Normalize(b);
            if (na == nb) return true;
            if (TextSimilarity.CalculateSimilarity(na, nb) >= SameSubtitleThreshold) return true;
            // 包含关系：较短版在较长版中占 >=60% 即同一句（提取半残会缺片段：较短被包含在完整句中）
            string shorter = na.Length <= nb.Length ? na : nb, longer = na.Length <= nb.Length ? nb : na;
            // Example: "Helloworld" and "Hellowor" score only 80 percent, but the shorter is 0.8
            // of the longer and is contained in it, so they match. The two-character minimum keeps
            // single characters from matching.
            return shorter.Length >= 2 && (double)shorter.Length / longer.Length >= ContainmentMinRatio && longer.Contains(shorter);
        }
    }
}
