using System.IO.Compression;
using Xunit;

namespace MK11AccessKit.Tests;

public class HotkeyTests
{
    [Fact]
    public void F9_snapshot_writes_the_screen_text_and_the_multisampled_frame_the_right_way_up()
    {
        // A 4-sample swap chain checks that a multisampled frame still comes out as a 320x180
        // bitmap.
        var run = StandIn.Play("""
            swapchain 320 180 4
            set _root.Menu.List.Item_0.Label.text Towers of Time
            state _root.Menu.List.Item_0 GainFocus
            wait 300
            press 120
            wait 500
            """);

        Assert.Equal("snapshot 1 saved", run.Spoken[^1]);
        var notes = File.ReadAllText(Assert.Single(run.ModFiles("MK11AccessKit_snap_*_01.txt")));
        Assert.Contains("focused subtree : _root.Menu.List.Item_0", notes);
        Assert.Contains("_root.Menu.List.Item_0.Label.text = Towers of Time", notes);
        var bmp = File.ReadAllBytes(Assert.Single(run.ModFiles("MK11AccessKit_snap_*_01.bmp")));
        // In a BMP, width and height sit at byte offsets 18 and 22, inside the 40-byte info header
        // that follows the 14-byte file header.
        int width = BitConverter.ToInt32(bmp, 18), height = BitConverter.ToInt32(bmp, 22);
        Assert.Equal((320, 180), (width, height));
        // The stand-in renderer paints the top half light green (200) and the bottom half dark (60);
        // BMP rows run bottom-up.
        byte Green(int y) => bmp[54 + ((height - 1 - y) * width + 10) * 4 + 1];
        Assert.Equal(200, Green(0));
        Assert.Equal(60, Green(height - 1));
    }

    [Fact]
    public void Keys_act_once_per_press_and_not_while_another_process_has_the_foreground()
    {
        // Holding F9 for 300 ms must still give one snapshot, because Pressed fires only on the
        // frame the key goes down. With another process in the foreground, the later F9 and F11
        // presses must do nothing.
        var run = StandIn.Play("""
            key down 120
            wait 300
            key up 120
            wait 100
            foreground other
            press 120
            press 122
            wait 200
            """);

        Assert.Equal(new[] { "snapshot 1 saved" }, run.Spoken);
        Assert.Single(run.ModFiles("MK11AccessKit_snap_*.txt"));
    }

    [Fact]
    public void F7_bug_report_zips_the_summary_logs_config_and_newest_snapshots_into_documents()
    {
        var run = StandIn.Play("""
            press 120
            wait 200
            press 118
            wait 2500
            """);

        // The F9 press gives the snapshot line; the report then speaks once as it starts and once
        // when the zip is saved, within the 2.5 s wait.
        Assert.Equal(new[] { "snapshot 1 saved", "Writing bug report",
            "Bug report saved to Documents, MK11 Accessibility. Attach the newest file in that folder." }, run.Spoken);
        var zipPath = Assert.Single(Directory.GetFiles(Path.Combine(run.Home, "Documents", "MK11 Accessibility"), "MK11Access_report_*.zip"));
        using var zip = ZipFile.OpenRead(zipPath);
        var names = zip.Entries.Select(e => e.FullName).ToList();
        Assert.Contains("MK11AccessKit.log", names);
        Assert.Contains("MK11AccessKit_loader.log", names);
        Assert.Contains("ModConfig.json", names);
        // Snapshot 1 writes both a .txt and a .bmp, which gives two entries under snapshots/.
        Assert.Equal(2, names.Count(n => n.StartsWith("snapshots/MK11AccessKit_snap_")));
        using var summary = new StreamReader(zip.GetEntry("report.txt")!.Open());
        string report = summary.ReadToEnd();
        Assert.Contains("mod version     : 0.1.0", report);
        Assert.Contains("speech ready    : True", report);
        Assert.Contains("speech backend  : stand-in (standard output)", report);
    }

