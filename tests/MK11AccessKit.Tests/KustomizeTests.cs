using Xunit;

namespace MK11AccessKit.Tests;

public class KustomizeTests
{
    /// <summary>
    /// The locked row is read with its detail panel: the rarity in lower case, the unlock text, the
    /// socket count, then the sockets grouped and numbered from 1. Socket 0 is locked by its state
    /// and socket 1 by its "LOCKED" title, so they read "sockets 1 and 2 locked", and socket 0's
    /// progress text comes last. Row 0, which is equipped, is read with only its name and state.
    /// </summary>
    [Fact]
    public void Gear_row_reads_lock_rarity_unlock_and_grouped_augment_sockets()
    {
        const string row = "_root.Kustomize.GearTab.PartsList.Part_";
        const string panel = "_root.Kustomize.TabsContainer.Detail.FocusElement";
        const string sockets = panel + ".AugmentSocketsVis.Socket_";
        var run = StandIn.Play($"""
            state {row}1.FocusElement.LockState.EquippedState Locked
            state {panel}.UnlockData On
            state {panel}.AugmentSocketsVis On
            state {sockets}0.SocketFocusSequence Locked
            set {sockets}0.SocketFocusSequence.ProgressText.text Level 5 of 10
            set {sockets}1.SocketFocusSequence.AugmentTitle.text LOCKED
            set {sockets}2.SocketFocusSequence.AugmentTitle.text Empty
            set {panel}.ItemText.text Hat of Ages
            set {panel}.RarityRibbon.RarityText.text RARE
            set {panel}.UnlockData.UnlockDescription.text Win the Klassic Tower
            set {row}1.GearIcon.PartName.text Hat of Ages
            state {row}1 GainFocus
            wait 400
            state {row}0.FocusElement.LockState.EquippedState Equipped
            set {row}0.GearIcon.PartName.text Mask of Ice
            state {row}0 GainFocus
            wait 400
            """);

        Assert.Equal(new[]
        {
            "Hat of Ages, locked, rare, Win the Klassic Tower, 3 augment sockets, sockets 1 and 2 locked, socket 3 empty, Level 5 of 10",
            "Mask of Ice, equipped",
        }, run.Spoken);
    }

    /// <summary>
    /// The three slots hold Hellfire, None and None, so 1 of 3 is used and 2 are free, and state
    /// SlotCost2 reads "costs 2 slots". Renaming slot 0 later is spoken as a swap from the old name
    /// to the new. A triggered warning reads its message text.
    /// </summary>
    [Fact]
    public void Ability_row_reads_equipped_cost_and_budget_then_a_swap_and_a_warning()
    {
        const string tab = "_root.Kustomize.TabsContainer.AbilityTab";
        var run = StandIn.Play($"""
            set {tab}.Ability_0.FocusElement.ItemText.text Hellfire
            set {tab}.Ability_1.FocusElement.ItemText.text None
            set {tab}.Ability_2.FocusElement.ItemText.text None
            state {tab}.AbilitiesList.Ability_3.FocusElement.EquippedState On
            state {tab}.AbilitiesList.Ability_3.FocusElement.SlotCost SlotCost2
            set {tab}.AbilitiesList.Ability_3.FocusElement.LockState.Title.Text Hellfire
            state {tab}.AbilitiesList.Ability_3 GainFocus
            wait 500
            set {tab}.Ability_0.FocusElement.ItemText.text Demon Fire
            wait 600
            set {tab}.ActiveAbility.Warning.msg.text Not enough slots
            state {tab}.ActiveAbility.Warning Trigger
            wait 300
            """);

        Assert.Equal(new[]
        {
            "Hellfire, equipped, costs 2 slots, 1 of 3 slots used, 2 free",
            "replaced Hellfire with Demon Fire, 1 of 3 slots used, 2 free",
            "Not enough slots",
        }, run.Spoken);
    }

