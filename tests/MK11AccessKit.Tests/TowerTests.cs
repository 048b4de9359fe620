/*
 * Checks the tower info and pre-match panels, each read as one line once its texts are set,
 * through the last spoken line.
 */
using Xunit;

namespace MK11AccessKit.Tests;

public class TowerTests
{
    /// <summary>
    /// Reqs_2 with item 0 Completed leaves only the unmet "Reach level 10" after "LOCKED", and
    /// Mods_3 reads "3 modifiers". The DifficultyCharacter state brings in the required fighter,
    /// the difficulty and the opponent count. The first reward is read by its description alone,
    /// the second as category then value, and rewards are split by semicolons.
    /// </summary>
    [Fact]
    public void Tower_info_reads_required_fighter_missing_requirements_modifiers_and_rewards()
    {
        const string info = "_root.Tower.TowerInfoMain.TowerInfo.";
        const string reqs = "_root.Tower.TowerRequirementsMain";
        var run = StandIn.Play($"""
            state {info}OpponentsDifficultyCharacterMain DifficultyCharacter
            state {reqs} BuildOn
            state {reqs}.TowerRequirementsSub Reqs_2
            state {reqs}.TowerRequirementsSub.TowerRequirementItem_0 Completed
            state {reqs}.TowerRequirementsSub.TowerRequirementItem_1 NotCompleted
            state {info}TowerModifiersMain Mods_3
            set {reqs}.TowerRequirementsSub.TowerRequirementItem_0.TowerRequirementText.text Own a tower key
            set {reqs}.TowerRequirementsSub.TowerRequirementItem_1.TowerRequirementText.text Reach level 10
            set {info}OpponentsDifficultyCharacterMain.CharacterText.text Scorpion
            set {info}OpponentsDifficultyCharacterMain.DifficultyText.text Hard
            set {info}OpponentsDifficultyCharacterMain.OpponentsText.text 5
            set {info}TowerRewardsMain.TowerRewardItem_0.TowerRewardCategory.text Gear
            set {info}TowerRewardsMain.TowerRewardItem_0.TowerRewardDescription.text Epic Gear
            set {info}TowerRewardsMain.TowerRewardItem_1.TowerRewardCategory.text Koins
            set {info}TowerRewardsMain.TowerRewardItem_1.TowerRewardDescription.text 5000
            set {info}TowerName.text Klassic Tower
            wait 600
            """);

        Assert.Equal("Klassic Tower, Scorpion required, Hard, 5 opponents, LOCKED, Reach level 10, 3 modifiers, "
            + "rewards: Epic Gear; Koins 5000", run.Spoken[^1]);
    }

    /// <summary>
    /// The player's name leads and the opponent follows "versus", and the modifier's name, type and
    /// damage are joined by spaces. Konsumables_2 reads "2 konsumables equipped", and with
    /// RecommendationOn the recommended item's x3 reads "3 owned".
    /// </summary>
    [Fact]
    public void Pre_match_panel_reads_the_matchup_modifiers_and_konsumables()
    {
        const string player = "_root.PreMatch.PlayerPanelMain.PlayerPanel.ConsumablesMain";
        const string opponent = "_root.PreMatch.OpponentPanelMain.OpponentPanel.ModifiersMain";
        var run = StandIn.Play($"""
            state {opponent} Mods_1
            state {player} Konsumables_2
            state {player}.panelTop RecommendationOn
            set {opponent}.nameContainer.bigName.text Sub-Zero
            set {opponent}.ModifierItem_0.ModifierItemName.text Poison Aura
            set {opponent}.ModifierItem_0.modType.modTypeText.text Poison
            set {opponent}.ModifierItem_0.modType.modDmg.text 5%
            set {player}.panelTop.RecommendedMain.RecommendedItem_0.RecommendedItemCount.text x3
            set {player}.panelTop.nameContainer.bigName.text Scorpion
            wait 700
            """);

        Assert.Equal("Scorpion versus Sub-Zero, Poison Aura Poison 5%, 2 konsumables equipped, "
            + "recommended konsumable, 3 owned", run.Spoken[^1]);
    }
}
