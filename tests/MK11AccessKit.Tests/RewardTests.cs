/*
 * Checks the spoken summaries of wallet deltas, reward cards, the Race Against Time panel and a
 * completed quest, each through the last spoken line.
 */
using Xunit;

namespace MK11AccessKit.Tests;

public class RewardTests
{
    /// <summary>
    /// Only the Koins delta gets the DeltaAppear state, yet each currency is read: +0 Souls is
    /// dropped, and Chunks is spoken as "hearts".
    /// </summary>
    [Fact]
    public void Wallet_delta_reads_each_currency_gained_and_skips_a_zero()
    {
        var run = StandIn.Play("""
            set _root.Results.WalletVis.Wallet.RewardTitle.Text Match Rewards
            set _root.Results.WalletVis.Wallet.Koins.Delta.plusText +100
            set _root.Results.WalletVis.Wallet.Souls.Delta.plusText +0
            set _root.Results.WalletVis.Wallet.Chunks.Delta.plusText +2
            state _root.Results.WalletVis.Wallet.Koins.Delta DeltaAppear
            wait 700
            """);

        Assert.Equal("Match Rewards, plus 100 koins, plus 2 hearts", run.Spoken[^1]);
    }

    /// <summary>
    /// Card 1's name is set before card 0's texts, but card 0 is read first, with its rarity EPIC
    /// after its name in lower case.
    /// </summary>
    [Fact]
    public void Reward_cards_are_read_in_card_order_with_rarity()
    {
        var run = StandIn.Play("""
            set _root.CardArrayVis.Card_1.RewardName 200 Koins
            set _root.CardArrayVis.Card_0.RewardTitle Tower Rewards
            set _root.CardArrayVis.Card_0.RewardAsset.rarity.rarityText EPIC
            set _root.CardArrayVis.Card_0.RewardName Scorpion's Mask
            wait 600
            """);

        Assert.Equal("Tower Rewards, Scorpion's Mask, epic, 200 Koins", run.Spoken[^1]);
    }

    /// <summary>
    /// "Race Against Time" leads though no widget holds it, and Score, which has no number, is left
    /// out. A rank title and its reward are joined by a space, and a reward with no rank stands
    /// alone.
    /// </summary>
    [Fact]
    public void Race_against_time_panel_reads_stats_and_ranked_rewards()
    {
        const string rat = "_root.Towers.RaceAgainstTimeDashboardMain.";
        var run = StandIn.Play($"""
            set {rat}RaceAgainstTimeVis.RAT.kompleted.descText Kompleted
            set {rat}RaceAgainstTimeVis.RAT.kompleted.numberText 3
            set {rat}RaceAgainstTimeVis.RAT.score.descText Score
            set {rat}RaceAgainstTimeMain.RaceAgainstTime.RATRewardsTitle.text Rewards
            set {rat}RaceAgainstTimeMain.RaceAgainstTime.RATRewardItem_0.RATRewardRankTitle.text Top 10
            set {rat}RaceAgainstTimeMain.RaceAgainstTime.RATRewardItem_0.RATRewardDesc.text 500 Koins
            set {rat}RaceAgainstTimeMain.RaceAgainstTime.RATRewardItem_1.RATRewardDesc.text A gear piece
            set {rat}RaceAgainstTimeMain.RaceAgainstTime.RATStaticDescription.text Finish fast.
            wait 600
            """);

        Assert.Equal("Race Against Time, Kompleted 3, Rewards, Top 10 500 Koins, A gear piece, Finish fast.", run.Spoken[^1]);
    }

    /// <summary>
    /// The Complete state reads the quest's name after "Done:", and the 3/3 progress is not part of
    /// that line.
    /// </summary>
    [Fact]
    public void Completed_quest_reads_its_newest_line()
    {
        var run = StandIn.Play("""
            set _root.Hud.QuestTracker.Quest_0.progress.text 3/3
            set _root.Hud.QuestTracker.Quest_0.questName.text Win 3 towers
            wait 300
            state _root.Hud.QuestTracker.Quest_0 Complete
            wait 300
            """);

        Assert.Equal("Done: Win 3 towers", run.Spoken[^1]);
    }
}
