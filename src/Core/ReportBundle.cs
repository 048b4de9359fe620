using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using MK11AccessKit.Speech;

namespace MK11AccessKit.Core;

/// <summary>
/// One zip a tester sends instead of a wall of typing. Everything here is already on disk;
/// this only packages it. Text is scrubbed of the username and profile path before it is
/// written, so the bundle shares cleanly.
///
/// The crash dump is not copied whole: it is read with its FileShare.ReadWrite handle so
/// a crash can still be written while the report runs, and only the tail is kept.
/// </summary>
internal static class ReportBundle
{
    static int _busy;

    // The crash dump can be hundreds of MB. The tail is what the crash was doing.
    const long DumpTailBytes = 12L * 1024 * 1024;
    const int MaxSnapshots = 3;

    // Documents\MK11 Accessibility
    const string ReportFolderName = "MK11 Accessibility";
    const int KeepReports = 5;

    /// <summary>Returns false if one is already being written.</summary>
    public static bool Begin(Action<string> announce)
    {
        // CompareExchange sets 0 to 1 atomically, so a second press while a report is being built
        // only gets the announcement and starts no thread. The worker's finally resets it to 0,
        // even when Build throws, so a failed report never locks the key.
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
        {
            announce("Report already being written");
            return false;
        }

        // Say something now. The zip takes a few seconds and silence reads as a dead key.
        announce("Writing bug report");

        // Build runs off the caller's thread. IsBackground means an unfinished write does not keep
        // the game process alive at exit.
        new Thread(() =>
        {
            try
            {
                var path = Build();
                Logger.Info("Report", "wrote " + path);
                announce("Bug report saved to Documents, MK11 Accessibility. Attach the newest file in that folder.");
            }
            catch (Exception ex)
            {
                Logger.Info("Report", $"FAILED: {ex}");
                announce("Could not write the bug report. See the log.");
            }
            finally { Interlocked.Exchange(ref _busy, 0); }
        })
        { Name = "MK11AccessKit.Report", IsBackground = true }.Start();

        // True only means the request was accepted. Success or failure is announced later from the
        // worker.
        return true;
    }

    static string Build()
    {
        // Logger.Directory may be null, and the application base directory is used in that case.
        var modDir = Logger.Directory ?? AppContext.BaseDirectory;
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture);

        var reportDir = ReportDirectory(modDir);

        var zipPath = Path.Combine(reportDir, "MK11Access_report_" + stamp + ".zip");
        // Two reports in the same second get _2, _3 and so on, up to _99. After that the loop
        // stops and the name is reused, and ZipFile.Open in Create mode throws on an existing
        // file, which the worker reports as a failure.
        for (int n = 2; File.Exists(zipPath) && n < 100; n++)
            zipPath = Path.Combine(reportDir, $"MK11Access_report_{stamp}_{n}.zip");

        // The log is flushed before it is read, so the zip holds lines written right up to the
        // keypress.
        Logger.FlushNow();

        // The archive is disposed, which writes its central directory, before Prune lists the
        // folder. The new report is then complete and newest, so it is kept.
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            AddText(zip, "report.txt", BuildSummary(modDir));

            AddFile(zip, Path.Combine(modDir, "MK11AccessKit.log"), "MK11AccessKit.log");
            AddFile(zip, Path.Combine(modDir, "MK11AccessKit_locdiag.log"), "MK11AccessKit_locdiag.log");
            AddFile(zip, Path.Combine(modDir, "ModConfig.json"), "ModConfig.json");

            // The loader's own log lives in the game's Retail directory.
            var loaderLog = LoaderLogPath(modDir);
            if (loaderLog != null) AddFile(zip, loaderLog, "MK11AccessKit_loader.log");

            AddTail(zip, Path.Combine(modDir, "MK11AccessKit_dump.log"), "MK11AccessKit_dump.log", DumpTailBytes);

            // The newest few snapshot files.
            try
            {
                var snaps = new DirectoryInfo(modDir).GetFiles("MK11AccessKit_snap_*.txt");
                // Newest first by write time, so the first MaxSnapshots entries are the latest
                // ones.
                System.Array.Sort(snaps, (a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
                for (int i = 0; i < snaps.Length && i < MaxSnapshots; i++)
                    AddFile(zip, snaps[i].FullName, "snapshots/" + snaps[i].Name);
            }
            catch (Exception ex) { Logger.Info("Report", "snapshot scan failed: " + ex.Message); }
        }

        Prune(reportDir);
        return zipPath;
    }