    /// <summary>
    /// Cell 1 is a bullet, so it is read under the normal cell Spear, with [BK] spelled out. Its
    /// frame values are trimmed, 12.0 to 12 and -5.50 to -5.5, and the F/BLOCK ADV label is spoken
    /// out. The FocusText2 text is left out, and the literal \n in the info text becomes a space.
    /// The tag counter is silent on focus and is spoken only when it changes.
    /// </summary>
    [Fact]
    public void Move_list_bullet_reads_its_move_its_layout_text_frame_data_and_a_tag_change()
    {
        const string e = "_root.MoveList.MoveListBaseLayer.Elements.";
        var run = StandIn.Play($"""
            state {e}GridSelectInterface.Cell_0.FocusElement Normal
            set {e}GridSelectInterface.Cell_0.FocusElement.MoveNameLabel.MoveNameText.text Spear
            state {e}GridSelectInterface.Cell_1.FocusElement Bullet
            set {e}GridSelectInterface.Cell_1.FocusElement.BulletIndented.text Amplify [BK]
            set {e}GridSelectInterface.Cell_1.FocusElement.FocusText2.Text Leftover centered text
            set {e}taggedText.Text 1/20 Tagged
            set {e}FrameDataLayer.Cell_0.Text0.Text Start Up:
            set {e}FrameDataLayer.Cell_0.Text1.Text 12.0
            set {e}FrameDataLayer.Cell_1.Text0.Text F/BLOCK ADV:
            set {e}FrameDataLayer.Cell_1.Text1.Text -5.50
            set {e}FrameDataLayer.movePropertiesVis.moveProperties.PropertyItem0.propertyText.text Mid
            set {e}AdditionalInfoTextBox.text Throws the spear\nand pulls
            state {e}GridSelectInterface.Cell_1 GainFocus
            wait 500
            set {e}taggedText.Text 2/20 Tagged
            wait 500
            """);

        Assert.Equal(new[]
        {
            "Amplify Back Kick, under Spear, Throws the spear and pulls, Mid, start up 12, flawless block advantage -5.5",
            "tagged, 2 of 20",
        }, run.Spoken);
    }

    /// <summary>
    /// The tower info makes Scorpion the required fighter, so with the grid's lock shown, focusing
    /// the Sub-Zero cell reads the lock message. Focusing a loadout card then reads its variation
    /// summary: abilities with their button glyphs spelled out, then augments, then the attribute
    /// as "AI aggression 3".
    /// </summary>
    [Fact]
    public void Fighter_cell_reads_the_towers_required_fighter_and_a_loadout_its_variation()
    {
        const string grid = "_root.Select.playerSelectGrid";
        const string module = grid + ".P1module";
        const string summary = module + ".VariationSummaryPopup.VariationSummaryMain.";
        var run = StandIn.Play($"""
            state _root.Tower.TowerInfoMain.TowerInfo.OpponentsDifficultyCharacterMain Character
            set _root.Tower.TowerInfoMain.TowerInfo.OpponentsDifficultyCharacterMain.CharacterText.text Scorpion
            set _root.Tower.TowerInfoMain.TowerInfo.TowerName.text Klassic Tower
            wait 600
            state {grid}.lockInfo BuildOn
            set {grid}.lockInfo.lockMsg.Text Only Scorpion may climb this tower
            set {module}.charNameState.nameText.textSize.Text Sub-Zero
            state {grid}.cells.Cell_3 GainFocus
            wait 300
            set {module}.charNameState.loadoutName.Text Klassic Variation
            set {summary}AbilityItem_0.AbilityNameText.text Hellfire
            set {summary}AbilityItem_0.AbilityButtonsText.text [BK] [FP]
            set {summary}AugmentSlot_0.AugmentName.text Poison Tipped
            set {summary}AttributeItem_0.AttributeName.text Aggression
            set {summary}AttributeItem_0.BarNumber.text 3
            state {module}.loadouts.loadoutSelect.cardVis.cardPanner.cardList.card2 GainFocus
            wait 300
            """);

        // Only the last two lines are compared, so whatever the tower info speaks earlier does not
        // matter.
        Assert.Equal(new[]
        {
            "Sub-Zero, locked, Only Scorpion may climb this tower",
            "Klassic Variation, abilities: Hellfire Back Kick Front Punch, augments: Poison Tipped, AI aggression 3",
        }, run.Spoken[^2..]);
    }

