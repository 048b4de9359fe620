/*
 * Checks the mod's start-up log: each hook reports installed, sonar audio is ready, and the
 * heartbeat counts the frames, constructor calls, text sets, dispatches and list focuses that the
 * scenario caused.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace MK11AccessKit.Tests;

public class StartTests
{
    [Fact]
    public void Init_installs_every_hook_and_the_heartbeat_counts_what_the_game_did()
    {
        var run = StandIn.Play("""
            set _root.Menu.Title.text Main Menu
            event FocusChanged
            event2 ListRefreshed
            listfocus 1
            listfocus 2
            wait 5200
            """);

        Assert.Contains("installed: ctor + 3/3 SetText + setState=y + dispatch=y dispatch2=y listFocus=y", run.Log);
        Assert.Contains("sonar audio ready", run.Log);
        // The last heartbeat in the log is used. Group 4 is the number after "dispatch=", not
        // "dispatch2=", and the scenario sent one event and one event2 command.
        var beat = Regex.Matches(run.Log, @"beat frames=(\d+) ctor=(\d+) sets=(\d+) .*dispatch=(\d+) listFocus=(\d+) .*events=\[(.*)\]")[^1];
        Assert.True(int.Parse(beat.Groups[1].Value) > 100);
        Assert.Equal("1", beat.Groups[2].Value);
        Assert.Equal("1", beat.Groups[3].Value);
        Assert.Equal("2", beat.Groups[4].Value);
        Assert.Equal("2", beat.Groups[5].Value);
        Assert.Contains("FocusChanged", beat.Groups[6].Value);
        Assert.Contains("ListRefreshed", beat.Groups[6].Value);
        Assert.Contains("loaded", File.ReadAllText(Path.Combine(run.Root, "Binaries", "Retail", "MK11AccessKit_loader.log")));
    }
}
