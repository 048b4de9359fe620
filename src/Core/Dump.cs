using System;
using System.IO;

namespace MK11AccessKit.Core;

/// <summary>
/// The debug dump, MK11AccessKit_dump.log beside the log: every text write, state change and
/// spoken line, for working out what a screen does. Off unless debug.txt was present at install,
/// and then nothing is written.
/// </summary>
internal static class Dump
{
    static readonly object Lock = new();
    static StreamWriter? _writer;
    static volatile bool _enabled;

    public static bool Enabled => _enabled;

    public static void SetEnabled(bool on) => _enabled = on;

    public static void Pair(string tag, string path, string text) => Note($"[{tag}] {path} = {text}");

    public static void Note(string line)
    {
        if (!_enabled) return;
        lock (Lock)
        {
            try
            {
                _writer ??= Logger.Open(Path.Combine(Logger.Directory ?? AppContext.BaseDirectory, "MK11AccessKit_dump.log"));
                _writer.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {line}");
            }
            catch { }
        }
    }
}