    // Documents is where a tester can find the file. Falls back to the mod folder.
    static string ReportDirectory(string modDir)
    {
        try
        {
            var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // GetFolderPath gives an empty string when the folder cannot be resolved, and the mod
            // folder is used instead.
            if (docs.Length > 0)
            {
                var dir = Path.Combine(docs, ReportFolderName);
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
        catch (Exception ex) { Logger.Info("Report", "Documents unavailable: " + ex.Message); }
        return modDir;
    }

    // Keep the newest few reports and delete the rest, so the Documents folder does not fill
    // up over a long raid of crash-hunting.
    static void Prune(string dir)
    {
        try
        {
            var files = new DirectoryInfo(dir).GetFiles("MK11Access_report_*.zip");
            if (files.Length <= KeepReports) return;

            // Newest first. Index KeepReports onward are the oldest, so with 8 reports and
            // KeepReports 5 the last 3 are deleted.
            System.Array.Sort(files, (a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
            for (int i = KeepReports; i < files.Length; i++)
            {
                try
                {
                    files[i].Delete();
                    Logger.Info("Report", "pruned " + files[i].Name);
                }
                catch { /* still open in Explorer */ }
            }
        }
        catch (Exception ex) { Logger.Info("Report", "prune failed: " + ex.Message); }
    }

    static string BuildSummary(string modDir)
    {
        var sb = new StringBuilder();
        sb.AppendLine("MK11 Accessibility — bug report bundle");
        sb.AppendLine($"created         : {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine();

        sb.AppendLine($"mod version     : {ReadModVersion(modDir) ?? "unknown"}");
        sb.AppendLine($"assembly        : {typeof(ReportBundle).Assembly.GetName().Version}");
        sb.AppendLine($"mod folder      : {Scrub(modDir)}");
        sb.AppendLine();

        try
        {
            // MainModule can throw for some processes. The catch turns that into one
            // "(unreadable)" line instead of losing the whole summary.
            var mod = Process.GetCurrentProcess().MainModule;
            sb.AppendLine($"game exe        : {Path.GetFileName(mod?.FileName ?? "?")}");
            sb.AppendLine($"game path       : {Scrub(mod?.FileName ?? "?")}");
            sb.AppendLine($"module size     : 0x{(mod?.ModuleMemorySize ?? 0):X} ({(mod?.ModuleMemorySize ?? 0):N0} bytes)");
            var f = mod?.FileName;
            if (f != null && File.Exists(f))
            {
                var vi = FileVersionInfo.GetVersionInfo(f);
                sb.AppendLine($"file size       : {new FileInfo(f).Length:N0} bytes");
                sb.AppendLine($"file version    : {vi.FileVersion ?? "(none)"}");
                sb.AppendLine($"product         : {vi.ProductName ?? "(none)"} {vi.ProductVersion ?? ""}");
            }
        }
        catch { sb.AppendLine("game exe        : (unreadable)"); }

        sb.AppendLine($"64-bit process  : {Environment.Is64BitProcess}");
        sb.AppendLine($"os              : {Environment.OSVersion.VersionString}");
        sb.AppendLine($"runtime         : {Environment.Version}");
        sb.AppendLine($"processors      : {Environment.ProcessorCount}");
        sb.AppendLine();

        var speech = SpeechManager.Instance;
        sb.AppendLine($"speech ready    : {speech?.IsInitialized ?? false}");
        sb.AppendLine($"speech backend  : {speech?.BackendName ?? "(none)"}");
        sb.AppendLine();

        sb.AppendLine($"dump logging on : {Dump.Enabled}");
        sb.AppendLine();

        sb.AppendLine("Overlays and screen readers seen running (process names only):");
        foreach (var p in InterestingProcesses()) sb.AppendLine("  " + p);

        sb.AppendLine();
        sb.AppendLine("--- what the tester should add by hand ---");
        sb.AppendLine("Which screen and what you were doing, in the order you did it.");
        sb.AppendLine("What it said, and what it should have said.");
        sb.AppendLine("Keyboard or controller.");
        return sb.ToString();
    }

    // What else is on the machine. A crash that only happens with an overlay loaded is worth
    // knowing without having to ask. Names only, never command lines.
    static string[] InterestingProcesses()
    {
        string[] names =
        {
            "nvda", "jfw", "Narrator", "ZoomText", "sapisvr",
            "GameOverlayUI", "gameoverlayui",
            "Discord", "NVIDIA Share", "nvsphelper64",
            "RTSS", "MSIAfterburner", "obs64", "Overwolf",
        };
        var found = new System.Collections.Generic.List<string>();
        foreach (var n in names)
        {
            // Names are matched without ".exe", and both casings of the Steam overlay are listed.
            // A failure for one name only drops that name.
            try { if (Process.GetProcessesByName(n).Length > 0) found.Add(n); }
            catch { }
        }
        // The placeholder shows the check ran, so an empty section is not mistaken for a missing
        // one.
        if (found.Count == 0) found.Add("(none detected)");
        return found.ToArray();
    }

    static string? ReadModVersion(string modDir)
    {
        try
        {
            foreach (var line in File.ReadAllLines(Path.Combine(modDir, "ModConfig.json")))
            {
                // This is a line scan, not a JSON parser. It takes the first line holding the key
                // and returns the text between the next two quotes after the colon. Null when no
                // line matches or the file cannot be read.
                var k = line.IndexOf("\"ModVersion\"", StringComparison.OrdinalIgnoreCase);
                if (k < 0) continue;
                int colon = line.IndexOf(':', k + "\"ModVersion\"".Length);
                if (colon < 0) continue;
                int a = line.IndexOf('"', colon + 1);
                if (a < 0) continue;
                int b = line.IndexOf('"', a + 1);
                if (b > a) return line.Substring(a + 1, b - a - 1);
            }
        }
        catch { }
        return null;
    }

    // The loader wrote this before the mod existed, so it holds the story of any run that never
    // reached Init. Absence is itself a finding: the loader was not installed or did not load.
    static string? LoaderLogPath(string modDir)
    {
        try
        {
            // The game root is taken to be three directories above the mod folder, with
            // Binaries\Retail under it. Null when the mod folder is not that deep.
            var root = new DirectoryInfo(modDir).Parent?.Parent?.Parent;
            if (root == null) return null;

            var candidate = Path.Combine(root.FullName, "Binaries", "Retail", "MK11AccessKit_loader.log");
            return File.Exists(candidate) ? candidate : null;
        }
        catch { return null; }
    }

    // ---------------------------------------------------------------- files

    static void AddText(ZipArchive zip, string entryName, string text)
    {
        var entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
        // Every entry passes through Scrub, including copied log files. Disposing the writer
        // flushes it into the entry.
        using var writer = new StreamWriter(entry.Open(), Encoding.UTF8);
        writer.Write(Scrub(text));
    }

    static void AddFile(ZipArchive zip, string path, string entryName)
    {
        try
        {
            if (!File.Exists(path)) return;

            // FileShare.ReadWrite: the logger is still appending.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            using var sr = new StreamReader(fs, Encoding.UTF8);
            AddText(zip, entryName, sr.ReadToEnd());
        }
        catch (Exception ex)
        {
            Logger.Info("Report", "skipped " + entryName + ": " + ex.Message);
        }
    }

    static void AddTail(ZipArchive zip, string path, string entryName, long maxBytes)
    {
        try
        {
            if (!File.Exists(path)) return;

            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            // Whole file if it fits; otherwise the newest part, starting at the first full line.
            bool truncated = fs.Length > maxBytes;
            // The seek lands 12 MB before the end, usually mid-line. The ReadLine below throws
            // away that partial first line.
            if (truncated) fs.Seek(-maxBytes, SeekOrigin.End);

            using var sr = new StreamReader(fs, Encoding.UTF8);
            if (truncated) sr.ReadLine();
            string text = sr.ReadToEnd();

            // Integer division in MB, so a 300.7 MB dump reads "last 12 MB of a 300 MB file".
            string header = truncated
                ? $"=== TRUNCATED: last {maxBytes / 1048576L} MB of a {fs.Length / 1048576L} MB file ==={Environment.NewLine}"
                : "";

            AddText(zip, entryName, header + text);
        }
        catch (Exception ex)
        {
            Logger.Info("Report", "skipped " + entryName + ": " + ex.Message);
        }
    }

    // The log is ours, but a report path is the last place to filter anything. Only the
    // user name inside the profile path is replaced, so the rest stays useful.
    static string Scrub(string text)
    {
        try
        {
            var user = Environment.UserName;
            // Names under 3 characters are skipped, so a one-letter name does not replace that
            // letter all through the text. Matching ignores case, as Windows paths do.
            if (user.Length >= 3)
                text = text.Replace(user, "<user>", StringComparison.OrdinalIgnoreCase);

            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (profile.Length >= 3)
                text = text.Replace(profile, "<userprofile>", StringComparison.OrdinalIgnoreCase);
        }
        catch { }
        return text;
    }
}
