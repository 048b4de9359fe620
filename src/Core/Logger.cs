using System;
using System.IO;
using System.Text;

namespace MK11AccessKit.Core;

/// <summary>
/// The mod's own log, MK11AccessKit.log in the mod folder. Every line reaches the file as it is
/// written, and the file stays open for reading by others, so ReportBundle can pack it while it
/// is still being appended to.
/// </summary>
internal static class Logger
{
    static readonly object Lock = new();
    static StreamWriter? _writer;

    /// <summary>The mod folder, set by the start. Null before, and callers then use the application base.</summary>
    public static string? Directory { get; set; }

    public static void Info(string tag, string message) => Write("INFO ", tag, message);

    public static void Debug(string tag, string message) => Write("DEBUG", tag, message);

    /// <summary>Makes every line logged so far reach the file.</summary>
    public static void FlushNow()
    {
        lock (Lock)
        {
            try { _writer?.Flush(); } catch { }
        }
    }

    static void Write(string level, string tag, string message)
    {
        lock (Lock)
        {
            try
            {
                // Opened on the first line; the start sets Directory before it logs anything.
                _writer ??= Open(Path.Combine(Directory ?? AppContext.BaseDirectory, "MK11AccessKit.log"));
                _writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} [{tag}] {message}");
            }
            catch { }
        }
    }

    /// <summary>Appends with FileShare.ReadWrite, and AutoFlush puts each line on disk at once.</summary>
    internal static StreamWriter Open(string path) =>
        new(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false))
        { AutoFlush = true };
}