    [Fact]
    public void F11_toggles_the_beacon_and_ctrl_F11_steps_the_sonar_walls_east_right_west_left_then_off()
    {
        // The first two F11 presses toggle the beacon. With Ctrl held from key down 17 onward, the
        // next six step the sonar through north, south, east, west, all four and off.
        var run = StandIn.Play("""
            press 122
            wait 300
            press 122
            wait 300
            key down 17
            press 122
            wait 300
            press 122
            wait 300
            press 122
            wait 600
            press 122
            wait 600
            press 122
            wait 300
            press 122
            wait 800
            key up 17
            """, mod =>
        {
            foreach (var wall in new[] { "north", "south", "east", "west" })
                Wav.Tone(Path.Combine(mod, "assets", "sonar", $"wall_{wall}.wav"));
        });

        Assert.Equal(new[] { "beacon on", "beacon off", "sonar north", "sonar south", "sonar east", "sonar west",
            "sonar all four", "sonar off" }, run.Spoken);
        var levels = Wav.Levels(run.Wav);
        // Checks the mixed output levels: one centred sound (left above 1000, both sides within
        // 1), one much louder on the right, one much louder on the left, and silence in the last
        // eight levels after sonar off.
        Assert.Contains(levels, l => l.Left > 1000 && Math.Abs(l.Left - l.Right) < 1);
        Assert.Contains(levels, l => l.Right > 5 * l.Left && l.Left > 0);
        Assert.Contains(levels, l => l.Left > 5 * l.Right && l.Right > 0);
        Assert.All(levels.TakeLast(8), l => Assert.Equal((0.0, 0.0), l));
    }

    [Fact]
    public void A_wall_sound_that_is_not_a_wave_file_leaves_the_sonar_unavailable()
    {
        var run = StandIn.Play("""
            press 122
            wait 200
            """, mod =>
        {
            // Replacing one wall file with plain text makes loading fail. The first F11 press then
            // reports the audio as unavailable instead of stepping the sonar.
            string wall = Path.Combine(mod, "assets", "sonar", "wall_east.wav");
            File.Delete(wall);
            File.WriteAllText(wall, "not a sound");
        });

        Assert.Equal(new[] { "sonar audio unavailable" }, run.Spoken);
        Assert.Contains("sonar audio unavailable: wall_east.wav: not a RIFF/WAVE file", run.Log);
    }

    [Fact]
    public void Dump_log_is_written_only_with_debug_txt()
    {
        const string scenario = """
            set _root.Menu.List.Item_0.Label.text Towers of Time
            state _root.Menu.List.Item_0 GainFocus
            wait 300
            """;
        // The same scenario runs twice, once with an empty debug.txt in the mod folder and once
        // without it. Only the first may write the dump, and the second must still speak the
        // focused item.
        var on = StandIn.Play(scenario, mod => File.WriteAllText(Path.Combine(mod, "debug.txt"), ""));
        var off = StandIn.Play(scenario);

        string dump = File.ReadAllText(Path.Combine(on.ModDir, "MK11AccessKit_dump.log"));
        Assert.Contains("SPEAK (focus): Towers of Time", dump);
        Assert.Contains("FOCUS (painted=1", dump);
        Assert.Contains("[MK11] Item_0.Label.text = Towers of Time", dump);
        Assert.Equal(new[] { "Towers of Time" }, off.Spoken);
        Assert.Empty(off.ModFiles("MK11AccessKit_dump.log"));
    }

    [Fact]
    public void At_exit_the_hooks_are_disabled_and_the_sound_device_closed()
    {
        var run = StandIn.Play("wait 300");

        Assert.Contains("GAME: at exit, hooks still on: 0", run.Output);
        Assert.Contains("unhooked at exit", run.Log);
        // Closing the device fixes the WAV's sizes.
        var wav = File.ReadAllBytes(run.Wav);
        Assert.True(wav.Length > 44 + 176400 / 10);
        // Both size fields are checked: the RIFF size at offset 4 must equal the file length minus
        // 8, and the data size at offset 40 must equal the length minus the 44-byte header. Both
        // are only correct once the device has been closed.
        Assert.Equal(wav.Length - 8, BitConverter.ToInt32(wav, 4));
        Assert.Equal(wav.Length - 44, BitConverter.ToInt32(wav, 40));
    }
}
