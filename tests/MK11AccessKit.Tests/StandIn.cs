using System.Diagnostics;
using System.Text;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MK11AccessKit.Tests;

/// <summary>What one play of a scenario left: the spoken lines, the game's output and the files.</summary>
internal sealed record Run(List<string> Spoken, string Output, string Root, string Home)
{
    public string ModDir => Path.Combine(Root, "Binaries", "Retail", "MK11AccessKit");
    public string Log => File.ReadAllText(Path.Combine(ModDir, "MK11AccessKit.log"));
    public string Wav => Path.Combine(Root, "sound.wav");
    public string[] ModFiles(string pattern) => Directory.GetFiles(ModDir, pattern);
}

/// <summary>
/// Plays a scenario in the stand-in game the way the README's start command does, on a fresh copy
/// of build/game (hard links, so the copy is cheap) in build/runs, with HOME and the sound file inside it.
/// </summary>
internal static class StandIn
{
    static readonly string Build = Path.Combine(FindRepo(), "build");

    static string FindRepo()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "build.sh"))) dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("repository not found");
    }

    /// <param name="scenario">Scenario commands, a line each; "end" is added.</param>
    /// <param name="prepare">Called with the mod folder before the game starts.</param>
    public static Run Play(string scenario, Action<string>? prepare = null)
    {
        // Beside build/game, so the links never cross a file system.
        string root = Path.Combine(Build, "runs", Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(Path.GetDirectoryName(root)!);
        Exec("cp", "-al", Path.Combine(Build, "game"), root);
        string home = Path.Combine(root, "home");
        Directory.CreateDirectory(Path.Combine(home, "Documents"));
        string file = Path.Combine(root, "scenario.txt");
        File.WriteAllText(file, scenario + "\nend\n");
        string retail = Path.Combine(root, "Binaries", "Retail");
        // Files an earlier start left in build/game are links to the same data here: unlink them,
        // so this run starts clean and writes nothing into build/game.
        foreach (var f in Directory.GetFiles(retail, "MK11AccessKit*.*", SearchOption.AllDirectories))
            if (f.EndsWith(".log") || f.EndsWith(".txt") || f.EndsWith(".bmp")) File.Delete(f);
        prepare?.Invoke(Path.Combine(retail, "MK11AccessKit"));

        var psi = new ProcessStartInfo(Path.Combine(retail, "MK11Game"), file) { RedirectStandardOutput = true };
        psi.Environment["HOME"] = home;
        psi.Environment["MK11_STANDIN_WAV"] = Path.Combine(root, "sound.wav");
        using var game = Process.Start(psi)!;
        string output = game.StandardOutput.ReadToEnd();
        if (!game.WaitForExit(120_000)) game.Kill(true);
        var spoken = output.Split('\n').Where(l => l.StartsWith("SPEAK: ")).Select(l => l[7..]).ToList();
        return new Run(spoken, output, root, home);
    }

    static void Exec(string file, params string[] args)
    {
        using var p = Process.Start(new ProcessStartInfo(file, args))!;
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException(file + " failed");
    }
}

internal static class Wav
{
    /// <summary>Writes a 16-bit mono 44,100 Hz WAV in place of a (linked) asset: a tone, or silence.</summary>
    public static void Tone(string path, double seconds = 0.5, double amplitude = 0.5)
    {
        int frames = (int)(44100 * seconds);
        using var w = new BinaryWriter(new MemoryStream());
        w.Write("RIFF"u8); w.Write(36 + frames * 2); w.Write("WAVEfmt "u8);
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(44100); w.Write(88200); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(frames * 2);
        for (int i = 0; i < frames; i++) w.Write((short)(Math.Sin(i * 2 * Math.PI * 440 / 44100) * amplitude * 32767));
        File.Delete(path);
        File.WriteAllBytes(path, ((MemoryStream)w.BaseStream).ToArray());
    }

    /// <summary>Root-mean-square level of the left and right channels of a 16-bit stereo WAV, per window.</summary>
    public static List<(double Left, double Right)> Levels(string path, double windowSeconds = 0.05)
    {
        var b = File.ReadAllBytes(path);
        int window = (int)(44100 * windowSeconds), frames = (b.Length - 44) / 4;
        var levels = new List<(double, double)>();
        for (int start = 0; start + window <= frames; start += window)
        {
            double l = 0, r = 0;
            for (int f = start; f < start + window; f++)
            {
                double a = BitConverter.ToInt16(b, 44 + f * 4), c = BitConverter.ToInt16(b, 46 + f * 4);
                l += a * a; r += c * c;
            }
            levels.Add((Math.Sqrt(l / window), Math.Sqrt(r / window)));
        }
        return levels;
    }
}
