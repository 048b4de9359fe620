/*
 * Checks the reading of focused menu rows, of text repainted inside the focused row, and the
 * single reading of a burst of text set with no focus.
 */
using Xunit;

namespace MK11AccessKit.Tests;

public class MenuTests
{
    /// <summary>
    /// Row 1's GainFocusBelow has 400 ms with nothing after it, so it is read, giving the first
    /// "Krypt".
    /// </summary>
    [Fact]
    public void Focused_row_is_read_and_a_directional_focus_counts_only_when_no_plain_focus_follows()
    {
        var run = StandIn.Play("""
            state _root.Menu.List.Item_1 Unlocked
            set _root.Menu.List.Item_0.Label.text Towers of Time
            set _root.Menu.List.Item_1.Label.text Krypt
            set _root.Menu.List.Item_1.locked.text Reach level 5
            state _root.Menu.List.Item_0 GainFocus
            wait 300
            state _root.Menu.List.Item_1 GainFocusBelow
            wait 400
            state _root.Menu.List.Item_0 GainFocusAbove
            wait 50
            state _root.Menu.List.Item_1 GainFocus
            wait 400
            """);

        // The "locked" child of the Unlocked row is left out; the GainFocusAbove on row 0 that a
        // plain GainFocus followed is not read.
        Assert.Equal(new[] { "Towers of Time", "Krypt", "Krypt" }, run.Spoken);
    }

    /// <summary>
    /// Once the row is focused, a later change to its Value text is spoken alone, without the label
    /// again.
    /// </summary>
    [Fact]
    public void Text_repainted_inside_the_focused_row_is_read_as_a_value()
    {
        var run = StandIn.Play("""
            set _root.Options.List.Item_2.Label.text Difficulty
            set _root.Options.List.Item_2.Value.text Easy
            state _root.Options.List.Item_2 GainFocus
            wait 400
            set _root.Options.List.Item_2.Value.text Hard
            wait 400
            """);

        Assert.Equal(new[] { "Difficulty, Easy", "Hard" }, run.Spoken);
    }

    /// <summary>
    /// Eight texts set in one burst give one line of title and body. The list rows, the refresh
    /// timer, the clock and the nav text are not read, and the clock's later repaint to 12:05 adds
    /// nothing.
    /// </summary>
    [Fact]
    public void A_screen_burst_is_read_once_without_list_rows_timers_tickers_or_noise()
    {
        var run = StandIn.Play("""
            set _root.Keeper.Title.text Krypt Keeper
            set _root.Keeper.Body.text Welcome back
            set _root.Keeper.List.Row_0.text Chest one
            set _root.Keeper.List.Row_1.text Chest two
            set _root.Keeper.List.Row_2.text Chest three
            set _root.Keeper.refreshTimer.text 3 hours
            set _root.Keeper.Clock.text 12:04
            set _root.Keeper.navText.text Back
            wait 600
            set _root.Keeper.Clock.text 12:05
            wait 600
            """);

        Assert.Equal(new[] { "Krypt Keeper, Welcome back" }, run.Spoken);
    }
}
