using Xunit;

namespace MK11AccessKit.Tests;

public class FightTests
{
    [Fact]
    public void Qte_prompt_is_read_once_both_names_land_and_a_lone_name_is_not()
    {
        // The prompt and both names are set before the first wait, so they are announced as one
        // pair. Changing only the left name afterwards must be logged as unpaired and never
        // spoken.
        var run = StandIn.Play("""
            set _root.qte.messageVis.messageText.text Choose who strikes
            set _root.qte.leftPlayerName.text Scorpion
            set _root.qte.rightPlayerName.text Sub-Zero
            wait 500
            set _root.qte.leftPlayerName.text Raiden
            wait 1500
            """);

        Assert.Contains("Choose who strikes. Push left for Scorpion, push right for Sub-Zero.", run.Spoken);
        Assert.DoesNotContain(run.Spoken, s => s.Contains("Raiden"));
        Assert.Contains("[QTE] left paint 'Scorpion'", run.Log);
        Assert.Contains("UNPAIRED, not announcing: left='Raiden'", run.Log);
    }

    [Fact]
    public void Match_intro_reads_both_fighters_and_ignores_the_shadow_label()
    {
        var run = StandIn.Play("""
            set _root.intro.playerName.variantLeft.text Scorpion
            set _root.intro.playerName.variantRight.text Sub-Zero
            set _root.intro.playerName.variantLeftShadow.text Shadow Copy
            wait 500
            """);

        Assert.Contains("Match: Scorpion left, Sub-Zero right.", run.Spoken);
    }

    [Fact]
    public void Match_result_is_read_with_the_finisher_that_ended_it()
    {
        // The fatality state comes 200 ms before the win text, yet only one line is expected, so
        // the finisher must be held and joined to the result.
        var run = StandIn.Play("""
            state _root.finishHimMasked.fatality BuildOn
            wait 200
            set _root.VictoryVis.winsTextAnim.winsText.winsCenterText.Text Scorpion Wins
            state _root.VictoryVis.winsTextAnim.winsText BuildOn
            wait 400
            """);

        Assert.Equal(new[] { "Fatality, Scorpion Wins" }, run.Spoken);
    }
}