    /// <summary>
    /// Portal 1 of three titled portals reads "portal 2 of 3", state difficulty3 reads "difficulty
    /// 3 of 5" and the 1:05:00 timer reads "1 hour 5 minutes left". The two Koins rewards count as
    /// "2 koins" and Augment_Soul reads "soul augment". An augment tile with no name reads the
    /// category, the sort and "empty".
    /// </summary>
    [Fact]
    public void Portal_reads_difficulty_position_time_and_rewards_and_an_empty_augment_tile_its_category()
    {
        const string grid = "_root.Krypt.PortalsGrid.Portal_";
        const string title = ".PortalType.PortalTitle.PortalSubtitleMain.PortalSubtitle.text";
        const string rewards = ".PortalType.PortalPromptRewardsMain.PortalRewardItem_";
        const string augments = "_root.Kustomize.Augments.AugmentManagement.";
        var run = StandIn.Play($"""
            set {grid}1{title} Tower of Fire
            set {grid}0{title} Tower of Ice
            set {grid}2{title} Tower of Wind
            set {grid}1.PortalTimer.PortalTimerText.text 1:05:00
            state {grid}1.PortalTimer.difficulty difficulty3
            state {grid}1{rewards}0.RewardType Koins
            state {grid}1{rewards}1.RewardType Koins
            state {grid}1{rewards}2.RewardType Augment_Soul
            state {grid}1 GainFocus
            wait 300
            set {augments}CategoryVis.titleText Character Augments
            set {augments}SortVis.typeText Sort by Rarity
            state {augments}AugmentsGrid.Augment_4 GainFocus
            wait 300
            """);

        Assert.Equal(new[]
        {
            "Tower of Fire, difficulty 3 of 5, portal 2 of 3, 1 hour 5 minutes left, rewards: 2 koins, soul augment",
            "Character Augments, Sort by Rarity, empty",
        }, run.Spoken);
    }

    /// <summary>
    /// The preview is painted 200 ms after the focus, and the last line must hold all of it. x4
    /// gives "4 owned", Item_1 of three gives "item 2 of 3" and its Normal count state gives
    /// "available". [A] and [B] become "A button" and "B button", and the double space collapses.
    /// </summary>
    [Fact]
    public void Inventory_item_is_read_after_its_preview_has_painted()
    {
        const string inv = "_root.Inventory";
        var run = StandIn.Play($"""
            state {inv} UseConsumables
            state {inv}.InventoryGrid.Item_0.InventoryItemCount Normal
            state {inv}.InventoryGrid.Item_1.InventoryItemCount Normal
            state {inv}.InventoryGrid.Item_2.InventoryItemCount Locked
            state {inv}.InventoryGrid.Item_1 GainFocus
            wait 200
            set {inv}.InventoryPreview.PreviewItemName.text Health Potion
            set {inv}.InventoryPreview.PreviewItemCount.text x4
            set {inv}.InventoryPreview.PreviewItemDescription.text Restores health.
            set {inv}.InventoryPrimaryPrompts.text [A] Use  [B] Back
            wait 700
            """);

        Assert.Equal("Health Potion, item 2 of 3, available, 4 owned, Restores health., A button Use B button Back", run.Spoken[^1]);
    }

    /// <summary>
    /// Scorpion's first ability is read with its buttons spelled out, and the None slot counts as
    /// one empty slot. A slot with only a description is read by its first sentence, without the
    /// full stop. Sub-Zero has nothing set and reads "no abilities equipped", and the two fighters
    /// are joined by a full stop.
    /// </summary>
    [Fact]
    public void Pause_variations_panel_reads_each_fighters_abilities_and_empty_slots()
    {
        var run = StandIn.Play("""
            set _root.base.Title.Text Variations
            set _root.base.P1_Name.Text Scorpion
            set _root.base.P1_Panel.ability0.abilityName.Text Hellfire
            set _root.base.P1_Panel.ability0.abilityInputs.Text [BK] [FP]
            set _root.base.P1_Panel.ability1.abilityName.Text None
            set _root.base.P1_Panel.ability2.abilityDesc.Text Grants armor. Lasts long.
            set _root.base.P2_Name.Text Sub-Zero
            set _root.Pause.List.Item_3.Label.text Variations
            state _root.Pause.List.Item_3 GainFocus
            wait 300
            """);

        Assert.Equal(new[] { "Variations, Scorpion, Hellfire Back Kick Front Punch, Grants armor, 1 empty slot. Sub-Zero, no abilities equipped" },
            run.Spoken);
    }
}
