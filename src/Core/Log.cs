/*
 * Appends timestamped entries to studio.log in the app data folder. Writers are serialized by one
 * lock, and I/O failures are swallowed, so these methods do not throw.
 */
using System.IO;

namespace TimelapseStudio.Core;

/// <summary>Plain-text log for troubleshooting. Safe to call from any thread.</summary>
public static class Log
{
    private static readonly object Gate = new();
    private static readonly HashSet<string> Seen = new();

    public static string FilePath => Path.Combine(AppSettings.AppDataDir, "studio.log");

    public static void Error(string context, Exception ex)
    {
        try
        {
            lock (Gate)
            {
                // The key is the context before its first colon plus the exception type and
                // message. For example, "Export: frame skipped: a.jpg" and the same error on b.jpg
                // are logged only once per run. The file is deleted once it exceeds 512 KB.
                var key = context.Split(':')[0] + "|" + ex.GetType().Name + "|" + ex.Message;
                if (!Seen.Add(key)) return;
                var fi = new FileInfo(FilePath);
                if (fi.Exists && fi.Length > 512 * 1024) fi.Delete();
                File.AppendAllText(FilePath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {context}{Environment.NewLine}{ex}{Environment.NewLine}{Environment.NewLine}");
            }
        }
        catch { }
    }

    public static void Info(string text)
    {
        try
        {
            lock (Gate) File.AppendAllText(FilePath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {text}{Environment.NewLine}");
        }
        catch { }
    }
}
