/*
 * The recognition log: one text file a day in a log folder under the user's application data.
 * Log records each inference step, Diag the engine's set-up and checks, DiagException a failure
 * with its full exception. Writing never throws to the caller.
 */
using System.IO;

namespace VeldaRex.Core;

public static class OcrDiagnostics
{
    private static readonly object _lock = new();

    public static string LogDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VeldaRex", "logs");

    public static void Log(string message) => Write("INFO", message);

    public static void Diag(string message) => Write("DIAG", message);

    public static void DiagException(string message, Exception ex) => Write("ERROR", message + " | " + ex);

    private static void Write(string level, string message)
    {
        try
        {
            lock (_lock)
            {
                Directory.CreateDirectory(LogDirectory);
                var path = Path.Combine(LogDirectory, $"ocr-{DateTime.Now:yyyy-MM-dd}.log");
                File.AppendAllText(path, $"{DateTime.Now:HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
