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
/// of build/game (hard links, so the copy is cheap), with HOME and the sound file inside it.
/// </summary>
internal static class StandIn
{
    static readonly string Built = Path.Combine(FindRepo(), "build", "game");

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
        string root = Path.Combine(Path.GetTempPath(), "mk11-" + Guid.NewGuid().ToString("N")[..8]);
        Exec("cp", "-al", Built, root);
        string home = Path.Combine(root, "home");
        Directory.CreateDirectory(home);
        string file = Path.Combine(root, "scenario.txt");
        File.WriteAllText(file, scenario + "\nend\n");
        string retail = Path.Combine(root, "Binaries", "Retail");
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

    /// <summary>A single-line scenario for text: set PATH TEXT.</summary>
    public static string Set(string path, string text) => $"set {path} {text}";

    static void Exec(string file, params string[] args)
    {
        using var p = Process.Start(new ProcessStartInfo(file, args))!;
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException(file + " failed");
    }
}
