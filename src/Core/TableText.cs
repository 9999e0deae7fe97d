/*
 * Turns pipe-delimited table text into rows of cells and rewrites it as CSV or TSV. Parse checks
 * every non-blank line, splits cells with SplitCells and drops header separator rows. ToDelimited
 * and IsTable both build on Parse, and Cell escapes each value for the chosen delimiter.
 */
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace VeldaRex.Core;

/// <summary>
/// 视觉大模型（VL）会把带框线的表格抽取成 GFM 表格文本（|...| + 表头分隔行）。
/// 这里提供对该文本的解析与格式转换（CSV / TSV 等），纯逻辑、无 UI 依赖。
/// </summary>
public static class TableText
{
    /// <summary>
    /// Matches dash runs with optional edge colons such as "---", ":--" or "--:"; a lone "-" is not
    /// a separator.
    /// </summary>
    private static readonly Regex SeparatorCell = new(@"^:?-{2,}:?$", RegexOptions.Compiled);

    /// <summary>
    /// 从文本中提取单个 GFM 表格：全程是「|...|」管道行（≥2 行、每行 ≥2 列）才算表格，
    /// 否则返回 null。返回的二维表不含分隔行与空行。
    /// </summary>
    public static List<List<string>>? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        var rows = new List<List<string>>();
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r').Trim();
            if (line.Length == 0) continue;
            if (line.Length < 2 || !line.StartsWith("|") || !line.EndsWith("|")) return null;   // 含非管道行（含单个 "|"）→ 不是纯表格
            // The outer pipes are cut first, so "| a | b |" gives the body " a | b " and the cells
            // "a" and "b".
            var cells = SplitCells(line.Substring(1, line.Length - 2));
            if (cells.Count < 2) return null;
            if (cells.All(c => SeparatorCell.IsMatch(c))) { /* 表头分隔行，丢弃 */ continue; }
            rows.Add(cells);
        }

        if (rows.Count < 2 || rows.Max(r => r.Count) < 2) return null;
        return rows;
    }

    public static bool IsTable(string? text) => Parse(text) != null;

    /// <summary>把 GFM 表格文本转成分隔符表格（','=CSV / '\t'=TSV）；不是表格则原样返回。</summary>
    public static string ToDelimited(string? text, char delim)
    {
        var rows = Parse(text);
        if (rows == null) return text!;
        // Rows are padded to the widest row, so a two-cell row in a three-column table becomes
        // "a,b,".
        int width = rows.Max(r => r.Count);
        var sb = new StringBuilder();
        foreach (var r in rows)
        {
            for (int i = 0; i < width; i++)
            {
                if (i > 0) sb.Append(delim);
                sb.Append(Cell(i < r.Count ? r[i] : "", delim));
            }
            sb.Append("\r\n");
        }
        return sb.ToString();
    }

    private static string Cell(string text, char delim)
    {
        if (delim == '\t') return Regex.Replace(text, @"[\t\r\n]+", " ").Trim();   // TSV：单元格内换行/tab 压平
        if (text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0) return text;      // CSV：含分隔符才加引号
        // Embedded quotes are doubled, so 5"x3,y is written as "5""x3,y".
        return "\"" + text.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>按未转义 "|" 切分；"\|" 视为转义竖线。</summary>
    private static List<string> SplitCells(string body)
    {
        var cells = new List<string>();
        var cur = new StringBuilder();
        for (int i = 0; i < body.Length; i++)
        {
            char c = body[i];
            // Only a backslash directly before a pipe is an escape; any other backslash stays in
            // the cell.
            if (c == '\\' && i + 1 < body.Length && body[i + 1] == '|') { cur.Append('|'); i++; continue; }
            if (c == '|') { cells.Add(cur.ToString().Trim()); cur.Clear(); continue; }
            cur.Append(c);
        }
        // The last cell is added after the loop, so n unescaped pipes give n+1 cells.
        cells.Add(cur.ToString().Trim());
        return cells;
    }
}
