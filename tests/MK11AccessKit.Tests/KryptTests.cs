/*
 * Drives the Krypt beacon and census through scenario commands that place the player and objects,
 * then checks the spoken bearings, the stereo levels of the sound the game wrote, and the census
 * file.
 */
using Xunit;

namespace MK11AccessKit.Tests;

public class KryptTests
{
    /// <summary>
    /// From (800,0,400) the second object is dx -800 and dy -2000, so its horizontal distance is
    /// sqrt(4,640,000), about 2154.06, said "2154". It lies about 22 degrees off due south, so it
    /// is "south", and 400 lower, so "below". Moving to within 200 of the first object reads
    /// "reached it, next".
    /// </summary>
    [Fact]
    public void Beacon_pings_gives_bearings_moves_on_at_arrival_and_F8_skips_and_ctrl_F8_resets()
    {
        var run = StandIn.Play("""
            krypt player 0 0 0
            krypt object 1000 0 400
            krypt object 0 -2000 0
            press 122
            wait 300
            krypt move 800 0 400
            wait 300
            press 119
            wait 300
            krypt move 0 0 0
            key down 17
            press 119
            key up 17
            wait 300
            """, mod => Wav.Tone(Path.Combine(mod, "assets", "sonar", "chest.wav"), 0.2));

        // After Ctrl+F8 the first object is hunted again, and its bearing is what is said.
        Assert.Equal(new[] { "beacon on", "east, 1000, above", "reached it, next", "south, 2154, below", "skipped",
            "east, 1000, above" }, run.Spoken);
        // The 0.2 second tone written over chest.wav must reach both channels, and a level above
        // 100 rules out silence.
        Assert.Contains(Wav.Levels(run.Wav), l => l.Left > 100 && l.Right > 100);
    }

    [Fact]
    public void Beacon_pans_by_the_way_the_player_faces()
    {
        // Facing east, a target due north lies to the left; turned to face west, to the right.
        var run = StandIn.Play("""
            krypt player 0 0 0
            krypt object 0 1000 0
            press 122
            wait 300
            krypt turn 180
            wait 700
            """, mod => Wav.Tone(Path.Combine(mod, "assets", "sonar", "chest.wav"), 0.2));

        var levels = Wav.Levels(run.Wav);
        // Levels come in 50 ms windows, and one window must lean at least four to one left while
        // facing east, and another right after the turn.
        Assert.Contains(levels, l => l.Left > 1000 && l.Left > 4 * l.Right);
        Assert.Contains(levels, l => l.Right > 1000 && l.Right > 4 * l.Left);
    }

    [Fact]
    public void Beacon_falls_back_to_the_hud_coordinates_without_a_player_in_memory()
    {
        // With no player set, the HUD label's (0, 1500) is used. To the object at (1000, 0) that
        // is dx 1000 and dy -1500, about 1802.8, said "1802" and "south east".
        var run = StandIn.Play("""
            krypt object 1000 0 0
            set _root.Hud.TimeLocation.KryptCoordinatesLabel.text Player 1 (0, 1500)
            press 122
            wait 1200
            """);

        Assert.Equal(new[] { "beacon on", "south east, 1802" }, run.Spoken);
        Assert.Contains("src=hud", run.Log);
    }

    [Fact]
    public void F10_census_writes_the_krypt_objects_and_says_so_when_there_is_no_krypt()
    {
        var run = StandIn.Play("""
            krypt player 10 20 30
            krypt object 1000 0 0 75
            krypt object 0 -2000 0
            press 121
            wait 200
            """);
        // A second run with no Krypt commands checks the message and the census verdict for a null
        // singleton.
        var none = StandIn.Play("press 121\nwait 200");

        Assert.Equal(new[] { "krypt census 1, 2 spheres of 2 entries" }, run.Spoken);
        string census = File.ReadAllText(Assert.Single(run.ModFiles("MK11AccessKit_krypt_*_01.txt")));
        Assert.Contains("# PLAYER      : pos=(10.00,20.00,30.00)", census);
        Assert.Contains("1000.00 0.00 0.00 75.00 0x00100000", census);
        Assert.Equal(new[] { "krypt census 1, singleton null - see census file" }, none.Spoken);
        Assert.Contains("# VERDICT: singleton pointer is NULL", File.ReadAllText(Assert.Single(none.ModFiles("MK11AccessKit_krypt_*.txt"))));
    }
}
