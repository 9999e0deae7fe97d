/*
 * Scores how alike two strings are and decides whether a new recognised line repeats the previous
 * one. ShouldDeduplicate tries exact equality first. It then tries equality after Normalize strips
 * spaces and punctuation, and only then the Levenshtein percentage from CalculateSimilarity.
 */
using System.Text.RegularExpressions;

namespace VeldaRex.Core;

/// <summary>
/// 文本相似度计算 —— 用于字幕/帧级去重。
/// </summary>
public static class TextSimilarity
{
    /// <summary>
    /// 计算文本相似度（基于莱文斯坦距离，0~100%）。
    /// </summary>
    public static double CalculateSimilarity(string text1, string text2)
    {
        if (string.IsNullOrEmpty(text1) && string.IsNullOrEmpty(text2)) return 100.0;
        // One empty side scores 0, while two empty sides score 100.
        if (string.IsNullOrEmpty(text1) || string.IsNullOrEmpty(text2)) return 0.0;

        int dist = LevenshteinDistance(text1, text2);
        int maxLength = Math.Max(text1.Length, text2.Length);
        // For example, "abcd" and "abxd" have distance 1 over length 4, which gives 75.
        return maxLength == 0 ? 100.0 : (1.0 - (double)dist / maxLength) * 100.0;
    }

    private static int LevenshteinDistance(string text1, string text2)
    {
        // The full table takes time and memory in proportion to the product of both lengths.
        var dp = new int[text1.Length + 1, text2.Length + 1];
        for (int i = 0; i <= text1.Length; i++) dp[i, 0] = i;
        for (int j = 0; j <= text2.Length; j++) dp[0, j] = j;

        for (int i = 1; i <= text1.Length; i++)
        {
            for (int j = 1; j <= text2.Length; j++)
            {
                int cost = (text1[i - 1] == text2[j - 1]) ? 0 : 1;
                dp[i, j] = Math.Min(Math.Min(dp[i - 1, j] + 1, dp[i, j - 1] + 1), dp[i - 1, j - 1] + cost);
            }
        }
        return dp[text1.Length, text2.Length];
    }

    /// <summary>
    /// 清理文本用于比较：移除空格与常见标点。
    /// </summary>
    public static string Normalize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        text = text.Replace(" ", "");
        // Both the ASCII and full-width forms of comma, period, semicolon, colon, exclamation and
        // question marks are removed, plus the enumeration comma.
        return Regex.Replace(text, @"[,.。，;；:：!！?？、]", "");
    }

    /// <summary>
    /// 判断两段文本是否应去重（相同或相似度达到阈值）。
    /// </summary>
    public static bool ShouldDeduplicate(string? previousText, string currentText, double threshold = 85.0)
    {
        // Empty input is never a duplicate, even when both sides are empty.
        if (string.IsNullOrEmpty(previousText) || string.IsNullOrEmpty(currentText)) return false;
        if (previousText == currentText) return true;

        string normalizedPrevious = Normalize(previousText);
        string normalizedCurrent = Normalize(currentText);
        if (normalizedPrevious == normalizedCurrent) return true;

        return CalculateSimilarity(normalizedPrevious, normalizedCurrent) >= threshold;
    }
}
