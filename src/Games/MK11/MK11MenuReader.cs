/*
 * Turns the game's UI text and focus changes into speech. TryInstall hooks the text-element
 * constructor, which maps elements to registration paths, three SetText overloads that all feed
 * Record, SetState, two event dispatchers and list focus. Record keeps the newest text, full path
 * and ancestors per element in _textByElem and arms per-screen pending flags with timestamps.
 * SetState fills _stateByPath and marks the focused element. OnFrame drains those flags in a fixed
 * order: each Speak method waits out its settle time, rebuilds a line from still-live text and
 * states, and passes it to Say. Hooked calls and OnFrame share these collections, hence the locks
 * and Interlocked counters.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MK11AccessKit.Core;
using MK11AccessKit.Speech;
using Reloaded.Hooks.Definitions;

namespace MK11AccessKit.Games.MK11;

/// <summary>
/// Hooks the full-string SetText overloads and the focus-display state machine,
/// remembers every UITextElement's full path, and speaks whatever subtree gains focus.
/// </summary>
internal sealed partial class MK11MenuReader : IGameReader
{
    // RVAs, each checked against a signature at install before hooking.
    private const long RVA_CTOR       = 0x0ECE760; // UITextElement ctor
    /// <summary>
    /// Each offset is paired with a signature in TryInstall. When SigScan.AtRva does not match, it
    /// returns zero and that hook is not created.
    /// </summary>
    private const long RVA_SETTEXT_A  = 0x0EE7DB0; // (this, const wchar_t* text)
    private const long RVA_SETTEXT_B  = 0x0EE7FD0; // (this, const wchar_t* text) — another caller
    private const long RVA_SETTEXT_C  = 0x0EE90F0; // (this, const wchar_t* text, int) — flag-taking variant
    private const long RVA_DISPATCH   = 0x0B255E0; // UIEvent dispatcher — name read from evt+16
    private const long RVA_DISPATCH2  = 0x0B25680; // a second dispatch entry point
    private const long RVA_LISTFOCUS  = 0x0B22730; // UIList::setFocusIndex

    // UIElement::SetState — fires once per state transition, game-wide.
    private const long RVA_SETSTATE = 0x0EE6790;
    private const string SIG_SETSTATE = "40 57 48 83 EC 30 48 C7 44 24 20 FE FF FF FF 48 89 5C 24 48";
    /// <summary>
    /// Byte offsets into a UI element: a pointer to its ANSI full path, that path's length, and the
    /// parent element pointer. ReadElemPath and RememberTextElem check that each address is
    /// readable before reading through it.
    /// </summary>
    private const int ELEM_PATH_PTR = 0x78;
    private const int ELEM_PATH_LEN = 0x80;
    private const int ELEM_PARENT = 0x98;

    /// <summary>
    /// Compared by exact ordinal equality in SetStateDetour. GainFocus marks the focus target;
    /// LoseFocus is only kept out of the debug dump.
    /// </summary>
    private const string StateGainFocus = "GainFocus";
    private const string StateLoseFocus = "LoseFocus";
    private const string SIG_CTOR = "48 89 4C 24 08 57 48 83 EC 30";
    private const string SIG_SETTEXT = "40 57 48 83 EC 30 48 C7 44 24";
    private const string SIG_DISPATCH = "48 89 6C 24 20 57 48 83 EC 20 80 79 29 00";
    private const string SIG_DISPATCH2 = "40 53 48 83 EC 20 80 79 29 00 48 8B DA 74 59";
    private const string SIG_LISTFOCUS = "40 57 48 83 EC 60 48 C7 44 24 20 FE FF FF FF";
    /// <summary>
    /// Offset inside a dispatched event object of the pointer to its ANSI name, read by
    /// RecordEvent.
    /// </summary>
    private const int EVENT_NAME_OFFSET = 16;

    /// <summary>
    /// Set in TryInstall. A field stays null when its signature was not found, and Dispose
    /// tolerates that. Each detour calls OriginalFunction through its own field, and the field is
    /// assigned before Activate and Enable, so it is set by the time the detour can run.
    /// </summary>
    private IHook<CtorDelegate> _ctorHook;
    private IHook<SetText2Delegate> _setAHook;
    private IHook<SetText2Delegate> _setBHook;
    private IHook<SetText3Delegate> _setCHook;
    private IHook<DispatchDelegate> _dispatchHook;
    private IHook<DispatchDelegate> _dispatch2Hook;
    private IHook<ListFocusDelegate> _listFocusHook;
    private IHook<SetStateDelegate> _setStateHook;

    /// <summary>
    /// One record per element pointer, updated in place when the same element repaints with the
    /// same registration path. Seq gives a global order of paints and is how every reader picks the
    /// newest text for a path. Tick is the wall-clock side, used by the rebuild and same-repaint
    /// windows.
    /// </summary>
    private sealed class TextElem
    {
        public string Path = "";      // leaf registration path, e.g. "MoveNameLabel.MoveNameText.text"
        public string FullPath = "";  // complete _root.* path, read from the element at capture time
        public string Text = "";
        /// <summary>
        /// Up to AncestorDepth parent pointers taken at first paint. CollectFocusText falls back to
        /// them when no text is found under the focus path.
        /// </summary>
        public nint[] Ancestors = Array.Empty<nint>();
        /// <summary>
        /// Value of _textSeq at this element's latest paint; a larger value means a more recent
        /// paint.
        /// </summary>
        public long Seq;
        // Tick of the most recent paint, for the same-repaint filter.
        public int Tick;
    }

    /// <summary>
    /// Element pointer to registration path, filled by CtorDetour. It is cleared wholesale once it
    /// passes 16384 entries; after that, Record falls back to reading the path from the element
    /// itself.
    /// </summary>
    private readonly ConcurrentDictionary<nint, string> _pathByElem = new ConcurrentDictionary<nint, string>();
    /// <summary>
    /// Last text per registration path. Record stops before the change-only handlers when a write
    /// repeats it, and the Krypt beacon and census read their coordinate and location labels from
    /// here.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _lastText = new ConcurrentDictionary<string, string>();
    /// <summary>
    /// Changed writes not yet announced, capped at 256 with the oldest dropped. Every targeted
    /// announcement clears it, so SpeakQuiescedBurst only speaks writes that no other handler
    /// claimed.
    /// </summary>
    private readonly List<(string Path, string Text)> _recent = new List<(string, string)>();
    private readonly object _recentLock = new object();
    // Every text element the game has ever painted, with its complete path and
    // ancestor chain.
    private readonly ConcurrentDictionary<nint, TextElem> _textByElem = new ConcurrentDictionary<nint, TextElem>();
    /// <summary>
    /// Global paint counter behind TextElem.Seq, incremented with Interlocked.
    /// </summary>
    private long _textSeq;
    private const int AncestorDepth = 8;
    // Path of the subtree that currently owns focus, for the change filter.
    private string _focusMatchedPath = "";
    // Text re-painted inside the focused subtree, spoken as a value change.
    private readonly List<string> _pendingValues = new List<string>();
    /// <summary>
    /// Guards _pendingValues and the pending-value flag. NoteValueChange writes them from hooked
    /// calls; SpeakValueChange and SpeakFocusedElement drain them.
    /// </summary>
    private readonly object _valueLock = new object();
    // QTE prompt: two player names painted together, read together. Announced once
    // BOTH sides land; a give-up timer ends a half-painted prompt.
    private string _qteLeft = "", _qteRight = "", _qteMsg = "", _lastQte = "";
    /// <summary>
    /// Match intro: the two names captured by NoteMatchStart, plus the last line spoken, which
    /// suppresses an identical intro for MatchRepeatMs.
    /// </summary>
    private string _matchLeft = "", _matchRight = "", _lastMatch = "";
    /// <summary>
    /// Prefix of the ability tab last described by AbilityExtras. While it is non-empty,
    /// SpeakAbilitySwap polls the equipped cards. It is cleared when focus leaves the prefix or
    /// when a BuildOff state lands on one of its ancestors.
    /// </summary>
    private volatile string _abilityTabBase = "";
    // Last three ability cards.
    private string[] _abilityCards = new string[AbilitySlotCount];
    /// <summary>
    /// The previous poll's cards. SpeakAbilitySwap trusts a reading only when two consecutive polls
    /// agree.
    /// </summary>
    private string[] _abilityCardsRead = new string[AbilitySlotCount];
    /// <summary>
    /// QTE trace state per side, used only by TraceQte for logging: last text, last paint time, and
    /// how many identical repaints followed it.
    /// </summary>
    private string _qteTraceLeft = "", _qteTraceRight = "";
    private int _qteTraceLeftTick, _qteTraceRightTick, _qteTraceLeftRepeats, _qteTraceRightRepeats;
    /// <summary>
    /// Path of the active-ability Warning element whose Trigger state arrived last.
    /// SpeakAbilityWarning reads its msg text.
    /// </summary>
    private volatile string _abilityWarnPath = "";
    // Move list: the ElementsList currently being read (for tag changes) and the
    // last read of it.
    private volatile string _moveListElements = "";
    /// <summary>
    /// Tagged-count text under the move list. _taggedSeen is the last announced or seeded value;
    /// _taggedRead is the previous poll, used for the two-read stability check.
    /// </summary>
    private string _taggedSeen = "", _taggedRead = "";
    /// <summary>
    /// Times of the current QTE prompt's first name paint, its message paint and each side's paint,
    /// plus the last announcement time for QteRepeatMs suppression.
    /// </summary>
    private int _qteTick, _qteMsgTick, _qteLeftTick, _qteRightTick, _lastQteTick;
    private const int QteRepeatMs = 5000;
    private volatile bool _qtePending;
    /// <summary>
    /// A QTE is spoken no sooner than QteSettleMs after its first name paint, and only if both
    /// names were painted within QtePairWindowMs of each other. An unpaired prompt is dropped once
    /// QteGiveUpMs has passed.
    /// </summary>
    private const int QteSettleMs = 250, QteGiveUpMs = 900, QtePairWindowMs = 600;
    private int _matchTick, _matchLeftTick, _matchRightTick, _lastMatchTick;
    private volatile bool _matchPending;
    /// <summary>
    /// Same scheme for the match intro, with a longer settle and give-up time and a 20 second
    /// window in which an identical intro is not repeated.
    /// </summary>
    private const int MatchSettleMs = 300, MatchGiveUpMs = 1200, MatchRepeatMs = 20000;
    /// <summary>
    /// Complete drives quest announcements in SetStateDetour. Trigger is a tracked state that also
    /// arms the ability warning.
    /// </summary>
    private const string StateComplete = "Complete", StateTrigger = "Trigger";
    private bool _abilityCardsSeeded;
    private int _abilityPollTick;
    private volatile bool _abilityWarnPending;
    private int _tagPollTick;
    private volatile bool _matchResultPending;
    /// <summary>
    /// When the result text was armed and when a finisher state last landed. A finisher older than
    /// FinisherWindowMs is left out of the result line.
    /// </summary>
    private int _matchResultTick, _finisherTick;
    private volatile string _matchResultPath = "";
    private volatile string _finisherKind = "";
    /// <summary>
    /// Wallet delta announcement: armed by a DeltaAppear state under a wallet, with the wallet
    /// prefix and the arm time.
    /// </summary>
    private volatile bool _rewardPending;
    private int _rewardTick;
    private volatile string _rewardBase = "";
    // The preview of whatever the focus is on: description, count, prompts.
    private volatile bool _inventoryPending;
    private int _inventoryTick;
    private volatile string _inventoryPath = "";
    private const string StateUnlocked = "Unlocked";
    /// <summary>
    /// Say cuts longer lines at the last ", " before this length, or hard at this length.
    /// </summary>
    private const int MaxSpokenChars = 300;
    /// <summary>
    /// RebuildWrites non-noise writes within one RebuildWindowMs window mark a rebuild. Text
    /// painted more than RebuildGraceMs before that moment is treated as left over from earlier
    /// contents.
    /// </summary>
    private const int RebuildWrites = 20;
    private const int RebuildWindowMs = 60;
    private const int RebuildGraceMs = 250;

    /// <summary>
    /// States recorded in _stateByPath. IsHiddenByState only logs these to the dump; it does not
    /// filter on them.
    /// </summary>
    private static readonly HashSet<string> HiddenStates = new HashSet<string>(StringComparer.Ordinal) { "Off", "Hide", "BuildOff" };

    /// <summary>
    /// Segment endings that mark drop-shadow copies of a label. IsDropShadow matches them
    /// case-insensitively at the end of any path segment.
    /// </summary>
    private static readonly string[] ShadowSuffixes = { "Shadow", "TextShad", "shadowText" };

    /// <summary>
    /// Case-insensitive substrings that make IsNoise reject a registration path unless the path
    /// matches NoiseExempt. Drop shadows are rejected before the exemption is checked.
    /// </summary>
    private static readonly string[] NoisePaths =
    {
        "DamageText", "damageAmount", "hitAmount", "healthHP", "hpLeft", "hpRight", "LeftSide.Cell", "RightSide.Cell",
        "critAnim", "superText", "teamLives", "comboText", "roundText", "InputDisplay", "navText", "Callout",
        "LBPrompt", "RBPrompt", "LeftBumper", "RightBumper", "leftText", "rightText", "scrollText", "OtherOptions",
        "quitTab", "slotNumber", "fightText", "flawlessText", "flawlessCenterText", "centerTitleText", "pingHeader",
        "inputDelayHeader", "LevelText", "kombatPointsHeader", "PlayerWindow", "headerHelp", "DataHeader_", "InputCommandTitle"
    };

    /// <summary>
    /// Lets the consumable callout through even though it contains "Callout" from NoisePaths.
    /// </summary>
    private static readonly string[] NoiseExempt =
    {
        "ConsumableCallout"
    };

    /// <summary>
    /// Portal reward-type state names mapped to spoken words. The keys also make those names
    /// tracked states through IsPortalState; unknown types are spoken through SplitToken instead.
    /// </summary>
    private static readonly Dictionary<string, string> RewardTypeWords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["Gear"] = "gear", ["RandomGear"] = "random gear", ["Skin"] = "skin", ["RandomSkin"] = "random skin",
        ["Intro"] = "intro", ["Taunt"] = "taunt", ["Brutality"] = "brutality", ["VariationIcon"] = "variation icon",
        ["Consumable"] = "konsumable", ["ConsumableRandom"] = "random konsumable", ["KeyRandom"] = "random tower key",
        ["Koins"] = "koins", ["Souls"] = "souls", ["Hearts"] = "hearts", ["PremiumCurrency"] = "premium currency",
        ["Krypt"] = "krypt", ["Kollection"] = "kollection", ["PlayerModule"] = "player kard", ["Question"] = "mystery reward",
        ["Augment_Random"] = "random augment", ["Augment_RandomChar"] = "random character augment",
        ["Augment_Soul"] = "soul augment", ["Augment_NetherFlame"] = "netherflame augment", ["Augment_Order"] = "order augment",
        ["Augment_Chaos"] = "chaos augment", ["Augment_DragonBlood"] = "dragon blood augment", ["Augment_Essence"] = "essence augment"
    };

    /// <summary>
    /// Currencies that SpeakRewardDelta speaks first, in this order. Other Delta children follow in
    /// the order the live dictionary yields them.
    /// </summary>
    private static readonly string[] WalletOrder = { "Koins", "Souls", "Chunks" };

    /// <summary>
    /// Matches one bracketed glyph such as [FP] and captures the text inside the brackets, with no
    /// closing bracket allowed inside.
    /// </summary>
    private static readonly Regex GlyphRx = new Regex("\\[([^\\]]*)\\]", RegexOptions.Compiled);
    /// <summary>
    /// Current InputKind stored as an int. It is static because the static TranslateGlyphs reads
    /// it; PollInputDevice sets it.
    /// </summary>
    private static volatile int _inputKind = 0;
    /// <summary>
    /// Controller family found in the game's settings text. It starts at 0, the Xbox value of
    /// InputKind.
    /// </summary>
    private static volatile int _padFlavour = 0;

    /// <summary>
    /// Controller-only tokens. While the keyboard is active and KeyboardToken has no entry for one,
    /// it is replaced by a blank rather than a controller name.
    /// </summary>
    private static readonly HashSet<string> UiButtonTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "A", "B", "X", "Y", "LB", "RB", "LT", "RT", "LSH", "RSH", "LTRIG", "RTRIG", "L1", "R1", "L2", "R2", "L3", "R3",
        "Start", "Back", "Select", "Menu"
    };

    /// <summary>
    /// Used ahead of Token only while the input kind is PlayStation; tokens it lacks fall through
    /// to Token.
    /// </summary>
    private static readonly Dictionary<string, string> PlayStationToken = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["A"] = "Cross", ["B"] = "Circle", ["X"] = "Square", ["Y"] = "Triangle", ["LB"] = "L1", ["RB"] = "R1",
        ["LSH"] = "L1", ["RSH"] = "R1", ["LT"] = "L2", ["RT"] = "R2", ["LTRIG"] = "L2", ["RTRIG"] = "R2",
        ["L1"] = "L1", ["R1"] = "R1", ["L2"] = "L2", ["R2"] = "R2", ["L3"] = "L3", ["R3"] = "R3",
        ["Start"] = "Options", ["Menu"] = "Options", ["Back"] = "Share", ["Select"] = "Share",
        ["LThumb"] = "left stick", ["RThumb"] = "right stick"
    };

    /// <summary>
    /// Tried first while the keyboard is the active device; tokens it lacks fall to UiButtonTokens
    /// and then Token.
    /// </summary>
    private static readonly Dictionary<string, string> KeyboardToken = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["A"] = "Enter", ["B"] = "Escape", ["X"] = "the A key", ["Y"] = "the W key",
        ["LSH"] = "the Q key", ["RSH"] = "the E key", ["LB"] = "the Q key", ["RB"] = "the E key"
    };

    /// <summary>
    /// Generic spoken words for glyph tokens, looked up case-insensitively. An empty value makes
    /// the token vanish from speech. The part of a token before an underscore is also looked up
    /// here.
    /// </summary>
    private static readonly Dictionary<string, string> Token = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["FP"] = "Front Punch", ["BP"] = "Back Punch", ["FK"] = "Front Kick", ["BK"] = "Back Kick",
        ["Towards"] = "Towards", ["Away"] = "Away", ["Down"] = "Down", ["Up"] = "Up",
        ["U"] = "Up", ["D"] = "Down", ["L"] = "Left", ["R"] = "Right", ["+"] = "plus", [","] = ",",
        ["A"] = "A button", ["B"] = "B button", ["X"] = "X button", ["Y"] = "Y button",
        ["LB"] = "left bumper", ["RB"] = "right bumper", ["LT"] = "left trigger", ["RT"] = "right trigger",
        ["LSH"] = "left bumper", ["RSH"] = "right bumper", ["LTRIG"] = "left trigger", ["RTRIG"] = "right trigger",
        ["L1"] = "left bumper", ["R1"] = "right bumper", ["L2"] = "left trigger", ["R2"] = "right trigger",
        ["L3"] = "left stick click", ["R3"] = "right stick click", ["LThumb"] = "left stick", ["RThumb"] = "right stick",
        ["Start"] = "Start", ["Back"] = "Back", ["Select"] = "Select", ["Menu"] = "Menu",
        ["Interact"] = "Interact", ["Flip"] = "Flip Stance", ["Burn"] = "Amplify", ["Throw"] = "Throw", ["Block"] = "Block",
        ["Daily"] = "", ["Towers"] = "", ["AIFighter"] = "", ["Krypt"] = ""
    };

    /// <summary>
    /// Keyed by decimal code. TranslateGlyphs reaches this table from a vk token whose following
    /// hex digits parse to one of these codes.
    /// </summary>
    private static readonly Dictionary<int, string> VirtualKey = new Dictionary<int, string>
    {
        [13] = "Enter", [27] = "Escape", [8] = "Backspace", [9] = "Tab", [32] = "Space",
        [37] = "Left Arrow", [38] = "Up Arrow", [39] = "Right Arrow", [40] = "Down Arrow",
        [33] = "Page Up", [34] = "Page Down"
    };

    /// <summary>
    /// Cycled by the sonar test key while key 17 is held. Multi-wall steps play at a lower volume,
    /// and the empty step switches sonar off.
    /// </summary>
    private static readonly (string Name, WallDir[] Walls)[] SonarTestSteps =
    {
        ("north", new[] { WallDir.North }),
        ("south", new[] { WallDir.South }),
        ("east", new[] { WallDir.East }),
        ("west", new[] { WallDir.West }),
        ("all four", new[] { WallDir.North, WallDir.South, WallDir.East, WallDir.West }),
        ("off", Array.Empty<WallDir>())
    };

    /// <summary>
    /// Path fragments that identify screens and rows, matched with ordinal IndexOf. Marks ending in
    /// '_' are followed by the row index digits.
    /// </summary>
    private const string GearRowMark = ".PartsList.Part_";
    private const string AbilityRowMark = ".AbilitiesList.Ability_";
    private const string AugmentTileMark = ".AugmentsGrid.Augment_";
    private const string DetailPanelMark = ".TabsContainer.";
    private const string ItemTextLeaf = ".FocusElement.ItemText.text";
    /// <summary>
    /// Number of equipped ability slots; the card arrays and the slot budget are sized by it.
    /// </summary>
    private const int AbilitySlotCount = 3;
    private const int AbilityPollMs = 120;
    private const string LoadoutCardMark = ".loadouts.loadoutSelect.cardVis.cardPanner.cardList.card";
    private const string PlayerModuleMark = ".playerSelectGrid.";
    /// <summary>
    /// Paints within this many ms of a panel's anchor paint count as one repaint of that panel.
    /// </summary>
    private const int PanelBurstMs = 250;
    private const string CellNormal = "Normal";
    private const string CellBullet = "Bullet";
    private const string CellCentered = "Centered";
    private const string MoveListMark = ".MoveListBaseLayer.";
    private const string MoveListCellMark = ".GridSelectInterface.Cell_";
    private const string ElementsMark = ".Elements.";
    private const int FrameDataCells = 11;
    private const string RewardCardRoot = "_root.CardArrayVis.";
    private const string RewardNameLeaf = ".RewardName";
    /// <summary>
    /// Settle time shared by reward cards, Race Against Time and tower info before their panels are
    /// read.
    /// </summary>
    private const int RewardCardQuiesceMs = 400;
    private volatile bool _rewardCardsPending;
    private int _rewardCardsTick;
    private int _rewardCardsSpokenTick;
    private string _rewardCardsSpoken = "";
    private const string PortalGridMark = ".PortalsGrid.Portal_";
    private const int PortalDifficultyMax = 5;
    private const int PortalRewardSlots = 6;
    private const string RatMark = ".RaceAgainstTimeDashboardMain.";
    private volatile bool _ratPending;
    private int _ratTick;
    private int _ratSpokenTick;
    private volatile string _ratBase = "";
    private string _ratSpoken = "";
    private const string TowerInfoMark = ".TowerInfoMain.TowerInfo.";
    private volatile bool _towerInfoPending;
    private int _towerInfoTick;
    private int _towerInfoSpokenTick;
    private volatile string _towerInfoBase = "";
    private string _towerInfoSpoken = "";
    private const string FighterCellMark = ".playerSelectGrid.cells.Cell_";
    private volatile string _lastFighterSpoken = "";
    /// <summary>
    /// How long a GainFocusAbove or GainFocusBelow waits for a plain GainFocus before
    /// PromoteDirectionalFocus treats it as the focus.
    /// </summary>
    private const int DirectionalFocusMs = 250;
    private nint _dirFocusElem;
    private int _dirFocusTick;
    private volatile bool _dirFocusPending;
    private const string PreMatchMark = ".PlayerPanelMain.PlayerPanel.ConsumablesMain.";
    private volatile bool _preMatchPending;
    private int _preMatchTick;
    private int _preMatchSpokenTick;
    private volatile string _preMatchBase = "";
    private string _preMatchSpoken = "";
    private const string InvRecommendedMark = ".InventoryRecommended.RecommendedItem_";
    private const string InvGridMark = ".InventoryGrid.Item_";
    /// <summary>
    /// Delay before reading an inventory preview, so the preview panel has time to repaint for the
    /// new row.
    /// </summary>
    private const int InventoryPreviewMs = 600;
    private const string PausePanelRoot = "_root.base.";
    private const string FinishRoot = "_root.finishHimMasked.";
    private const string FriendshipRoot = "_root.friendshipVis";
    private const string WinsTextLeaf = ".winsTextAnim.winsText";
    private const string WinGraphicMark = ".winGraphic.";
    private const string VictoryWins = ".VictoryVis.endUI.wins";
    private const string WalletMark = ".WalletVis.Wallet.";
    /// <summary>
    /// A finisher state older than this is not prefixed to the match result.
    /// </summary>
    private const int FinisherWindowMs = 15000;
    private const int RewardQuiesceMs = 500;

    /// <summary>
    /// Global rebuild window: the last detected rebuild time, plus the current window's start and
    /// write count. Used when a path has no container.
    /// </summary>
    private int _lastRebuildTick;
    private int _rebuildWindowStart;
    private int _rebuildWindowCount;
    private readonly ConcurrentDictionary<string, RebuildWindow> _rebuildWindows = new ConcurrentDictionary<string, RebuildWindow>();
    /// <summary>
    /// Per-container rebuild window. NoteRebuild locks each one individually; RebuildBoundary reads
    /// LastRebuild without the lock.
    /// </summary>
    private sealed class RebuildWindow { public int Start, Count, LastRebuild; }

    // A touched element at most this many paths above the rebuild point is trusted.
    private const int FocusClimbLevels = 2;
    /// <summary>
    /// Incremented on FocusChanged events and on list focus changes; only Heartbeat reports it.
    /// </summary>
    private long _focusSeq;
    private int _lastWriteTick;
    /// <summary>
    /// A burst is spoken only after this many ms without a changed write.
    /// </summary>
    private const int QuiesceMs = 120;
    private int _snapshotCount;
    /// <summary>
    /// Key codes polled through Hotkeys.Pressed. Each action also requires the game window to have
    /// focus.
    /// </summary>
    private const int VK_SNAPSHOT = 120;
    private const int VK_REPORT = 118;
    // Focused interaction: the subtree that owns focus, once its label repaints.
    private nint _focusElem;
    /// <summary>
    /// Time of the last targeted announcement. For FocusOwnsScreenMs after it, SpeakQuiescedBurst
    /// discards bursts; for ValueSettleMs, NoteValueChange ignores writes. This keeps the repaint
    /// caused by the announcement's own screen change from being spoken again.
    /// </summary>
    private int _lastFocusSpokeTick;
    private int _focusTick;
    private volatile bool _focusPending;
    /// <summary>
    /// GainFocus calls since the last focus announcement, logged in the dump.
    /// </summary>
    private int _focusBurstCount;
    private const int FocusQuiesceMs = 90;
    /// <summary>
    /// FocusQuiesceMs is the quiet time required after the last GainFocus. FocusOwnsScreenMs is how
    /// long a targeted line suppresses generic bursts.
    /// </summary>
    private const int FocusOwnsScreenMs = 2000;
    // Value-change burst: separate from the navigation gate.
    private int _valueChangeTick;
    private volatile bool _valuePending;
    /// <summary>
    /// Value changes are ignored for ValueSettleMs after a targeted line, then spoken once
    /// ValueQuiesceMs passes without a new one.
    /// </summary>
    private const int ValueSettleMs = 250, ValueQuiesceMs = 90;
    // Quest completion: QuestTracker state dispatches.
    private readonly List<string> _completedQuests = new List<string>();
    private readonly object _questLock = new object();
    // Last dispatched state per element path.
    private readonly ConcurrentDictionary<string, string> _stateByPath = new();
    private readonly ConcurrentDictionary<string, int> _stateTickByPath = new();
    /// <summary>
    /// Decides which SetState names go into _stateByPath. Included are a fixed list, any name
    /// containing "Character" or "Difficulty", any name ending in an underscore and a positive
    /// number (for example "Mods_3"), and portal difficulty or reward-type names. GainFocus
    /// variants are branched on before this test and Complete after it.
    /// </summary>
    private static bool IsTrackedState(string s)
    {
        return HiddenStates.Contains(s) || s == StateUnlocked
            || s == "On" || s == "Show" || s == "BuildOn" || s == "Locked"
            || s == "Equipped" || s == "SlotCost1" || s == "SlotCost2" || s == "SlotCost3"
            || s == StateTrigger || s == CellNormal || s == CellBullet || s == CellCentered
            || s == "LeftJustified" || s == "RightJustified" || s == "BruteBuildOn"
            || s == "DeltaAppear"
            || s == "Completed" || s == "NotCompleted" || s == "None" || s == "RecommendationOn"
            || s == "UseConsumables" || s == "SelectPortalKey"
            || s.Contains("Character") || s.Contains("Difficulty") || ModCount(s) > 0
            || IsPortalState(s);
    }

    /// <summary>
    /// An identical generic line is not repeated within this many ms. Focus, value, QTE and quest
    /// lines bypass the check.
    /// </summary>
    private const int RepeatSuppressMs = 6000;

    /// <summary>
    /// A path, or a path shape with digits folded, written this many times in one burst is treated
    /// as a list fill and left out.
    /// </summary>
    private const int ListWrites = 3;

    /// <summary>
    /// Say's repeat-suppression state: the last line and when it was spoken.
    /// </summary>
    private int _lastSpokenTick;
    private long _frames;
    private long _ctorCount, _setCount, _dispatchCount, _spokenCount, _listFocusCount, _stateCount;
    private nint _lastList = IntPtr.Zero;
    private volatile int _lastIndex = -1;
    private int _lastBeat;
    /// <summary>
    /// Every path that has appeared in a burst. A burst with more unseen paths than known ones is
    /// classed as a load rather than a move.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _knownPaths = new ConcurrentDictionary<string, byte>();
    private string _lastSpoken = "";
    /// <summary>
    /// Distinct event names seen, capped at 64, for the heartbeat log.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _eventNames = new ConcurrentDictionary<string, byte>();

    // XInput poll (gamepad "recent" must look at actual input, not focus windows)
    private const int InputPollMs = 150;
    /// <summary>
    /// Stick and trigger values at or below these limits do not count as input, so a resting stick
    /// does not mark the pad active.
    /// </summary>
    private const int PadStickDead = 12000;
    private const int PadTrigDead = 40;
    private bool _padSeen;
    private int _padTick;
    private int _kbTick;
    private int _inputPollTick;
    private int _flavourScanTick;
    /// <summary>
    /// Last XInput packet number per pad slot. A pad counts as newly used only when it is active
    /// and its packet number has changed since the previous poll.
    /// </summary>
    private readonly uint[] _padPacket = new uint[4];
    /// <summary>
    /// -1 until probed; 0 to 2 for the XInput DLL that answered; 3 once none could be loaded, which
    /// stops pad polling.
    /// </summary>
    private int _xinputVariant = -1;

    /// <summary>
    /// Null when SonarAudio.Initialize gives nothing; the sonar test and UpdateBeacon check for
    /// that.
    /// </summary>
    private SonarAudio _sonar;
    private const int VK_SONAR_TEST = 122;
    private int _sonarTestStep;
    private int _beaconLastTick;
    private const int VK_KRYPT_CENSUS = 121;
    private int _censusCount;
    private readonly KryptBeacon _beacon = new KryptBeacon();
    private readonly KryptWorld _kryptWorld = new KryptWorld();

    /// <summary>
    /// Three XInput DLL versions, tried in order by TryXInput. P/Invoke resolves the DLL at first
    /// call, so an absent one throws DllNotFoundException there.
    /// </summary>
    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
    private static extern uint XInput14(uint i, out XInputState s);

    [DllImport("xinput1_3.dll", EntryPoint = "XInputGetState")]
    private static extern uint XInput13(uint i, out XInputState s);

    [DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetState")]
    private static extern uint XInput910(uint i, out XInputState s);

    /// <summary>
    /// Win32 call whose result has the high bit set while the key is down.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")]
    private static extern short GetAsyncKeyState(int vKey);

    public string Name => "Mortal Kombat 11";

    /// <summary>
    /// Returns false, leaving the reader off, when the element constructor or all three SetText
    /// overloads are missing. SetState, the dispatchers and list focus are optional; their absence
    /// is only logged.
    /// </summary>
    public bool TryInstall(IReloadedHooks hooks)
    {
        // Sonar is set up before any hook so UpdateBeacon and the test key can use it. It is given
        // the log directory, or the app base directory when there is none.
        _sonar = SonarAudio.Initialize(Logger.Directory ?? AppContext.BaseDirectory);

        // Without the constructor hook, install is abandoned. Record could still read paths from
        // elements, but no element-to-path mapping would exist.
        nuint ctor = SigScan.AtRva("UITextElement_ctor", RVA_CTOR, SIG_CTOR);
        if (ctor == 0)
        {
            Logger.Info("MK11", "FATAL: UITextElement ctor not found — game patched? reader disabled");
            return false;
        }
        _ctorHook = hooks.CreateHook<CtorDelegate>(CtorDetour, (long)ctor);
        _ctorHook.Activate().Enable();

        // Counts installed SetText overloads. Any one of them is enough, since all feed Record.
        int setTextHooks = 0;
        nuint setA = SigScan.AtRva("SetText_A", RVA_SETTEXT_A, SIG_SETTEXT);
        if (setA != 0)
        {
            _setAHook = hooks.CreateHook<SetText2Delegate>(SetADetour, (long)setA);
            _setAHook.Activate().Enable();
            setTextHooks++;
        }
        nuint setB = SigScan.AtRva("SetText_B", RVA_SETTEXT_B, SIG_SETTEXT);
        if (setB != 0)
        {
            _setBHook = hooks.CreateHook<SetText2Delegate>(SetBDetour, (long)setB);
            _setBHook.Activate().Enable();
            setTextHooks++;
        }
        nuint setC = SigScan.AtRva("SetText_C", RVA_SETTEXT_C, SIG_SETTEXT);
        if (setC != 0)
        {
            _setCHook = hooks.CreateHook<SetText3Delegate>(SetCDetour, (long)setC);
            _setCHook.Activate().Enable();
            setTextHooks++;
        }
        if (setTextHooks == 0)
        {
            Logger.Info("MK11", "FATAL: no SetText overload found — reader disabled");
            return false;
        }

        // Without SetState there is no GainFocus signal and no state map, so only generic write
        // bursts get announced.
        nuint setState = SigScan.AtRva("UIElement_SetState", RVA_SETSTATE, SIG_SETSTATE);
        if (setState != 0)
        {
            _setStateHook = hooks.CreateHook<SetStateDelegate>(SetStateDetour, (long)setState);
            _setStateHook.Activate().Enable();
        }
        else
        {
            Logger.Info("MK11", "WARNING: SetState not found — falling back to text-burst announcing only");
        }

        nuint dispatch = SigScan.AtRva("UIEvent_dispatch", RVA_DISPATCH, SIG_DISPATCH);
        if (dispatch != 0)
        {
            _dispatchHook = hooks.CreateHook<DispatchDelegate>(DispatchDetour, (long)dispatch);
            _dispatchHook.Activate().Enable();
        }
        nuint dispatch2 = SigScan.AtRva("UIEvent_dispatch2", RVA_DISPATCH2, SIG_DISPATCH2);
        if (dispatch2 != 0)
        {
            _dispatch2Hook = hooks.CreateHook<DispatchDelegate>(Dispatch2Detour, (long)dispatch2);
            _dispatch2Hook.Activate().Enable();
        }
        nuint listFocus = SigScan.AtRva("UIList_setFocusIndex", RVA_LISTFOCUS, SIG_LISTFOCUS);
        if (listFocus != 0)
        {
            _listFocusHook = hooks.CreateHook<ListFocusDelegate>(ListFocusDetour, (long)listFocus);
            _listFocusHook.Activate().Enable();
        }
        // These three only feed counters for the heartbeat, so their absence is logged but does
        // not stop install.
        if (dispatch == 0 && dispatch2 == 0 && listFocus == 0)
        {
            Logger.Info("MK11", "WARNING: no selection signal hooked — announcements disabled");
        }

        Logger.Info("MK11", $"installed: ctor + {setTextHooks}/3 SetText + setState={(setState != 0 ? "y" : "n")} + dispatch={(dispatch != 0 ? "y" : "n")} dispatch2={(dispatch2 != 0 ? "y" : "n")} listFocus={(listFocus != 0 ? "y" : "n")}");

        // The dump turns on only when a debug.txt file sits in the log directory; an exception
        // while checking leaves it off.
        bool dumpEnabled = false;
        try
        {
            string dir = Logger.Directory ?? "";
            dumpEnabled = dir.Length > 0 && File.Exists(Path.Combine(dir, "debug.txt"));
        }
        catch
        {
        }
        Dump.SetEnabled(dumpEnabled);
        Logger.Info("MK11", dumpEnabled
            ? "dump ENABLED (debug.txt present) -> MK11AccessKit_dump.log"
            : "dump off — create debug.txt next to this log to enable it");
        return true;
    }

    /// <summary>
    /// Calls the original first so the object is built. Then it maps the returned pointer, or self
    /// when the call returns zero, to its ANSI registration path. Exceptions are swallowed so a bad
    /// read cannot break the game's constructor.
    /// </summary>
    private nint CtorDetour(nint self, nint parent, nint pathAnsi, nint a4)
    {
        nint result = _ctorHook.OriginalFunction(self, parent, pathAnsi, a4);
        try
        {
            nint elem = result != IntPtr.Zero ? result : self;
            if (pathAnsi != IntPtr.Zero && SafeMemory.IsReadable(pathAnsi, 1))
            {
                string path = Marshal.PtrToStringAnsi(pathAnsi);
                if (!string.IsNullOrEmpty(path))
                {
                    _pathByElem[elem] = path;
                    Interlocked.Increment(ref _ctorCount);
                    // Crude cap: past 16384 elements the whole map is dropped rather than old
                    // entries evicted, and paths come from ReadElemPath until it refills.
                    if (_pathByElem.Count > 16384)
                    {
                        _pathByElem.Clear();
                    }
                }
            }
        }
        catch
        {
        }
        return result;
    }

    /// <summary>
    /// The text is recorded before the original runs, and the original is always called with the
    /// same arguments. SetB and SetC follow the same pattern; SetC forwards its flag unchanged.
    /// </summary>
    private void SetADetour(nint self, nint text)
    {
        Record(self, text);
        _setAHook.OriginalFunction(self, text);
    }

    private void SetBDetour(nint self, nint text)
    {
        Record(self, text);
        _setBHook.OriginalFunction(self, text);
    }

    private void SetCDetour(nint self, nint text, int flag)
    {
        Record(self, text);
        _setCHook.OriginalFunction(self, text, flag);
    }

    /// <summary>
    /// Core of text capture, called from each SetText detour. It reads the UTF-16 text, finds the
    /// registration path, and stores or refreshes the element in _textByElem. It then updates
    /// rebuild tracking and the QTE and match-name listeners. Only for text that differs from the
    /// last write at that registration path does it arm the screen-specific notes and queue the
    /// write for value and burst announcing. Exceptions are swallowed so the game's call always
    /// proceeds.
    /// </summary>
    private void Record(nint elem, nint textPtr)
    {
        try
        {
            // Two readable bytes cover the first UTF-16 unit; PtrToStringUni then reads up to the
            // terminator.
            if (textPtr == IntPtr.Zero || !SafeMemory.IsReadable(textPtr, 2))
            {
                return;
            }
            string text = Marshal.PtrToStringUni(textPtr);
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            // Falls back to the element's full path when the constructor hook missed it, so text
            // from elements built before install is still captured.
            if (!_pathByElem.TryGetValue(elem, out string path) || string.IsNullOrEmpty(path))
            {
                path = ReadElemPath(elem);
            }
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            // These run for every write, repeats included. Refreshing Seq and Tick keeps paint
            // times current for the rebuild and same-repaint checks, and QTE names are repainted
            // with unchanged text.
            string fullPath = RememberTextElem(elem, path, text);
            NoteRebuild(path, fullPath);
            CaptureEveryWrite(elem, path, fullPath, text);
            // Deduplication is per registration path, not per element, so two elements sharing a
            // leaf path share one last-text slot.
            if (_lastText.TryGetValue(path, out string last) && last == text)
            {
                return;
            }
            _lastText[path] = text;
            Interlocked.Increment(ref _setCount);
            // Each note only arms a pending flag and timestamp when its path matches; reading and
            // speaking happen later in OnFrame.
            NoteRewardCard(fullPath);
            NoteRaceAgainstTime(fullPath);
            NoteTowerInfo(fullPath);
            NotePreMatchPanel(fullPath);
            // Last step: queues the write for value-change and burst announcing.
            CaptureChangesOnly(elem, path, text);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Queues text repainted inside the focused subtree as a value change. Nothing is queued when
    /// no subtree owns focus, within ValueSettleMs of a targeted line, for noise or timer paths, or
    /// when the element's full path is not strictly below the focused path. The dot in the prefix
    /// means a focus at "A.Row_3" accepts "A.Row_3.Value" but not "A.Row_30.Value".
    /// </summary>
    private void NoteValueChange(nint elem, string path, string text)
    {
        string focused = _focusMatchedPath;
        if (focused.Length == 0)
        {
            return;
        }
        int now = Environment.TickCount;
        // Skips the repaint that follows an announcement, so its own text is not read again as a
        // change.
        if (now - _lastFocusSpokeTick < ValueSettleMs)
        {
            return;
        }
        if (IsNoise(path) || IsTimerPath(path))
        {
            return;
        }
        string fullPath = ReadElemPath(elem);
        // The path is re-read from the element now instead of taken from _textByElem, so a pointer
        // reused for a different element is judged by its current path.
        if (fullPath.Length == 0 || !fullPath.StartsWith(focused + ".", StringComparison.Ordinal))
        {
            return;
        }
        lock (_valueLock)
        {
            _pendingValues.Add(text);
            // Keeps only the eight most recent values.
            if (_pendingValues.Count > 8)
            {
                _pendingValues.RemoveRange(0, _pendingValues.Count - 8);
            }
            _valueChangeTick = now;
            _valuePending = true;
        }
    }

    /// <summary>
    /// Listeners that need every write, including repeats of unchanged text.
    /// </summary>
    private void CaptureEveryWrite(nint elem, string path, string fullPath, string text)
    {
        NoteQte(path, fullPath, text);
        NoteMatchStart(path, text);
    }

    /// <summary>
    /// Runs only for changed text. It logs the pair when dumping, offers it as a value change, and
    /// appends it to _recent with the write time that SpeakQuiescedBurst waits on.
    /// </summary>
    private void CaptureChangesOnly(nint elem, string path, string text)
    {
        if (Dump.Enabled)
        {
            Dump.Pair("MK11", path, text);
        }
        NoteValueChange(elem, path, text);
        lock (_recentLock)
        {
            _recent.Add((path, text));
            if (_recent.Count > 256)
            {
                _recent.RemoveRange(0, _recent.Count - 256);
            }
            _lastWriteTick = Environment.TickCount;
        }
    }

    /// <summary>
    /// Stores QTE names by side and arms the prompt. A path holding "leftPlayerName" is taken as
    /// left even if it also holds the right marker. The message text is stored separately and arms
    /// nothing.
    /// </summary>
    private void NoteQte(string path, string fullPath, string text)
    {
        int now = Environment.TickCount;
        bool isLeft = path.IndexOf("leftPlayerName", StringComparison.OrdinalIgnoreCase) >= 0;
        bool isRight = !isLeft && path.IndexOf("rightPlayerName", StringComparison.OrdinalIgnoreCase) >= 0;
        if (isLeft || isRight)
        {
            if (isLeft)
            {
                _qteLeft = text;
                _qteLeftTick = now;
            }
            else
            {
                _qteRight = text;
                _qteRightTick = now;
            }
            // Only the first name of a prompt sets the prompt time, so settle and give-up are
            // measured from that paint and not from later repaints.
            if (!_qtePending)
            {
                _qteTick = now;
                _qtePending = true;
            }
            TraceQte(isLeft ? "left" : "right", text, now);
            return;
        }
        // Matched against the full path, unlike the names, which are matched on the registration
        // path.
        if (fullPath.IndexOf("messageVis.messageText", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            _qteMsg = text;
            _qteMsgTick = now;
        }
    }

    /// <summary>
    /// Logs every paint of a QTE name per side. A new text is logged with the time since that
    /// side's previous paint; repeats of the same text are only counted, and the count goes into
    /// the next line.
    /// </summary>
    private void TraceQte(string side, string text, int now)
    {
        bool left = side == "left";
        string last = left ? _qteTraceLeft : _qteTraceRight;
        int lastTick = left ? _qteTraceLeftTick : _qteTraceRightTick;
        if (left) _qteTraceLeftTick = now; else _qteTraceRightTick = now;
        if (text == last)
        {
            if (left) _qteTraceLeftRepeats++; else _qteTraceRightRepeats++;
            return;
        }
        int repeats = left ? _qteTraceLeftRepeats : _qteTraceRightRepeats;
        // The gap is reported as +0ms on a side's first logged paint, while its last tick is still
        // zero.
        Logger.Info("QTE", $"{side} paint '{text}' +{(lastTick == 0 ? 0 : now - lastTick)}ms"
            + (repeats > 0 ? $" (previous text repeated {repeats}x)" : ""));
        if (left) { _qteTraceLeft = text; _qteTraceLeftRepeats = 0; }
        else { _qteTraceRight = text; _qteTraceRightRepeats = 0; }
    }

    /// <summary>
    /// Captures the two fighter names shown at match start. Shadow copies are skipped so they do
    /// not overwrite the real text. As with the QTE, the pending time comes from the first name.
    /// </summary>
    private void NoteMatchStart(string path, string text)
    {
        bool isLeft = path.IndexOf("playerName.variantLeft", StringComparison.OrdinalIgnoreCase) >= 0;
        bool isRight = !isLeft && path.IndexOf("playerName.variantRight", StringComparison.OrdinalIgnoreCase) >= 0;
        if (!isLeft && !isRight)
        {
            return;
        }
        if (path.IndexOf("shadow", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return;
        }
        int now = Environment.TickCount;
        if (isLeft)
        {
            _matchLeft = text;
            _matchLeftTick = now;
        }
        else
        {
            _matchRight = text;
            _matchRightTick = now;
        }
        if (!_matchPending)
        {
            _matchTick = now;
            _matchPending = true;
        }
    }

    /// <summary>
    /// Single entry for every UI state change. GainFocus marks the focus element for
    /// SpeakFocusedElement; directional variants wait in NoteDirectionalFocus. Tracked states go
    /// into _stateByPath and feed the end-of-match and ability-warning listeners. Complete on a
    /// QuestTracker path queues a quest announcement. The original is always called afterwards,
    /// even if reading the state failed.
    /// </summary>
    private void SetStateDetour(nint elem, nint asciiState)
    {
        try
        {
            if (elem != IntPtr.Zero && asciiState != IntPtr.Zero && SafeMemory.IsReadable(asciiState, 1))
            {
                string state = Marshal.PtrToStringAnsi(asciiState);
                // Only the element and time are stored here. The path lookup and text collection
                // wait until focus has been quiet for FocusQuiesceMs, because a single move can
                // fire several GainFocus calls.
                if (state == StateGainFocus)
                {
                    _focusElem = elem;
                    _focusTick = Environment.TickCount;
                    _focusBurstCount++;
                    _focusPending = true;
                    Interlocked.Increment(ref _stateCount);
                }
                else if (state != null && IsDirectionalGainFocus(state))
                {
                    // Directional focus is held back so a plain GainFocus arriving shortly after
                    // can take precedence.
                    NoteDirectionalFocus(elem);
                }
                else if (state != null && IsTrackedState(state))
                {
                    // States are keyed by the element's full path, which is how every reader
                    // builds its state lookups.
                    string path = ReadElemPath(elem);
                    if (path.Length > 0)
                    {
                        _stateByPath[path] = state;
                        _stateTickByPath[path] = Environment.TickCount;
                        // Crude cap: both maps are dropped together, so a path never has a state
                        // without its tick.
                        if (_stateByPath.Count > 8192)
                        {
                            _stateByPath.Clear();
                            _stateTickByPath.Clear();
                        }
                        // Hiding an ancestor of the ability tab ends swap polling and forces a
                        // fresh seed the next time the tab is described.
                        if (state == "BuildOff" && _abilityTabBase.Length > 0 && _abilityTabBase.StartsWith(path, StringComparison.Ordinal))
                        {
                            _abilityTabBase = "";
                            _abilityCardsSeeded = false;
                        }
                        // May arm the match result, finisher or wallet delta announcements.
                        NoteEndOfMatchState(path, state);
                        // A Trigger on a Warning element under ActiveAbility arms the warning;
                        // SpeakAbilityWarning then reads its message.
                        if (state == StateTrigger && path.EndsWith(".Warning", StringComparison.Ordinal)
                            && path.IndexOf(".ActiveAbility.", StringComparison.Ordinal) >= 0)
                        {
                            _abilityWarnPath = path;
                            _abilityWarnPending = true;
                        }
                    }
                    if (Dump.Enabled)
                    {
                        Dump.Pair("STATE", path, state);
                    }
                }
                else if (state == StateComplete)
                {
                    // Complete is not a tracked state; it is used only to collect finished quest
                    // paths.
                    string path = ReadElemPath(elem);
                    if (path.Length > 0 && path.IndexOf("QuestTracker", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        lock (_questLock)
                        {
                            // At most 16 completions are queued between drains; extra ones are
                            // dropped.
                            if (_completedQuests.Count < 16)
                            {
                                _completedQuests.Add(path);
                            }
                        }
                    }
                    if (Dump.Enabled)
                    {
                        Dump.Pair("STATE", path, state);
                    }
                }
                else if (Dump.Enabled && state != StateLoseFocus && !string.IsNullOrEmpty(state))
                {
                    Dump.Pair("STATE", ReadElemPath(elem), state);
                }
            }
        }
        catch
        {
        }
        // Called outside the try, so the game's state change always happens.
        _setStateHook.OriginalFunction(elem, asciiState);
    }

    /// <summary>
    /// Reads the element's full path from its length-prefixed buffer. Returns "" for a null
    /// element, unreadable memory, a length outside 2 to 512, or any exception.
    /// </summary>
    private static string ReadElemPath(nint elem)
    {
        try
        {
            if (elem == IntPtr.Zero || !SafeMemory.IsReadable(elem + ELEM_PATH_PTR, 16))
            {
                return "";
            }
            nint buffer = Marshal.ReadIntPtr(elem + ELEM_PATH_PTR);
            int length = Marshal.ReadInt32(elem + ELEM_PATH_LEN);
            if (buffer == IntPtr.Zero || length <= 1 || length > 512)
            {
                return "";
            }
            if (!SafeMemory.IsReadable(buffer, length))
            {
                return "";
            }
            string path = Marshal.PtrToStringAnsi(buffer, length) ?? "";
            // The string is cut at the first NUL, so a length that counts the terminator or
            // trailing bytes does not leak into the path.
            int nul = path.IndexOf('\0');
            return nul >= 0 ? path.Substring(0, nul) : path;
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Returns the element's full path. A repaint of a known element with the same registration
    /// path only refreshes text, Seq and Tick, keeping the path and ancestors from first paint.
    /// Otherwise the parent chain is walked and a new record replaces any old one for that pointer.
    /// </summary>
    private string RememberTextElem(nint elem, string path, string text)
    {
        if (_textByElem.TryGetValue(elem, out TextElem known) && known.Path == path)
        {
            known.Text = text;
            known.Seq = Interlocked.Increment(ref _textSeq);
            known.Tick = Environment.TickCount;
            return known.FullPath;
        }

        var ancestors = new List<nint>(AncestorDepth);
        nint current = elem;
        // Stops early at an unreadable slot, a null parent, a self-parent, or an object SafeMemory
        // does not consider live. A broken chain therefore yields a shorter list rather than a
        // fault.
        for (int depth = 0; depth < AncestorDepth; depth++)
        {
            if (!SafeMemory.IsReadable(current + ELEM_PARENT, 8))
            {
                break;
            }
            nint parent;
            try
            {
                parent = Marshal.ReadIntPtr(current + ELEM_PARENT);
            }
            catch
            {
                break;
            }
            if (parent == IntPtr.Zero || parent == current || !SafeMemory.IsLiveObject(parent))
            {
                break;
            }
            ancestors.Add(parent);
            current = parent;
        }
        // Crude cap: past 12288 entries all records are dropped and rebuilt from later paints.
        if (_textByElem.Count > 12288)
        {
            _textByElem.Clear();
        }
        // Read now, at capture time. StillLive later compares it with a fresh read to detect a
        // reused pointer.
        string fullPath = ReadElemPath(elem);
        _textByElem[elem] = new TextElem
        {
            Path = path,
            FullPath = fullPath,
            Text = text,
            Ancestors = ancestors.ToArray(),
            Seq = Interlocked.Increment(ref _textSeq),
            Tick = Environment.TickCount
        };
        return fullPath;
    }

    /// <summary>
    /// Both dispatchers only record the event name and then call the original.
    /// </summary>
    private void DispatchDetour(nint target, nint evt)
    {
        RecordEvent(evt);
        _dispatchHook.OriginalFunction(target, evt);
    }

    private void Dispatch2Detour(nint target, nint evt)
    {
        RecordEvent(evt);
        _dispatch2Hook.OriginalFunction(target, evt);
    }

    /// <summary>
    /// Reads the event's ANSI name through the pointer at EVENT_NAME_OFFSET. Names are only counted
    /// and sampled for the heartbeat; any name containing FocusChanged bumps the focus counter.
    /// </summary>
    private void RecordEvent(nint evt)
    {
        try
        {
            if (evt == IntPtr.Zero || !SafeMemory.IsReadable(evt + EVENT_NAME_OFFSET, 8))
            {
                return;
            }
            nint namePtr = Marshal.ReadIntPtr(evt + EVENT_NAME_OFFSET);
            if (namePtr == IntPtr.Zero || !SafeMemory.IsReadable(namePtr, 1))
            {
                return;
            }
            string name = Marshal.PtrToStringAnsi(namePtr);
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            Interlocked.Increment(ref _dispatchCount);
            // Names stop being added once 64 are held.
            if (_eventNames.Count < 64)
            {
                _eventNames.TryAdd(name, 0);
            }
            if (name.IndexOf("FocusChanged", StringComparison.Ordinal) >= 0)
            {
                Interlocked.Increment(ref _focusSeq);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Counts a list focus change only when the list or index differs from the previous call;
    /// repeats of the same pair are ignored. The original is always called.
    /// </summary>
    private void ListFocusDetour(nint list, int index)
    {
        try
        {
            if (index != _lastIndex || list != _lastList)
            {
                _lastList = list;
                _lastIndex = index;
                Interlocked.Increment(ref _listFocusCount);
                Interlocked.Increment(ref _focusSeq);
            }
        }
        catch
        {
        }
        _listFocusHook.OriginalFunction(list, index);
    }

    /// <summary>
    /// Runs every pending announcement once per call, and the order matters.
    /// PromoteDirectionalFocus runs just before SpeakFocusedElement so a promoted focus is spoken
    /// in the same call. Focus is handled before value changes, so SpeakValueChange defers to a
    /// pending focus. SpeakQuiescedBurst runs last, so any targeted line spoken earlier in this
    /// call has already set _lastFocusSpokeTick and silences the burst.
    /// </summary>
    public void OnFrame()
    {
        Interlocked.Increment(ref _frames);
        Heartbeat();
        PollInputDevice();
        TakeSnapshotIfAsked();
        WriteReportIfAsked();
        StepSonarTestIfAsked();
        TakeKryptCensusIfAsked();
        StepBeaconTargetIfAsked();
        UpdateBeacon();
        SpeakQte();
        SpeakMatchStart();
        SpeakMatchResult();
        SpeakRewardDelta();
        SpeakRewardCards();
        SpeakRaceAgainstTime();
        SpeakTowerInfo();
        SpeakPreMatchPanel();
        SpeakQuestComplete();
        PromoteDirectionalFocus();
        SpeakFocusedElement();
        SpeakInventoryItem();
        SpeakValueChange();
        SpeakAbilitySwap();
        SpeakAbilityWarning();
        SpeakTagChange();
        SpeakQuiescedBurst();
    }

    /// <summary>
    /// Speaks a QTE prompt once both names have landed. Example: left painted at t and right at
    /// t+100; at t+250 the pair is within 600 ms and is spoken. With only the left name, nothing is
    /// said, and after t+900 the prompt is logged as unpaired and dropped.
    /// </summary>
    private void SpeakQte()
    {
        if (!_qtePending)
        {
            return;
        }
        int waited = Environment.TickCount - _qteTick;
        if (waited < QteSettleMs)
        {
            return;
        }
        string left = TextProcessor.Clean(_qteLeft);
        string right = TextProcessor.Clean(_qteRight);
        // The gap check uses each side's latest paint, so a name left over from an earlier prompt
        // cannot pair with a fresh one.
        bool paired = left.Length > 0 && right.Length > 0 && Math.Abs(_qteLeftTick - _qteRightTick) <= QtePairWindowMs;
        if (!paired)
        {
            // Before give-up, an unpaired prompt is simply left pending for a later frame.
            if (waited > QteGiveUpMs)
            {
                if (left.Length > 0 || right.Length > 0)
                {
                    Logger.Info("QTE", $"UNPAIRED, not announcing: left='{left}' (+{waited - (Environment.TickCount - _qteLeftTick)}ms) "
                        + $"right='{right}' gap={Math.Abs(_qteLeftTick - _qteRightTick)}ms");
                }
                _qtePending = false;
                _qteLeft = _qteRight = "";
            }
            return;
        }

        _qtePending = false;
        string message = TextProcessor.Clean(_qteMsg);
        // The game's message counts only if painted within 1500 ms of the first name; otherwise a
        // fixed prompt is spoken in its place.
        bool fromGame = message.Length > 0 && Math.Abs(_qteMsgTick - _qteTick) <= 1500;
        if (!fromGame)
        {
            message = "Choose your fighter";
        }
        string line = $"{message}. Push left for {left}, push right for {right}.";
        Logger.Info("QTE", $"ANNOUNCE prompt={(fromGame ? "game" : "ASSUMED")} "
            + $"gap={Math.Abs(_qteLeftTick - _qteRightTick)}ms waited={waited}ms: {line}");
        _qteLeft = _qteRight = "";
        int now = Environment.TickCount;
        // The line is built and the names cleared before this check, so a suppressed repeat still
        // ends the pending prompt.
        if (line == _lastQte && now - _lastQteTick < QteRepeatMs)
        {
            return;
        }
        _lastQte = line;
        _lastQteTick = now;
        // Marking a targeted line and clearing _recent stop the same screen's writes from being
        // re-read as a burst.
        _lastFocusSpokeTick = Environment.TickCount;
        lock (_recentLock)
        {
            _recent.Clear();
        }
        Say(line, "qte");
    }

    /// <summary>
    /// Speaks the two fighter names at match start, using the same pair-and-settle scheme as the
    /// QTE but with no message and a 20 second repeat window.
    /// </summary>
    private void SpeakMatchStart()
    {
        if (!_matchPending)
        {
            return;
        }
        int waited = Environment.TickCount - _matchTick;
        if (waited < MatchSettleMs)
        {
            return;
        }
        string left = TextProcessor.Clean(_matchLeft);
        string right = TextProcessor.Clean(_matchRight);
        // The names must still fall within QtePairWindowMs of each other, the same limit the QTE
        // uses.
        bool paired = left.Length > 0 && right.Length > 0 && Math.Abs(_matchLeftTick - _matchRightTick) <= QtePairWindowMs;
        if (!paired)
        {
            if (waited > MatchGiveUpMs)
            {
                _matchPending = false;
                _matchLeft = _matchRight = "";
            }
            return;
        }
        _matchPending = false;
        _matchLeft = _matchRight = "";
        string line = $"Match: {left} left, {right} right.";
        int now = Environment.TickCount;
        if (line == _lastMatch && now - _lastMatchTick < MatchRepeatMs)
        {
            return;
        }
        _lastMatch = line;
        _lastMatchTick = now;
        _lastFocusSpokeTick = now;
        lock (_recentLock)
        {
            _recent.Clear();
        }
        Say(line, "match");
    }

    /// <summary>
    /// Drains the completed-quest list under its lock. For each quest it speaks the newest
    /// non-noise text painted anywhere below that quest's path, prefixed with "Done:". A quest with
    /// no text under it is skipped.
    /// </summary>
    private void SpeakQuestComplete()
    {
        List<string> quests;
        lock (_questLock)
        {
            if (_completedQuests.Count == 0)
            {
                return;
            }
            quests = new List<string>(_completedQuests);
            _completedQuests.Clear();
        }
        foreach (string quest in quests)
        {
            string prefix = quest + ".";
            TextElem newest = null;
            // Liveness is not checked here, so the newest text may come from an element freed
            // since its paint.
            foreach (KeyValuePair<nint, TextElem> entry in _textByElem)
            {
                TextElem te = entry.Value;
                if (te.FullPath.Length != 0 && te.FullPath.StartsWith(prefix, StringComparison.Ordinal) && !IsNoise(te.Path))
                {
                    if (newest == null || te.Seq > newest.Seq)
                    {
                        newest = te;
                    }
                }
            }
            if (newest == null)
            {
                continue;
            }
            var parts = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddSpoken(parts, seen, newest.Text);
            if (parts.Count != 0)
            {
                Say("Done: " + parts[0], "quest");
            }
        }
    }

    /// <summary>
    /// Snapshot key: writes text notes and a screen capture, then announces the result.
    /// </summary>
    private void TakeSnapshotIfAsked()
    {
        if (!Hotkeys.Pressed(VK_SNAPSHOT) || !Hotkeys.AppHasFocus())
        {
            return;
        }
        CaptureSnapshot(true, true);
    }

    /// <summary>
    /// Writes a numbered text snapshot beside the log and, when asked, a bitmap of the current swap
    /// chain. A failure writing the text is reported in the log rather than thrown. The spoken
    /// result depends only on whether the picture was saved.
    /// </summary>
    private void CaptureSnapshot(bool announce, bool withImage)
    {
        int number = ++_snapshotCount;
        string name = $"MK11AccessKit_snap_{DateTime.Now:yyyyMMdd_HHmmss}_{number:00}";
        string dir = Logger.Directory ?? AppContext.BaseDirectory;
        string notes;
        try
        {
            WriteSnapshotText(Path.Combine(dir, name + ".txt"));
            notes = "notes";
        }
        catch (Exception ex)
        {
            notes = "notes FAILED: " + ex.Message;
        }
        bool saved = false;
        string detail = "skipped";
        if (withImage)
        {
            // Only attempted when withImage is set. detail carries ScreenCapture's own note on
            // success or failure.
            saved = ScreenCapture.Capture(DxPresentHook.CurrentSwapChain, Path.Combine(dir, name + ".bmp"), out detail);
        }
        string image = !withImage ? "skipped (report)" : saved ? "ok " + detail : "FAILED " + detail;
        Logger.Info("Shot", $"{name}: image={image}, {notes}");
        if (Dump.Enabled)
        {
            Dump.Note("SNAPSHOT " + name + " image=" + image);
        }
        if (announce)
        {
            Say(saved ? $"snapshot {number} saved" : $"snapshot {number}, notes only, no picture", "snapshot");
        }
    }

    /// <summary>
    /// Report key: writes a text-only snapshot silently, then starts ReportBundle, which speaks its
    /// progress through Say.
    /// </summary>
    private void WriteReportIfAsked()
    {
        if (!Hotkeys.Pressed(VK_REPORT) || !Hotkeys.AppHasFocus())
        {
            return;
        }
        CaptureSnapshot(false, false);
        ReportBundle.Begin(msg => Say(msg, "report"));
    }

    /// <summary>
    /// Dumps the focus state, counters, every remembered text element newest first with flags, and
    /// the writes still waiting in _recent to a UTF-8 file. Exceptions from the file write
    /// propagate to CaptureSnapshot.
    /// </summary>
    private void WriteSnapshotText(string path)
    {
        var sb = new StringBuilder(65536);
        int now = Environment.TickCount;
        sb.Append("MK11AccessKit snapshot ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).AppendLine();
        sb.Append("focused subtree : ").AppendLine(_focusMatchedPath.Length > 0 ? _focusMatchedPath : "(none resolved)");
        sb.Append("last focus paint: ").Append(ReadElemPath(_focusElem)).Append("  (").Append(now - _focusTick).AppendLine(" ms ago)");
        sb.Append("counters        : elems=").Append(_textByElem.Count).Append(" sets=").Append(_setCount)
          .Append(" gainFocus=").Append(_stateCount).Append(" spoken=").Append(_spokenCount).AppendLine();
        sb.Append("last spoken     : ").AppendLine(_lastSpoken);
        sb.AppendLine();
        sb.AppendLine("=== live text elements (newest first) ===");
        sb.AppendLine("age_ms  flags  full path = text");

        var entries = new List<KeyValuePair<nint, TextElem>>(_textByElem);
        // Sorted on a copy, so hooked writers can keep changing _textByElem meanwhile.
        entries.Sort((x, y) => y.Value.Seq.CompareTo(x.Value.Seq));
        foreach (KeyValuePair<nint, TextElem> entry in entries)
        {
            TextElem te = entry.Value;
            var flags = new List<string>(4);
            if (IsNoise(te.Path))
            {
                flags.Add("noise");
            }
            if (IsTimerPath(te.Path))
            {
                flags.Add("timer");
            }
            if (LooksLikeTicker(te.Text))
            {
                flags.Add("ticker");
            }
            // DEAD marks a pointer whose current path no longer matches the one captured, meaning
            // the element was freed or reused.
            if (ReadElemPath(entry.Key) != te.FullPath)
            {
                flags.Add("DEAD");
            }
            if (_focusMatchedPath.Length > 0 && te.FullPath.StartsWith(_focusMatchedPath + ".", StringComparison.Ordinal))
            {
                flags.Add("FOCUSED");
            }
            sb.Append((now - te.Tick).ToString().PadLeft(6)).Append("  ")
              .Append((flags.Count == 0 ? "-" : string.Join(",", flags)).PadRight(12)).Append("  ")
              .Append(te.FullPath.Length > 0 ? te.FullPath : "?" + te.Path).Append(" = ").AppendLine(te.Text);
        }

        sb.AppendLine();
        sb.AppendLine("=== writes not yet announced (in order) ===");
        lock (_recentLock)
        {
            foreach (var (writePath, text) in _recent)
            {
                sb.Append("  ").Append(writePath).Append(" = ").AppendLine(text);
            }
        }
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
    }

    /// <summary>
    /// Announces the subtree that gained focus once GainFocus calls have been quiet for
    /// FocusQuiesceMs. It collects live text under the focus path and resets the ability and
    /// move-list trackers when focus leaves them. Inventory rows go to SpeakInventoryItem;
    /// otherwise it speaks up to eight text parts in paint order, plus screen-specific extras. When
    /// no text is found, the augment, portal, fighter and loadout fallbacks are tried instead.
    /// </summary>
    private void SpeakFocusedElement()
    {
        if (!_focusPending)
        {
            return;
        }
        // Each GainFocus pushes _focusTick forward, so a rapid series is spoken once, for its last
        // element.
        if (Environment.TickCount - _focusTick < FocusQuiesceMs)
        {
            return;
        }
        // The flag and count are cleared before the work, so a GainFocus arriving meanwhile arms a
        // new announcement.
        nint elem = _focusElem;
        int painted = _focusBurstCount;
        _focusPending = false;
        _focusBurstCount = 0;
        if (elem == IntPtr.Zero)
        {
            return;
        }

        string focusPath = ReadElemPath(elem);
        List<TextElem> found = CollectFocusText(elem, focusPath, out string matchedAt);
        // Leaving the ability tab stops swap polling and forces a fresh seed on return.
        if (_abilityTabBase.Length > 0 && !focusPath.StartsWith(_abilityTabBase, StringComparison.Ordinal))
        {
            _abilityTabBase = "";
            _abilityCardsSeeded = false;
        }
        // Likewise, leaving the move list stops tag-count polling and forgets the last count.
        if (_moveListElements.Length > 0 && !focusPath.StartsWith(_moveListElements, StringComparison.Ordinal))
        {
            _moveListElements = "";
            _taggedSeen = "";
            _taggedRead = "";
        }
        // Both filters change the collected list in place before it is spoken.
        DropStaleAbilityRequirement(focusPath, found);
        DropWrongCellLayout(focusPath, found);
        // Inventory rows are spoken later, after the preview panel settles; the focus announcement
        // itself is skipped.
        if (IsInventoryRow(focusPath))
        {
            _inventoryPath = focusPath;
            _inventoryTick = Environment.TickCount;
            _inventoryPending = true;
            return;
        }
        if (Dump.Enabled)
        {
            Dump.Note($"FOCUS (painted={painted} elem=0x{elem:X} path={focusPath} at={matchedAt}): "
                + (found.Count == 0 ? "(no text under it)" : string.Join(" | ", found.ConvertAll(t => t.Path + "=" + t.Text))));
        }

        // A new focus discards value changes queued for the previous one.
        lock (_valueLock)
        {
            _pendingValues.Clear();
            _valuePending = false;
        }
        // Text found through the ancestor chain is labelled "ancestors", not a path: its prefix is
        // the focused element's own path.
        _focusMatchedPath = found.Count > 0 ? (matchedAt == "ancestors" ? focusPath : matchedAt) : "";

        // Nothing to speak from the subtree itself. Dump diagnostics are written, then the
        // per-screen fallbacks below are tried in order; if none yields text, nothing is said.
        if (found.Count == 0)
        {
            NoteFilteredUnder(focusPath);
            NoteNearbyText(focusPath);
            // An augment tile with no text is spoken as the screen's category and sort followed by
            // "empty".
            if (focusPath.IndexOf(AugmentTileMark, StringComparison.Ordinal) >= 0)
            {
                SpeakEmptyAugmentTile();
                return;
            }
            if (focusPath.IndexOf(PortalGridMark, StringComparison.Ordinal) >= 0)
            {
                var portalParts = new List<string>();
                AddPortalExtras(focusPath, portalParts, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                if (portalParts.Count > 0)
                {
                    _lastFocusSpokeTick = Environment.TickCount;
                    lock (_recentLock)
                    {
                        _recent.Clear();
                    }
                    Say(string.Join(", ", portalParts), "focus");
                    return;
                }
            }
            else if (focusPath.IndexOf(FighterCellMark, StringComparison.Ordinal) >= 0)
            {
                string fighter = FighterCellLine(focusPath);
                if (fighter.Length > 0)
                {
                    _lastFocusSpokeTick = Environment.TickCount;
                    lock (_recentLock)
                    {
                        _recent.Clear();
                    }
                    Say(fighter, "focus");
                    return;
                }
            }
            else
            {
                // Loadout cards may have no text of their own; the variation summary is then
                // spoken with the loadout name included.
                string variation = VariationSummary(focusPath, true);
                if (variation.Length > 0)
                {
                    _lastFocusSpokeTick = Environment.TickCount;
                    lock (_recentLock)
                    {
                        _recent.Clear();
                    }
                    Say(variation, "focus");
                }
            }
            return;
        }

        // Oldest paint first, so labels painted before values generally lead the line. AddSpoken
        // drops duplicates and text with no letter or digit.
        found.Sort((x, y) => x.Seq.CompareTo(y.Seq));
        var parts = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (TextElem te in found)
        {
            if (parts.Count >= 8)
            {
                break;
            }
            AddSpoken(parts, seen, LabelBareField(te));
        }
        if (parts.Count == 0)
        {
            return;
        }
        // Each extra below is appended only when the focus path matches its screen; otherwise it
        // returns "".
        string owner = OwningMoveName(focusPath, found);
        if (owner.Length > 0)
        {
            parts.Add("under " + owner);
        }
        string kustomize = KustomizeExtras(focusPath, found);
        if (kustomize.Length > 0)
        {
            parts.Add(kustomize);
        }
        string variationSummary = VariationSummary(focusPath, false);
        if (variationSummary.Length > 0)
        {
            parts.Add(variationSummary);
        }
        string moveData = MoveDataExtras(focusPath);
        if (moveData.Length > 0)
        {
            parts.Add(moveData);
        }
        string variations = VariationsPanel(found);
        if (variations.Length > 0)
        {
            parts.Add(variations);
        }
        // AddPortalExtras shares the seen set, so a portal subtitle already spoken is not
        // repeated.
        AddPortalExtras(focusPath, parts, seen);
        _lastFocusSpokeTick = Environment.TickCount;
        lock (_recentLock)
        {
            _recent.Clear();
        }
        Say(string.Join(", ", parts), "focus");
    }

    /// <summary>
    /// Speaks queued value changes, up to four distinct values, once none has arrived for
    /// ValueQuiesceMs. It yields to a pending focus announcement, which will discard the queue. On
    /// an ability row, the slot and equip details are appended so the new state is heard.
    /// </summary>
    private void SpeakValueChange()
    {
        if (!_valuePending)
        {
            return;
        }
        if (Environment.TickCount - _valueChangeTick < ValueQuiesceMs)
        {
            return;
        }
        // The queue is left in place here; SpeakFocusedElement clears it when it runs.
        if (_focusPending)
        {
            return;
        }
        List<string> values;
        lock (_valueLock)
        {
            if (_pendingValues.Count == 0)
            {
                _valuePending = false;
                return;
            }
            values = new List<string>(_pendingValues);
            _pendingValues.Clear();
            _valuePending = false;
        }
        var parts = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string value in values)
        {
            if (parts.Count >= 4)
            {
                break;
            }
            AddSpoken(parts, seen, value);
        }
        if (parts.Count == 0)
        {
            return;
        }
        // found is null here, so AbilityExtras reads the title from the live panel text instead.
        if (_focusMatchedPath.IndexOf(AbilityRowMark, StringComparison.Ordinal) >= 0)
        {
            string extras = KustomizeExtras(_focusMatchedPath, null);
            if (extras.Length > 0)
            {
                parts.Add(extras);
            }
        }
        if (Dump.Enabled)
        {
            Dump.Note("VALUE (under " + _focusMatchedPath + "): " + string.Join(" | ", values));
        }
        _lastFocusSpokeTick = Environment.TickCount;
        lock (_recentLock)
        {
            _recent.Clear();
        }
        Say(string.Join(", ", parts), "value");
    }

    /// <summary>
    /// Finds the text to speak for a focus. It first searches _textByElem for live, non-noise,
    /// non-timer, not-hidden text under the focus path, then climbs up to FocusClimbLevels parents,
    /// stopping at the first level with hits. For "…List.Item_4.FocusElement" with nothing under
    /// FocusElement, level 1 tries "…Item_4". If that is empty too, the climb stops: an indexed
    /// segment is a row, and its parent would hold sibling rows. The last resort is text whose
    /// ancestor chain contains the focus element.
    /// </summary>
    private List<TextElem> CollectFocusText(nint target, string focusPath, out string matchedAt)
    {
        matchedAt = focusPath;
        string row = focusPath;
        for (int level = 0; level <= FocusClimbLevels && row.Length > 0; level++)
        {
            var hits = new List<TextElem>();
            string prefix = row + ".";
            foreach (KeyValuePair<nint, TextElem> entry in _textByElem)
            {
                TextElem te = entry.Value;
                if (te.FullPath.Length != 0 && te.FullPath.StartsWith(prefix, StringComparison.Ordinal)
                    && !IsTimerPath(te.Path) && !IsNoise(te.Path)
                    && !IsHiddenByState(te.FullPath, row) && StillLive(entry.Key, te))
                {
                    hits.Add(te);
                }
            }
            // DropBleed removes stale text from before a rebuild and keeps the newest entry per
            // full path.
            if (hits.Count > 0)
            {
                matchedAt = row;
                return DropBleed(hits, row);
            }
            // The indexed check comes after the search, so the row itself is searched but never
            // climbed past.
            if (IsIndexedSegment(row))
            {
                break;
            }
            int dot = row.LastIndexOf('.');
            if (dot <= 0)
            {
                break;
            }
            row = row.Substring(0, dot);
        }

        // Ancestry fallback: the focus element itself, or any text whose captured parents include
        // it.
        var byAncestry = new List<TextElem>();
        foreach (KeyValuePair<nint, TextElem> entry in _textByElem)
        {
            TextElem te = entry.Value;
            if (entry.Key == target || Array.IndexOf(te.Ancestors, target) >= 0)
            {
                if (!IsTimerPath(te.Path) && !IsNoise(te.Path) && StillLive(entry.Key, te))
                {
                    byAncestry.Add(te);
                }
            }
        }
        matchedAt = "ancestors";
        return DropBleed(byAncestry, focusPath);
    }

    /// <summary>
    /// For an indented bullet cell in the move list, finds the move it belongs to. That is the
    /// nearest earlier cell, at most eight back, holding a MoveNameLabel painted since the
    /// container's last rebuild minus grace. Example: a bullet on Cell_5 tries Cell_4, then Cell_3,
    /// and so on, returning the first live move name. A focused cell with its own move name, or
    /// with no bullet, returns "".
    /// </summary>
    private string OwningMoveName(string focusPath, List<TextElem> found)
    {
        if (focusPath.IndexOf("MoveListBaseLayer", StringComparison.OrdinalIgnoreCase) < 0)
        {
            return "";
        }
        bool indented = false;
        foreach (TextElem te in found)
        {
            if (te.Path.IndexOf("MoveNameLabel", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "";
            }
            if (te.Path.IndexOf("BulletIndented", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                indented = true;
            }
        }
        if (!indented)
        {
            return "";
        }
        // The index must directly follow the last "Cell_" and be positive, since cell 0 has
        // nothing before it.
        int cellAt = focusPath.LastIndexOf("Cell_", StringComparison.Ordinal);
        if (cellAt < 0)
        {
            return "";
        }
        if (!int.TryParse(focusPath.Substring(cellAt + 5), out int cell) || cell <= 0)
        {
            return "";
        }
        string cellBase = focusPath.Substring(0, cellAt);
        // The boundary is per container, so a rebuild of another list does not hide this one's
        // labels.
        int boundary = RebuildBoundary(ContainerOf(focusPath));
        for (int previous = cell - 1; previous >= 0 && previous >= cell - 8; previous--)
        {
            string prefix = cellBase + "Cell_" + previous.ToString() + ".";
            TextElem best = null;
            nint bestPtr = IntPtr.Zero;
            foreach (KeyValuePair<nint, TextElem> entry in _textByElem)
            {
                TextElem te = entry.Value;
                if (te.Path.IndexOf("MoveNameLabel", StringComparison.OrdinalIgnoreCase) >= 0
                    && te.FullPath.Length != 0 && te.FullPath.StartsWith(prefix, StringComparison.Ordinal))
                {
                    // Tick comparisons use subtraction so they stay correct when
                    // Environment.TickCount wraps. A zero boundary means no rebuild has been seen,
                    // and every paint qualifies.
                    if (boundary == 0 || te.Tick - (boundary - RebuildGraceMs) >= 0)
                    {
                        if (best == null || te.Seq > best.Seq)
                        {
                            best = te;
                            bestPtr = entry.Key;
                        }
                    }
                }
            }
            // Liveness is checked only on the chosen candidate. If it is dead, the search for this
            // cell ends and the loop moves to the previous cell.
            if (best != null && StillLive(bestPtr, best))
            {
                return TranslateGlyphs(TextProcessor.Clean(best.Text));
            }
        }
        return "";
    }

    /// <summary>
    /// Row labels are exempt from DropBleed's rebuild freshness filter, so a toggle or portal title
    /// painted only before the rebuild is still kept.
    /// </summary>
    private static bool IsRowLabel(string path)
    {
        return path.IndexOf("ToggleElement", StringComparison.OrdinalIgnoreCase) >= 0
            || path.IndexOf("PortalTitle", StringComparison.OrdinalIgnoreCase) >= 0
            || path.IndexOf("PortalSubtitle", StringComparison.OrdinalIgnoreCase) >= 0
            || path.IndexOf("PortalDescription", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Rewrites bare slot-cost numbers into words; any other text passes through. Example: a
    /// slotCostDesc text of "2" becomes "costs 2 slots". The slotText label returns "", which
    /// AddSpoken discards.
    /// </summary>
    private static string LabelBareField(TextElem te)
    {
        if (te.FullPath.IndexOf("SlotCost.slotCostDesc", StringComparison.Ordinal) < 0)
        {
            return te.Text;
        }
        if (te.FullPath.EndsWith(".slotText", StringComparison.Ordinal))
        {
            return "";
        }
        string cost = te.Text.Trim();
        if (cost.Length == 0)
        {
            return te.Text;
        }
        return cost == "1" ? "costs 1 slot" : "costs " + cost + " slots";
    }

    /// <summary>
    /// Dispatches to the ability or gear extras by row mark, testing ability rows first. found may
    /// be null when called for a value change. Exceptions yield "".
    /// </summary>
    private string KustomizeExtras(string focusPath, List<TextElem> found)
    {
        try
        {
            if (focusPath.IndexOf(AbilityRowMark, StringComparison.Ordinal) >= 0)
            {
                return AbilityExtras(focusPath, found);
            }
            if (focusPath.IndexOf(GearRowMark, StringComparison.Ordinal) >= 0)
            {
                return GearExtras(focusPath, found ?? new List<TextElem>());
            }
            return "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Builds lock or equip status, rarity, unlock requirement and augment sockets for a gear row.
    /// The detail panel is found by matching its ItemText to the part name, which comes from
    /// GearIcon.PartName or otherwise the first found text.
    /// </summary>
    private string GearExtras(string focusPath, List<TextElem> found)
    {
        var parts = new List<string>();
        // The row path ends after the digits following GearRowMark, e.g. "…PartsList.Part_7".
        int end = focusPath.IndexOf(GearRowMark, StringComparison.Ordinal) + GearRowMark.Length;
        while (end < focusPath.Length && char.IsDigit(focusPath[end]))
        {
            end++;
        }
        string row = focusPath.Substring(0, end);
        bool locked = false;
        // The lock state sits at a fixed path under the row; Locked and Equipped each add a word,
        // and other states add nothing.
        if (_stateByPath.TryGetValue(row + ".FocusElement.LockState.EquippedState", out string lockState))
        {
            if (string.Equals(lockState, "Locked", StringComparison.OrdinalIgnoreCase))
            {
                locked = true;
                parts.Add("locked");
            }
            else if (string.Equals(lockState, "Equipped", StringComparison.OrdinalIgnoreCase))
            {
                parts.Add("equipped");
            }
        }

        string partName = "";
        foreach (TextElem te in found)
        {
            if (te.FullPath.IndexOf("GearIcon.PartName", StringComparison.Ordinal) >= 0)
            {
                partName = te.Text;
                break;
            }
        }
        if (partName.Length == 0 && found.Count > 0)
        {
            partName = found[0].Text;
        }
        if (partName.Length == 0)
        {
            return string.Join(", ", parts);
        }

        // Built once per call and shared by the lookups below.
        Dictionary<string, string> panelText = LivePanelText();
        string panel = "";
        foreach (KeyValuePair<string, string> entry in panelText)
        {
            if (entry.Key.EndsWith(ItemTextLeaf, StringComparison.Ordinal) && string.Equals(entry.Value, partName, StringComparison.Ordinal))
            {
                // Removing ".ItemText.text" from the key leaves the panel's FocusElement path,
                // which the other detail paths hang from.
                panel = entry.Key.Substring(0, entry.Key.Length - ".ItemText.text".Length);
                break;
            }
        }
        if (panel.Length == 0)
        {
            return string.Join(", ", parts);
        }
        string rarity = Look(panelText, panel + ".RarityRibbon.RarityText.text");
        if (rarity.Length > 0)
        {
            parts.Add(rarity.ToLowerInvariant());
        }
        // The unlock requirement is spoken only for a locked part whose UnlockData is switched on.
        if (locked && StateIsOn(panel + ".UnlockData"))
        {
            string unlock = Look(panelText, panel + ".UnlockData.UnlockDescription.text");
            if (unlock.Length > 0)
            {
                parts.Add(unlock);
            }
        }
        if (StateIsOn(panel + ".AugmentSocketsVis"))
        {
            string sockets = DescribeSockets(panel, panelText);
            if (sockets.Length > 0)
            {
                parts.Add(sockets);
            }
        }
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Describes up to eight augment sockets, stopping at the first socket with no title, progress
    /// text or state. Each socket becomes "locked", its title, its state or "empty", and equal
    /// neighbours are grouped. Example: locked, locked, empty gives "3 augment sockets, sockets 1
    /// and 2 locked, socket 3 empty". The first progress text found is appended.
    /// </summary>
    private string DescribeSockets(string panel, Dictionary<string, string> panelText)
    {
        var sockets = new List<string>();
        string progress = "";
        for (int i = 0; i < 8; i++)
        {
            string socket = panel + ".AugmentSocketsVis.Socket_" + i.ToString() + ".SocketFocusSequence";
            string title = Look(panelText, socket + ".AugmentTitle.text");
            string socketProgress = Look(panelText, socket + ".ProgressText.text");
            _stateByPath.TryGetValue(socket, out string state);
            if (title.Length == 0 && socketProgress.Length == 0 && string.IsNullOrEmpty(state))
            {
                break;
            }
            if (socketProgress.Length > 0 && progress.Length == 0)
            {
                progress = socketProgress;
            }
            // A Locked state or a title reading LOCKED both count as locked, whichever the panel
            // shows.
            if (string.Equals(state, "Locked", StringComparison.OrdinalIgnoreCase) || title.Equals("LOCKED", StringComparison.OrdinalIgnoreCase))
            {
                sockets.Add("locked");
            }
            else if (title.Length > 0)
            {
                sockets.Add(title.ToLowerInvariant());
            }
            else if (!string.IsNullOrEmpty(state))
            {
                sockets.Add(state.ToLowerInvariant());
            }
            else
            {
                sockets.Add("empty");
            }
        }
        if (sockets.Count == 0)
        {
            return "";
        }

        var parts = new List<string>();
        parts.Add(sockets.Count.ToString() + (sockets.Count == 1 ? " augment socket" : " augment sockets"));
        // When every socket matches, one phrase covers them: "all empty", or just the word for a
        // single socket.
        bool allSame = true;
        for (int i = 1; i < sockets.Count; i++)
        {
            if (!string.Equals(sockets[i], sockets[0], StringComparison.Ordinal))
            {
                allSame = false;
                break;
            }
        }
        if (allSame)
        {
            parts.Add(sockets.Count == 1 ? sockets[0] : "all " + sockets[0]);
        }
        else
        {
            // Run grouping: when i reaches the end or a different value, the run from runStart to
            // i−1 is emitted with 1-based numbers, so SocketRange receives runStart + 1 and i.
            int runStart = 0;
            for (int i = 1; i <= sockets.Count; i++)
            {
                if (i >= sockets.Count || !string.Equals(sockets[i], sockets[runStart], StringComparison.Ordinal))
                {
                    parts.Add(SocketRange(runStart + 1, i) + " " + sockets[runStart]);
                    runStart = i;
                }
            }
        }
        if (progress.Length > 0)
        {
            parts.Add(progress);
        }
        return string.Join(", ", parts);
    }

    /// <summary>
    /// first and last are 1-based and inclusive: (3,3) gives "socket 3", (1,2) gives "sockets 1 and
    /// 2", (2,5) gives "sockets 2 to 5".
    /// </summary>
    private static string SocketRange(int first, int last)
    {
        int count = last - first + 1;
        if (count <= 1)
        {
            return "socket " + first.ToString();
        }
        if (count == 2)
        {
            return "sockets " + first.ToString() + " and " + last.ToString();
        }
        return "sockets " + first.ToString() + " to " + last.ToString();
    }

    /// <summary>
    /// On an ability row, drops requirement descriptions painted before the newest lock title,
    /// since those belong to a previously focused ability.
    /// </summary>
    private static void DropStaleAbilityRequirement(string focusPath, List<TextElem> found)
    {
        if (focusPath.IndexOf(AbilityRowMark, StringComparison.Ordinal) < 0)
        {
            return;
        }
        long titleSeq = -1;
        foreach (TextElem te in found)
        {
            if (te.FullPath.EndsWith(".LockState.Title.Text", StringComparison.Ordinal) && te.Seq > titleSeq)
            {
                titleSeq = te.Seq;
            }
        }
        if (titleSeq < 0)
        {
            return;
        }
        // Seq order decides staleness; a description painted after the title is kept.
        found.RemoveAll(te => te.FullPath.EndsWith(".LockState.Description.Text", StringComparison.Ordinal) && te.Seq < titleSeq);
    }

    /// <summary>
    /// Builds the ability row extras: equip state, slot cost, slot budget and, when the active
    /// detail panel shows this row's title, its requirement, description and input.
    /// </summary>
    private string AbilityExtras(string focusPath, List<TextElem> found)
    {
        int markAt = focusPath.IndexOf(AbilityRowMark, StringComparison.Ordinal);
        if (markAt < 0)
        {
            return "";
        }
        int end = markAt + AbilityRowMark.Length;
        while (end < focusPath.Length && char.IsDigit(focusPath[end]))
        {
            end++;
        }
        string row = focusPath.Substring(0, end);
        string tabBase = focusPath.Substring(0, markAt);
        // Storing the tab prefix is what starts SpeakAbilitySwap polling.
        _abilityTabBase = tabBase;

        var parts = new List<string>();
        Dictionary<string, string> panelText = LivePanelText();
        if (_stateByPath.TryGetValue(row + ".FocusElement.EquippedState", out string equipped))
        {
            parts.Add(string.Equals(equipped, "On", StringComparison.OrdinalIgnoreCase) ? "equipped" : "not equipped");
        }
        // The cost comes from the row's SlotCost state name, such as SlotCost2, and falls back to
        // the active panel's number text.
        string cost = SlotCostPhrase(row + ".FocusElement.SlotCost");
        if (cost.Length == 0)
        {
            cost = LabelSlotCost(Look(panelText, tabBase + ".ActiveAbility.FocusElement.SlotCost.slotCostDesc.numText"));
        }
        if (cost.Length > 0)
        {
            parts.Add(cost);
        }
        // seen is false until any slot has text, in which case no budget is spoken.
        string budget = SlotBudget(ReadEquippedCards(tabBase, panelText, out bool seen), seen);
        if (budget.Length > 0)
        {
            parts.Add(budget);
        }

        string title = "";
        if (found != null)
        {
            foreach (TextElem te in found)
            {
                if (te.FullPath.EndsWith(".LockState.Title.Text", StringComparison.Ordinal))
                {
                    title = te.Text;
                    break;
                }
            }
        }
        if (title.Length == 0)
        {
            title = Look(panelText, row + ".FocusElement.LockState.Title.Text");
        }
        string active = tabBase + ".ActiveAbility.FocusElement";
        // Detail texts belong to whichever ability the panel currently shows, so they are used
        // only when its ItemText equals this row's title.
        if (title.Length == 0 || !string.Equals(Look(panelText, active + ".ItemText.text"), title, StringComparison.Ordinal))
        {
            return string.Join(", ", parts);
        }
        string requirement = Look(panelText, active + ".ContentVis.ReqDescription.text");
        if (requirement.Length > 0)
        {
            parts.Add(requirement);
        }
        string description = Look(panelText, active + ".ContentVis.AbilityDescription.text");
        if (description.Length > 0)
        {
            parts.Add(description);
        }
        string input = Look(panelText, active + ".ContentVis.MoveDataButtonsText.text");
        // Two possible locations for the input text are tried in turn.
        if (input.Length == 0)
        {
            input = Look(panelText, active + ".ContentVis.MoveData.MoveDataButtonsText.text");
        }
        input = TranslateGlyphs(input).Trim();
        if (input.Length > 0)
        {
            parts.Add("input " + input);
        }
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Turns a state such as "SlotCost3" stored at statePath into "costs 3 slots"; any other state
    /// gives "".
    /// </summary>
    private string SlotCostPhrase(string statePath)
    {
        if (!_stateByPath.TryGetValue(statePath, out string state) || string.IsNullOrEmpty(state))
        {
            return "";
        }
        if (!state.StartsWith("SlotCost", StringComparison.Ordinal))
        {
            return "";
        }
        return LabelSlotCost(state.Substring("SlotCost".Length));
    }

    /// <summary>
    /// "1" gives "costs 1 slot", other numbers the plural; blank gives "".
    /// </summary>
    private static string LabelSlotCost(string n)
    {
        n = n.Trim();
        if (n.Length == 0)
        {
            return "";
        }
        return n == "1" ? "costs 1 slot" : "costs " + n + " slots";
    }

    /// <summary>
    /// Reads the three equipped ability names from the tab's detail panel text. A "None" card
    /// counts as empty but still sets seen, which tells callers the slots were readable at all.
    /// </summary>
    private static string[] ReadEquippedCards(string tabBase, Dictionary<string, string> panelText, out bool seen)
    {
        seen = false;
        var cards = new string[AbilitySlotCount];
        for (int i = 0; i < AbilitySlotCount; i++)
        {
            string card = Look(panelText, tabBase + ".Ability_" + i.ToString() + ItemTextLeaf).Trim();
            if (card.Length > 0)
            {
                seen = true;
            }
            cards[i] = string.Equals(card, "None", StringComparison.OrdinalIgnoreCase) ? "" : card;
        }
        return cards;
    }

    /// <summary>
    /// Counts non-empty cards: with two equipped the result is "2 of 3 slots used, 1 free". Returns
    /// "" when no slot text was seen.
    /// </summary>
    private static string SlotBudget(string[] cards, bool seen)
    {
        if (!seen)
        {
            return "";
        }
        int used = 0;
        foreach (string card in cards)
        {
            if (card.Length > 0)
            {
                used++;
            }
        }
        int free = AbilitySlotCount - used;
        string freeText = free == 1 ? "1 free" : free == 0 ? "no slots free" : free.ToString() + " free";
        return used.ToString() + " of " + AbilitySlotCount.ToString() + " slots used, " + freeText;
    }

    /// <summary>
    /// Polls the equipped cards every AbilityPollMs while an ability tab is known. A reading counts
    /// only when it equals the previous poll. The first stable reading seeds the baseline silently;
    /// later stable changes are spoken as a diff plus the budget. Example: baseline A, B, empty and
    /// new A, C, empty gives "replaced B with C, 2 of 3 slots used, 1 free".
    /// </summary>
    private void SpeakAbilitySwap()
    {
        string tabBase = _abilityTabBase;
        if (tabBase.Length == 0)
        {
            return;
        }
        int now = Environment.TickCount;
        if (now - _abilityPollTick < AbilityPollMs)
        {
            return;
        }
        _abilityPollTick = now;
        string[] cards = ReadEquippedCards(tabBase, LivePanelText(), out bool seen);
        // Two identical consecutive polls are required, so a half-repainted panel is not mistaken
        // for a swap.
        bool stable = SameCards(cards, _abilityCardsRead);
        _abilityCardsRead = cards;
        if (!stable)
        {
            return;
        }
        // The seed waits until any slot text exists, so an unpainted panel does not become an
        // all-empty baseline.
        if (!_abilityCardsSeeded)
        {
            if (!seen)
            {
                return;
            }
            _abilityCards = cards;
            _abilityCardsSeeded = true;
            return;
        }
        if (SameCards(cards, _abilityCards))
        {
            return;
        }
        // Names are compared as a set: a card moved between slots produces no removal or addition,
        // and nothing is said.
        var removed = new List<string>();
        var added = new List<string>();
        foreach (string card in _abilityCards)
        {
            if (card.Length > 0 && !Contains(cards, card) && !removed.Contains(card))
            {
                removed.Add(card);
            }
        }
        foreach (string card in cards)
        {
            if (card.Length > 0 && !Contains(_abilityCards, card) && !added.Contains(card))
            {
                added.Add(card);
            }
        }
        _abilityCards = cards;
        if (removed.Count == 0 && added.Count == 0)
        {
            return;
        }
        var parts = new List<string>(3);
        // Exactly one out and one in is spoken as a replacement; any other mix lists equipped
        // names, then unequipped ones.
        if (removed.Count == 1 && added.Count == 1)
        {
            parts.Add("replaced " + removed[0] + " with " + added[0]);
        }
        else
        {
            if (added.Count > 0)
            {
                parts.Add("equipped " + string.Join(" and ", added));
            }
            if (removed.Count > 0)
            {
                parts.Add("unequipped " + string.Join(" and ", removed));
            }
        }
        string budget = SlotBudget(cards, seen);
        if (budget.Length > 0)
        {
            parts.Add(budget);
        }
        _lastFocusSpokeTick = Environment.TickCount;
        lock (_recentLock)
        {
            _recent.Clear();
        }
        Say(string.Join(", ", parts), "value");
    }

    /// <summary>
    /// Compares slot by slot, treating null as empty; both arrays must hold at least
    /// AbilitySlotCount entries.
    /// </summary>
    private static bool SameCards(string[] a, string[] b)
    {
        for (int i = 0; i < AbilitySlotCount; i++)
        {
            if (!string.Equals(a[i] ?? "", b[i] ?? "", StringComparison.Ordinal))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Ordinal match of a card name against any slot.
    /// </summary>
    private static bool Contains(string[] cards, string name)
    {
        foreach (string card in cards)
        {
            if (string.Equals(card, name, StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Speaks the message under the warning element armed by a Trigger state, once per trigger. The
    /// flag is cleared even when no message text is live.
    /// </summary>
    private void SpeakAbilityWarning()
    {
        if (!_abilityWarnPending)
        {
            return;
        }
        _abilityWarnPending = false;
        string path = _abilityWarnPath;
        string message = path.Length > 0 ? LiveTextAt(path + ".msg.text") : "";
        if (message.Length == 0)
        {
            return;
        }
        _lastFocusSpokeTick = Environment.TickCount;
        lock (_recentLock)
        {
            _recent.Clear();
        }
        Say(TranslateGlyphs(TextProcessor.Clean(message)), "value");
    }

    /// <summary>
    /// Returns the path up to the segment after PlayerModuleMark. Example:
    /// "…playerSelectGrid.P1module.loadouts.x" gives "…playerSelectGrid.P1module". Without a later
    /// dot it returns "".
    /// </summary>
    private static string ModuleOf(string focusPath)
    {
        int markAt = focusPath.IndexOf(PlayerModuleMark, StringComparison.Ordinal);
        if (markAt < 0)
        {
            return "";
        }
        int start = markAt + PlayerModuleMark.Length;
        int dot = focusPath.IndexOf('.', start);
        return dot >= 0 ? focusPath.Substring(0, dot) : "";
    }

    /// <summary>
    /// Summarises a loadout card's variation popup: optional loadout name, abilities with inputs,
    /// augments, and AI attributes. The newest attribute-name paint is the anchor. Ability and
    /// augment texts more than PanelBurstMs from it are treated as an earlier card's popup and
    /// skipped. Exceptions yield "".
    /// </summary>
    private string VariationSummary(string focusPath, bool includeName)
    {
        try
        {
            if (focusPath.IndexOf(LoadoutCardMark, StringComparison.Ordinal) < 0)
            {
                return "";
            }
            string module = ModuleOf(focusPath);
            if (module.Length == 0)
            {
                return "";
            }
            string summary = module + ".VariationSummaryPopup.VariationSummaryMain.";
            Dictionary<string, TextElem> live = LiveTextUnder(module + ".");

            // Zero means no anchor, in which case InSameRepaint accepts everything.
            int anchor = 0;
            for (int i = 0; i < 8; i++)
            {
                if (live.TryGetValue(summary + "AttributeItem_" + i.ToString() + ".AttributeName.text", out TextElem attribute))
                {
                    if (anchor == 0 || attribute.Tick - anchor > 0)
                    {
                        anchor = attribute.Tick;
                    }
                }
            }

            var parts = new List<string>();
            if (includeName)
            {
                string loadoutName = TextProcessor.Clean(LookText(live, module + ".charNameState.loadoutName.Text"));
                if (loadoutName.Length > 0)
                {
                    parts.Add(loadoutName);
                }
            }

            var abilities = new List<string>();
            // Up to eight ability items, each spoken as name plus translated inputs when those
            // belong to the same repaint.
            for (int i = 0; i < 8; i++)
            {
                if (!live.TryGetValue(summary + "AbilityItem_" + i.ToString() + ".AbilityNameText.text", out TextElem nameElem)
                    || !InSameRepaint(nameElem, anchor))
                {
                    continue;
                }
                string abilityName = TextProcessor.Clean(nameElem.Text).Trim();
                if (abilityName.Length == 0)
                {
                    continue;
                }
                string buttons = "";
                if (live.TryGetValue(summary + "AbilityItem_" + i.ToString() + ".AbilityButtonsText.text", out TextElem buttonsElem)
                    && InSameRepaint(buttonsElem, anchor))
                {
                    buttons = TranslateGlyphs(buttonsElem.Text).Trim();
                }
                abilities.Add(buttons.Length > 0 ? abilityName + " " + buttons : abilityName);
            }
            if (abilities.Count > 0)
            {
                parts.Add("abilities: " + string.Join("; ", abilities));
            }
            else
            {
                // The popup's own "no abilities" message is used when no current ability names
                // were found.
                AddIfPresent(parts, LookText(live, summary + "noAbilitiesMsg.msgText.Text"));
            }

            var augments = new List<string>();
            // Any live path containing an Augment segment under the popup counts, except the
            // section title; duplicate names are spoken once.
            foreach (KeyValuePair<string, TextElem> entry in live)
            {
                if (entry.Key.IndexOf(".VariationSummaryMain.Augment", StringComparison.Ordinal) >= 0
                    && !entry.Key.EndsWith("AugmentsTitle.text", StringComparison.Ordinal)
                    && InSameRepaint(entry.Value, anchor))
                {
                    string augment = TextProcessor.Clean(entry.Value.Text).Trim();
                    if (augment.Length > 0 && !augments.Contains(augment))
                    {
                        augments.Add(augment);
                    }
                }
            }
            if (augments.Count > 0)
            {
                parts.Add("augments: " + string.Join(", ", augments));
            }
            else
            {
                AddIfPresent(parts, LookText(live, summary + "noAugmentsMsg.msgText.Text"));
            }

            // Attributes are read without the repaint filter, since they define the anchor. Each
            // becomes its lower-case name plus bar number.
            var attributes = new List<string>();
            for (int i = 0; i < 8; i++)
            {
                string attributeName = LookText(live, summary + "AttributeItem_" + i.ToString() + ".AttributeName.text").Trim();
                if (attributeName.Length == 0)
                {
                    continue;
                }
                string bar = LookText(live, summary + "AttributeItem_" + i.ToString() + ".BarNumber.text").Trim();
                attributes.Add(bar.Length > 0 ? attributeName.ToLowerInvariant() + " " + bar : attributeName.ToLowerInvariant());
            }
            if (attributes.Count > 0)
            {
                parts.Add("AI " + string.Join(", ", attributes));
            }
            return parts.Count == 0 ? "" : string.Join(", ", parts);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// True within PanelBurstMs of the anchor on either side; an anchor of 0 accepts every paint.
    /// </summary>
    private static bool InSameRepaint(TextElem te, int anchor)
    {
        return anchor == 0 || Math.Abs(te.Tick - anchor) <= PanelBurstMs;
    }

    private static void AddIfPresent(List<string> bits, string s)
    {
        if (s.Length > 0)
        {
            bits.Add(s);
        }
    }

    /// <summary>
    /// Text at an exact key, or "" when absent.
    /// </summary>
    private static string LookText(Dictionary<string, TextElem> map, string key)
    {
        return map.TryGetValue(key, out TextElem te) ? te.Text : "";
    }

    /// <summary>
    /// Collects the newest still-live text for each full path starting with prefix.
    /// </summary>
    private Dictionary<string, TextElem> LiveTextUnder(string prefix)
    {
        var live = new Dictionary<string, TextElem>(StringComparer.Ordinal);
        foreach (KeyValuePair<nint, TextElem> entry in _textByElem)
        {
            TextElem te = entry.Value;
            if (te.FullPath.Length == 0 || !te.FullPath.StartsWith(prefix, StringComparison.Ordinal))
            {
                continue;
            }
            // A newer candidate replaces the stored one only if StillLive passes, which also
            // prunes dead pointers from _textByElem as it goes.
            if (!live.TryGetValue(te.FullPath, out TextElem existing) || existing.Seq < te.Seq)
            {
                if (StillLive(entry.Key, te))
                {
                    live[te.FullPath] = te;
                }
            }
        }
        return live;
    }

    /// <summary>
    /// Makes a frame-data label speakable: trims a trailing colon, expands two abbreviations and
    /// lower-cases the result. Example: "F/BLOCK:" becomes "flawless block".
    /// </summary>
    private static string SpeakableStatLabel(string label)
    {
        string speakable = label.Trim().TrimEnd(':').Trim();
        if (speakable.Length == 0)
        {
            return "";
        }
        speakable = speakable.Replace("F/BLOCK", "flawless block", StringComparison.OrdinalIgnoreCase);
        speakable = speakable.Replace("ADV", "advantage", StringComparison.OrdinalIgnoreCase);
        return speakable.ToLowerInvariant();
    }

    /// <summary>
    /// Drops trailing zeros from plain decimal numbers: "12.50" gives "12.5", "3.0" gives "3", ".0"
    /// gives "0". Text without a dot, or with any other character such as "+3.0", is returned
    /// trimmed but otherwise unchanged.
    /// </summary>
    private static string TrimStatNumber(string v)
    {
        v = v.Trim();
        if (v.Length == 0 || v.IndexOf('.') < 0)
        {
            return v;
        }
        foreach (char ch in v)
        {
            if (!char.IsDigit(ch) && ch != '.' && ch != '-')
            {
                return v;
            }
        }
        // After trimming, an empty result or a lone minus sign is spoken as "0".
        v = v.TrimEnd('0').TrimEnd('.');
        return v.Length != 0 && v != "-" ? v : "0";
    }

    /// <summary>
    /// A move-list cell holds text for three layouts, and the layout state on the cell's
    /// FocusElement decides which to keep. Bullet keeps only BulletIndented text, Centered only
    /// FocusText2, and Normal only the move name label and FocusText1. Text outside all three
    /// templates is kept.
    /// </summary>
    private void DropWrongCellLayout(string focusPath, List<TextElem> found)
    {
        if (focusPath.IndexOf(MoveListMark, StringComparison.Ordinal) < 0)
        {
            return;
        }
        if (focusPath.IndexOf(MoveListCellMark, StringComparison.Ordinal) < 0)
        {
            return;
        }
        // Without a recorded layout, the list is left untouched.
        if (!_stateByPath.TryGetValue(focusPath + ".FocusElement", out string layout))
        {
            return;
        }
        if (layout != CellNormal && layout != CellBullet && layout != CellCentered)
        {
            return;
        }
        found.RemoveAll(te =>
        {
            bool isBullet = te.FullPath.IndexOf(".BulletIndented", StringComparison.Ordinal) >= 0;
            bool isNormal = te.FullPath.IndexOf(".MoveNameLabel.", StringComparison.Ordinal) >= 0
                || te.FullPath.EndsWith(".FocusText1.Text", StringComparison.Ordinal);
            bool isCentered = te.FullPath.EndsWith(".FocusText2.Text", StringComparison.Ordinal);
            if (!isBullet && !isNormal && !isCentered)
            {
                return false;
            }
            return layout switch
            {
                CellBullet => !isBullet,
                CellCentered => !isCentered,
                CellNormal => !isNormal,
                _ => false
            };
        });
    }

    /// <summary>
    /// Builds frame data for a focused move-list cell: ability-move flag, additional info, move
    /// properties and labelled stats. Text is taken only within PanelBurstMs of the newest stat
    /// value, so values left from a previous move are skipped.
    /// </summary>
    private string MoveDataExtras(string focusPath)
    {
        try
        {
            if (focusPath.IndexOf(MoveListMark, StringComparison.Ordinal) < 0)
            {
                return "";
            }
            if (focusPath.IndexOf(MoveListCellMark, StringComparison.Ordinal) < 0)
            {
                return "";
            }
            int elementsAt = focusPath.IndexOf(ElementsMark, StringComparison.Ordinal);
            if (elementsAt < 0)
            {
                return "";
            }
            string elements = focusPath.Substring(0, elementsAt + ElementsMark.Length);
            string frameData = elements + "FrameDataLayer.";
            // Storing the Elements prefix lets SpeakTagChange poll the tagged count.
            _moveListElements = elements;
            Dictionary<string, TextElem> live = LiveTextUnder(elements);

            // Fresh reads anchor when called, so it sees the value set by the loop below.
            int anchor = 0;
            bool Fresh(TextElem te) => InSameRepaint(te, anchor);

            for (int i = 0; i < FrameDataCells; i++)
            {
                if (live.TryGetValue(frameData + "Cell_" + i.ToString() + ".Text1.Text", out TextElem cellValue))
                {
                    if (anchor == 0 || cellValue.Tick - anchor > 0)
                    {
                        anchor = cellValue.Tick;
                    }
                }
            }

            var parts = new List<string>();
            if (_stateByPath.TryGetValue(focusPath + ".FocusElement.abilityMove", out string abilityMove)
                && string.Equals(abilityMove, "On", StringComparison.OrdinalIgnoreCase))
            {
                parts.Add("ability move");
            }
            if (live.TryGetValue(elements + "AdditionalInfoTextBox.text", out TextElem info) && Fresh(info))
            {
                // Glyphs are translated, line breaks and middle dots become spaces, and runs of
                // spaces are then collapsed.
                string text = TranslateGlyphs(TextProcessor.Clean(info.Text)).Replace('\n', ' ').Replace('\r', ' ').Replace("·", " ");
                while (text.Contains("  ", StringComparison.Ordinal))
                {
                    text = text.Replace("  ", " ");
                }
                text = text.Trim();
                if (text.Length > 0)
                {
                    parts.Add(text);
                }
            }

            var properties = new List<string>();
            for (int i = 0; i < 8; i++)
            {
                string key = frameData + "movePropertiesVis.moveProperties.PropertyItem" + i.ToString() + ".propertyText.text";
                if (live.TryGetValue(key, out TextElem property) && Fresh(property))
                {
                    string text = TextProcessor.Clean(property.Text).Trim();
                    if (text.Length > 0 && !properties.Contains(text))
                    {
                        properties.Add(text);
                    }
                }
            }
            if (properties.Count > 0)
            {
                parts.Add(string.Join(", ", properties));
            }

            var stats = new List<string>();
            for (int i = 0; i < FrameDataCells; i++)
            {
                string label = SpeakableStatLabel(LookText(live, frameData + "Cell_" + i.ToString() + ".Text0.Text"));
                if (label.Length == 0 || !live.TryGetValue(frameData + "Cell_" + i.ToString() + ".Text1.Text", out TextElem valueElem) || !Fresh(valueElem))
                {
                    continue;
                }
                // Stat values are trimmed numerically; empty or "N/A" values are left out along
                // with their label.
                string value = TrimStatNumber(TextProcessor.Clean(valueElem.Text));
                if (value.Length != 0 && !value.Equals("N/A", StringComparison.OrdinalIgnoreCase))
                {
                    stats.Add(label + " " + value);
                }
            }
            if (stats.Count > 0)
            {
                parts.Add(string.Join(", ", stats));
            }
            return string.Join(", ", parts);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Polls the move list's tagged count every 120 ms. A value counts once two polls agree, and
    /// the first stable value is only stored. A later change is spoken as tagged or untagged,
    /// depending on whether the first number rose. Example: "2/20 Tagged" then "3/20 Tagged" gives
    /// "tagged, 3 of 20".
    /// </summary>
    private void SpeakTagChange()
    {
        string elements = _moveListElements;
        if (elements.Length == 0)
        {
            return;
        }
        int now = Environment.TickCount;
        if (now - _tagPollTick < 120)
        {
            return;
        }
        _tagPollTick = now;
        string tagged = LiveTextAt(elements + "taggedText.Text").Trim();
        bool stable = string.Equals(tagged, _taggedRead, StringComparison.Ordinal);
        _taggedRead = tagged;
        if (!stable || tagged.Length == 0)
        {
            return;
        }
        // The first stable reading becomes the baseline and is not announced.
        if (_taggedSeen.Length == 0)
        {
            _taggedSeen = tagged;
            return;
        }
        if (string.Equals(tagged, _taggedSeen, StringComparison.Ordinal))
        {
            return;
        }
        string previous = _taggedSeen;
        _taggedSeen = tagged;
        // Compares the first number in each text; if either has none, CountIn gives -1.
        string change = CountIn(tagged) > CountIn(previous) ? "tagged" : "untagged";
        string count = tagged.Replace("/", " of ", StringComparison.Ordinal);
        int word = count.IndexOf("Tagged", StringComparison.OrdinalIgnoreCase);
        if (word >= 0)
        {
            count = count.Remove(word, "Tagged".Length);
        }
        count = count.Trim();
        _lastFocusSpokeTick = Environment.TickCount;
        lock (_recentLock)
        {
            _recent.Clear();
        }
        Say(count.Length > 0 ? change + ", " + count : change, "value");
    }

    /// <summary>
    /// Arms the reward-card announcement when a RewardName under the card root is painted. Each
    /// paint pushes the time back, so SpeakRewardCards waits until the paints stop.
    /// </summary>
    private void NoteRewardCard(string fullPath)
    {
        if (fullPath.Length == 0)
        {
            return;
        }
        if (!fullPath.StartsWith(RewardCardRoot, StringComparison.Ordinal))
        {
            return;
        }
        if (!fullPath.EndsWith(RewardNameLeaf, StringComparison.Ordinal))
        {
            return;
        }
        _rewardCardsTick = Environment.TickCount;
        _rewardCardsPending = true;
    }

    /// <summary>
    /// Once card names have been quiet for RewardCardQuiesceMs, reads every live card, orders them
    /// by the digits in the card path, and speaks each name and rarity. A card's title is added
    /// only when it differs from the previous card's. An identical line within 30 seconds is not
    /// repeated.
    /// </summary>
    private void SpeakRewardCards()
    {
        if (!_rewardCardsPending)
        {
            return;
        }
        if (Environment.TickCount - _rewardCardsTick < RewardCardQuiesceMs)
        {
            return;
        }
        _rewardCardsPending = false;
        try
        {
            Dictionary<string, TextElem> live = LiveTextUnder(RewardCardRoot);
            var cards = new List<(int Order, string Title, string Name, string Rarity)>();
            foreach (KeyValuePair<string, TextElem> entry in live)
            {
                if (!entry.Key.EndsWith(RewardNameLeaf, StringComparison.Ordinal))
                {
                    continue;
                }
                string card = entry.Key.Substring(0, entry.Key.Length - RewardNameLeaf.Length);
                string name = TextProcessor.Clean(entry.Value.Text).Trim();
                if (name.Length == 0)
                {
                    continue;
                }
                cards.Add((CardOrder(card),
                    TextProcessor.Clean(LookText(live, card + ".RewardTitle")).Trim(),
                    name,
                    TextProcessor.Clean(LookText(live, card + ".RewardAsset.rarity.rarityText")).Trim()));
            }
            if (cards.Count == 0)
            {
                return;
            }
            // Cards without digits share order 99 and keep no guaranteed order among themselves.
            cards.Sort((a, b) => a.Order.CompareTo(b.Order));
            var parts = new List<string>(cards.Count * 2);
            string lastTitle = "";
            foreach (var card in cards)
            {
                if (card.Title.Length > 0 && !string.Equals(card.Title, lastTitle, StringComparison.OrdinalIgnoreCase))
                {
                    parts.Add(card.Title);
                    lastTitle = card.Title;
                }
                parts.Add(card.Rarity.Length > 0 ? card.Name + ", " + card.Rarity.ToLowerInvariant() : card.Name);
            }
            string line = string.Join(", ", parts);
            int now = Environment.TickCount;
            if (line == _rewardCardsSpoken && now - _rewardCardsSpokenTick < 30000)
            {
                return;
            }
            _rewardCardsSpoken = line;
            _rewardCardsSpokenTick = now;
            _lastFocusSpokeTick = now;
            lock (_recentLock)
            {
                _recent.Clear();
            }
            Say(line, "value");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Joins every digit in the path into one number, so "…Card_3" gives 3. A path with no digits
    /// sorts last as 99.
    /// </summary>
    private static int CardOrder(string cardPath)
    {
        int order = 0;
        bool any = false;
        foreach (char ch in cardPath)
        {
            if (char.IsDigit(ch))
            {
                order = order * 10 + (ch - '0');
                any = true;
            }
        }
        return any ? order : 99;
    }

    /// <summary>
    /// True for portal difficulty names and for any RewardTypeWords key, so those states are
    /// stored.
    /// </summary>
    private static bool IsPortalState(string s)
    {
        return IsPortalDifficulty(s) || RewardTypeWords.ContainsKey(s);
    }

    /// <summary>
    /// Exactly "difficulty" followed by one digit from 1 to PortalDifficultyMax, such as
    /// "difficulty3". That digit is what AddPortalExtras speaks.
    /// </summary>
    private static bool IsPortalDifficulty(string s)
    {
        return s.Length == 11 && s.StartsWith("difficulty", StringComparison.Ordinal) && s[10] >= '1' && s[10] <= '0' + PortalDifficultyMax;
    }

    /// <summary>
    /// Appends portal details for a focused portal card: subtitle, difficulty, position, time left
    /// and rewards. The card path ends at the index digits after PortalGridMark. Example: index 2
    /// in a grid with four live portals adds "portal 3 of 4".
    /// </summary>
    private void AddPortalExtras(string focusPath, List<string> parts, HashSet<string> seen)
    {
        int markAt = focusPath.IndexOf(PortalGridMark, StringComparison.Ordinal);
        if (markAt < 0)
        {
            return;
        }
        int digitsStart = markAt + PortalGridMark.Length;
        int digitsEnd = digitsStart;
        while (digitsEnd < focusPath.Length && char.IsDigit(focusPath[digitsEnd]))
        {
            digitsEnd++;
        }
        if (digitsEnd == digitsStart)
        {
            return;
        }
        if (!int.TryParse(focusPath.Substring(digitsStart, digitsEnd - digitsStart), out int index))
        {
            return;
        }
        string card = focusPath.Substring(0, digitsEnd);
        string grid = focusPath.Substring(0, markAt + PortalGridMark.Length);
        AddSpoken(parts, seen, LiveTextAt(card + ".PortalType.PortalTitle.PortalSubtitleMain.PortalSubtitle.text"));
        if (_stateByPath.TryGetValue(card + ".PortalTimer.difficulty", out string difficulty) && difficulty != null && IsPortalDifficulty(difficulty))
        {
            parts.Add("difficulty " + difficulty[10].ToString() + " of " + PortalDifficultyMax.ToString());
        }
        // The position is spoken only when there is more than one portal and the index lies inside
        // the count.
        int portals = CountPortals(grid);
        if (portals > 1 && index < portals)
        {
            parts.Add("portal " + (index + 1).ToString() + " of " + portals.ToString());
        }
        string timeLeft = PortalTimeLeft(LiveTextAt(card + ".PortalTimer.PortalTimerText.text"));
        if (timeLeft.Length > 0)
        {
            parts.Add(timeLeft);
        }
        string rewards = PortalRewards(card);
        if (rewards.Length > 0)
        {
            parts.Add(rewards);
        }
    }

    /// <summary>
    /// Counts distinct portal indices under the grid that have at least one live text element.
    /// </summary>
    private int CountPortals(string gridPrefix)
    {
        var indices = new HashSet<int>();
        foreach (KeyValuePair<nint, TextElem> entry in _textByElem)
        {
            TextElem te = entry.Value;
            if (te.FullPath.Length == 0 || !te.FullPath.StartsWith(gridPrefix, StringComparison.Ordinal))
            {
                continue;
            }
            int pos = gridPrefix.Length;
            int index = 0;
            while (pos < te.FullPath.Length && char.IsDigit(te.FullPath[pos]))
            {
                index = index * 10 + (te.FullPath[pos] - '0');
                pos++;
            }
            // A path with no digits after the grid prefix is not a portal and is ignored.
            if (pos > gridPrefix.Length && StillLive(entry.Key, te))
            {
                indices.Add(index);
            }
        }
        return indices.Count;
    }

    /// <summary>
    /// Turns a clock text into a rough phrase. "1:05:30" gives "1 hour 5 minutes left", "12:00"
    /// gives "12 minutes left", "0:45" gives "under a minute left", and "0:00" gives "". Other
    /// shapes, or non-numeric fields, give "".
    /// </summary>
    private static string PortalTimeLeft(string clock)
    {
        clock = TextProcessor.Clean(clock).Trim();
        if (clock.Length == 0)
        {
            return "";
        }
        string[] fields = clock.Split(':', StringSplitOptions.None);
        if (fields.Length < 2 || fields.Length > 3)
        {
            return "";
        }
        var numbers = new int[fields.Length];
        for (int i = 0; i < fields.Length; i++)
        {
            if (!int.TryParse(fields[i].Trim(), out numbers[i]))
            {
                return "";
            }
        }
        int hours = fields.Length == 3 ? numbers[0] : 0;
        int minutes = fields.Length == 3 ? numbers[1] : numbers[0];
        int seconds = fields.Length == 3 ? numbers[2] : numbers[1];
        if (hours > 0)
        {
            if (minutes <= 0)
            {
                return hours.ToString() + (hours == 1 ? " hour left" : " hours left");
            }
            return hours.ToString() + (hours == 1 ? " hour " : " hours ") + minutes.ToString() + (minutes == 1 ? " minute left" : " minutes left");
        }
        if (minutes > 0)
        {
            return minutes.ToString() + (minutes == 1 ? " minute left" : " minutes left");
        }
        return seconds <= 0 ? "" : "under a minute left";
    }

    /// <summary>
    /// Lists the card's reward types from up to six RewardType states. Only those set within
    /// PanelBurstMs of the newest are kept, so types from a portal shown earlier in the same slots
    /// are dropped. Adjacent equal words are grouped: koins, koins, gear gives "rewards: 2 koins,
    /// gear".
    /// </summary>
    private string PortalRewards(string card)
    {
        string itemBase = card + ".PortalType.PortalPromptRewardsMain.PortalRewardItem_";
        var rewards = new List<(int Tick, string Word)>(PortalRewardSlots);
        int newest = 0;
        bool any = false;
        for (int i = 0; i < PortalRewardSlots; i++)
        {
            string path = itemBase + i.ToString() + ".RewardType";
            if (_stateByPath.TryGetValue(path, out string type) && !string.IsNullOrEmpty(type) && _stateTickByPath.TryGetValue(path, out int tick))
            {
                rewards.Add((tick, RewardTypeWords.TryGetValue(type, out string word) ? word : SplitToken(type)));
                // Tick order uses subtraction, so TickCount wrap does not pick the wrong newest.
                if (!any || tick - newest > 0)
                {
                    newest = tick;
                    any = true;
                }
            }
        }
        var current = new List<string>(rewards.Count);
        foreach (var reward in rewards)
        {
            if (newest - reward.Tick <= PanelBurstMs)
            {
                current.Add(reward.Word);
            }
        }
        if (current.Count == 0)
        {
            return "";
        }
        var grouped = new List<string>(current.Count);
        int runStart = 0;
        while (runStart < current.Count)
        {
            int runEnd = runStart;
            while (runEnd < current.Count && current[runEnd] == current[runStart])
            {
                runEnd++;
            }
            grouped.Add(runEnd - runStart > 1 ? (runEnd - runStart).ToString() + " " + current[runStart] : current[runStart]);
            runStart = runEnd;
        }
        return "rewards: " + string.Join(", ", grouped);
    }

    /// <summary>
    /// Spells an unknown state token as lower-case words: underscores become spaces, and a capital
    /// after a non-capital starts a new word, so "SoulFragment" becomes "soul fragment".
    /// </summary>
    private static string SplitToken(string token)
    {
        var sb = new StringBuilder(token.Length + 8);
        for (int i = 0; i < token.Length; i++)
        {
            char ch = token[i];
            if (ch == '_')
            {
                sb.Append(' ');
                continue;
            }
            if (i > 0 && char.IsUpper(ch) && !char.IsUpper(token[i - 1]))
            {
                sb.Append(' ');
            }
            sb.Append(char.ToLowerInvariant(ch));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Arms the Race Against Time read when a reward description is painted, storing the dashboard
    /// prefix.
    /// </summary>
    private void NoteRaceAgainstTime(string fullPath)
    {
        if (fullPath.Length == 0)
        {
            return;
        }
        if (!fullPath.EndsWith(".RATRewardDesc.text", StringComparison.Ordinal))
        {
            return;
        }
        int markAt = fullPath.IndexOf(RatMark, StringComparison.Ordinal);
        if (markAt < 0)
        {
            return;
        }
        _ratBase = fullPath.Substring(0, markAt + RatMark.Length);
        _ratTick = Environment.TickCount;
        _ratPending = true;
    }

    /// <summary>
    /// After the quiet period, reads the dashboard stats, up to twelve reward ranks and the static
    /// description into one line under a fixed title. An identical line within 30 seconds is not
    /// repeated.
    /// </summary>
    private void SpeakRaceAgainstTime()
    {
        if (!_ratPending)
        {
            return;
        }
        if (Environment.TickCount - _ratTick < RewardCardQuiesceMs)
        {
            return;
        }
        _ratPending = false;
        try
        {
            string ratBase = _ratBase;
            if (ratBase.Length == 0)
            {
                return;
            }
            Dictionary<string, TextElem> live = LiveTextUnder(ratBase);
            string main = ratBase + "RaceAgainstTimeMain.RaceAgainstTime.";
            string stats = ratBase + "RaceAgainstTimeVis.RAT.";
            // The title is always first, so the line is never empty once the base is known.
            var parts = new List<string> { "Race Against Time" };
            foreach (string stat in new[] { "kompleted", "score", "percentComplete" })
            {
                string desc = TextProcessor.Clean(LookText(live, stats + stat + ".descText")).Trim();
                string number = TextProcessor.Clean(LookText(live, stats + stat + ".numberText")).Trim();
                if (desc.Length > 0 && number.Length > 0)
                {
                    parts.Add(desc + " " + number);
                }
            }
            var rewards = new List<string>();
            for (int i = 0; i < 12; i++)
            {
                string item = main + "RATRewardItem_" + i.ToString() + ".";
                string rank = TextProcessor.Clean(LookText(live, item + "RATRewardRankTitle.text")).Trim();
                string desc = TextProcessor.Clean(LookText(live, item + "RATRewardDesc.text")).Trim();
                if (rank.Length != 0 || desc.Length != 0)
                {
                    // Rank and description are joined with a space when both exist; otherwise
                    // whichever one is present is used.
                    rewards.Add(rank.Length > 0 && desc.Length > 0 ? rank + " " + desc : rank + desc);
                }
            }
            if (rewards.Count > 0)
            {
                string title = TextProcessor.Clean(LookText(live, main + "RATRewardsTitle.text")).Trim();
                if (title.Length > 0)
                {
                    parts.Add(title);
                }
                parts.AddRange(rewards);
            }
            string staticDescription = TextProcessor.Clean(LookText(live, main + "RATStaticDescription.text")).Trim();
            if (staticDescription.Length > 0)
            {
                parts.Add(staticDescription);
            }
            string line = string.Join(", ", parts);
            int now = Environment.TickCount;
            if (line == _ratSpoken && now - _ratSpokenTick < 30000)
            {
                return;
            }
            _ratSpoken = line;
            _ratSpokenTick = now;
            _lastFocusSpokeTick = now;
            lock (_recentLock)
            {
                _recent.Clear();
            }
            Say(line, "value");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Arms the tower info read for any non-timer paint under the tower info panel. Timer paths are
    /// skipped so a running countdown does not keep deferring the read.
    /// </summary>
    private void NoteTowerInfo(string fullPath)
    {
        if (fullPath.Length == 0)
        {
            return;
        }
        int markAt = fullPath.IndexOf(TowerInfoMark, StringComparison.Ordinal);
        if (markAt < 0)
        {
            return;
        }
        if (IsTimerPath(fullPath))
        {
            return;
        }
        _towerInfoBase = fullPath.Substring(0, markAt + TowerInfoMark.Length);
        _towerInfoTick = Environment.TickCount;
        _towerInfoPending = true;
    }

    /// <summary>
    /// Reads the tower panel into one line: name, required character or difficulty, opponent count,
    /// special warning, missing requirements, modifier count, description, rewards, high score and
    /// rank. Which optional parts appear depends on recorded states. An identical line within 5
    /// seconds is not repeated.
    /// </summary>
    private void SpeakTowerInfo()
    {
        if (!_towerInfoPending)
        {
            return;
        }
        if (Environment.TickCount - _towerInfoTick < RewardCardQuiesceMs)
        {
            return;
        }
        _towerInfoPending = false;
        try
        {
            string towerBase = _towerInfoBase;
            if (towerBase.Length == 0)
            {
                return;
            }
            Dictionary<string, TextElem> live = LiveTextUnder(towerBase);
            // The same prefix without its trailing dot, which is how element state paths are
            // keyed.
            string towerInfo = towerBase.Substring(0, towerBase.Length - 1);
            var parts = new List<string>(10);
            AddIfPresent(parts, LookText(live, towerBase + "TowerName.text"));

            string opponents = towerBase + "OpponentsDifficultyCharacterMain";
            _stateByPath.TryGetValue(opponents, out string opponentsState);
            if (opponentsState == null)
            {
                opponentsState = "";
            }
            // The opponents panel's state name says whether it shows a character, a difficulty or
            // both.
            if (opponentsState.IndexOf("Character", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                string character = TextProcessor.Clean(LookText(live, opponents + ".CharacterText.text")).Trim();
                if (character.Length > 0)
                {
                    parts.Add(character + " required");
                }
            }
            if (opponentsState.IndexOf("Difficulty", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                AddIfPresent(parts, LookText(live, opponents + ".DifficultyText.text"));
            }
            string opponentCount = TextProcessor.Clean(LookText(live, opponents + ".OpponentsText.text")).Trim();
            if (opponentCount.Length > 0)
            {
                parts.Add(opponentCount == "1" ? "1 opponent" : opponentCount + " opponents");
            }
            if (_stateByPath.TryGetValue(towerInfo + ".SpecialConditionWarningMain", out string warning)
                && string.Equals(warning, "On", StringComparison.OrdinalIgnoreCase))
            {
                AddIfPresent(parts, LookText(live, towerBase + "SpecialConditionWarningMain.SpecialConditionWarningText.text"));
            }

            int mainAt = towerBase.IndexOf(".TowerInfoMain.", StringComparison.Ordinal);
            if (mainAt >= 0)
            {
                // The requirements panel sits beside TowerInfoMain, so its path is built from the
                // prefix up to that segment.
                string requirements = towerBase.Substring(0, mainAt + 1) + "TowerRequirementsMain";
                if (_stateByPath.TryGetValue(requirements, out string requirementsState)
                    && string.Equals(requirementsState, "BuildOn", StringComparison.OrdinalIgnoreCase))
                {
                    string sub = requirements + ".TowerRequirementsSub.";
                    Dictionary<string, TextElem> subText = LiveTextUnder(sub);
                    _stateByPath.TryGetValue(requirements + ".TowerRequirementsSub", out string subState);
                    // The number of requirement items comes from the sub-panel state's suffix,
                    // such as "_2", capped at 8.
                    int count = ModCount(subState ?? "");
                    var missing = new List<string>();
                    for (int i = 0; i < count && i < 8; i++)
                    {
                        // An item with no recorded state counts as not completed, so its text is
                        // listed.
                        if (!_stateByPath.TryGetValue(sub + "TowerRequirementItem_" + i.ToString(), out string itemState)
                            || string.Equals(itemState, "NotCompleted", StringComparison.OrdinalIgnoreCase))
                        {
                            string requirement = TextProcessor.Clean(LookText(subText, sub + "TowerRequirementItem_" + i.ToString() + ".TowerRequirementText.text")).Trim();
                            if (requirement.Length > 0)
                            {
                                missing.Add(requirement);
                            }
                        }
                    }
                    if (missing.Count > 0)
                    {
                        parts.Add("LOCKED, " + string.Join(", ", missing));
                    }
                }
            }

            // The modifier count is read from the state suffix the same way; a state with no
            // number gives "no modifiers".
            if (_stateByPath.TryGetValue(towerInfo + ".TowerModifiersMain", out string modifiers))
            {
                int count = ModCount(modifiers);
                parts.Add(count == 1 ? "1 modifier" : count == 0 ? "no modifiers" : count.ToString() + " modifiers");
            }
            AddIfPresent(parts, LookText(live, towerBase + "TowerDescription.text"));

            var rewards = new List<string>();
            for (int i = 0; i < 8; i++)
            {
                string item = towerBase + "TowerRewardsMain.TowerRewardItem_" + i.ToString() + ".";
                string category = TextProcessor.Clean(LookText(live, item + "TowerRewardCategory.text")).Trim();
                string description = TextProcessor.Clean(LookText(live, item + "TowerRewardDescription.text")).Trim();
                if (description.Length == 0 && category.Length == 0)
                {
                    continue;
                }
                // The category prefixes the description unless it is empty or already contained in
                // the description.
                rewards.Add(description.Length == 0 ? category
                    : category.Length == 0 || description.IndexOf(category, StringComparison.OrdinalIgnoreCase) >= 0 ? description
                    : category + " " + description);
            }
            if (rewards.Count > 0)
            {
                parts.Add("rewards: " + string.Join("; ", rewards));
            }

            string performance = towerBase + "PerformanceRewardsMain.PerformanceRewards.";
            string highScore = TextProcessor.Clean(LookText(live, performance + "HighScoreValue.text")).Trim();
            if (highScore.Length > 0)
            {
                parts.Add("high score " + highScore);
            }
            string rank = TextProcessor.Clean(LookText(live, performance + "RankValue.text")).Trim();
            if (rank.Length > 0)
            {
                parts.Add("rank " + rank);
            }
            if (parts.Count == 0)
            {
                return;
            }
            string line = string.Join(", ", parts);
            int now = Environment.TickCount;
            if (line == _towerInfoSpoken && now - _towerInfoSpokenTick < 5000)
            {
                return;
            }
            _towerInfoSpoken = line;
            _towerInfoSpokenTick = now;
            _lastFocusSpokeTick = now;
            lock (_recentLock)
            {
                _recent.Clear();
            }
            Say(line, "value");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reads a count from the number after the last underscore: "Mods_3" gives 3. "None", an empty
    /// string, or no parsable number gives 0.
    /// </summary>
    private static int ModCount(string state)
    {
        if (state.Length == 0 || string.Equals(state, "None", StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }
        int underscore = state.LastIndexOf('_');
        if (underscore < 0 || !int.TryParse(state.Substring(underscore + 1), out int count))
        {
            return 0;
        }
        return count;
    }

    private static bool IsDirectionalGainFocus(string s)
    {
        return string.Equals(s, "GainFocusAbove", StringComparison.Ordinal) || string.Equals(s, "GainFocusBelow", StringComparison.Ordinal);
    }

    /// <summary>
    /// Only remembers the element and time; PromoteDirectionalFocus decides later whether it
    /// becomes the focus.
    /// </summary>
    private void NoteDirectionalFocus(nint elem)
    {
        _dirFocusElem = elem;
        _dirFocusTick = Environment.TickCount;
        _dirFocusPending = true;
    }

    /// <summary>
    /// Turns a GainFocusAbove or GainFocusBelow into a focus announcement when no plain GainFocus
    /// followed it within DirectionalFocusMs. A pending focus, or a plain GainFocus at or after the
    /// directional one, takes precedence, and the directional one then expires.
    /// </summary>
    private void PromoteDirectionalFocus()
    {
        if (!_dirFocusPending)
        {
            return;
        }
        if (_focusPending || _focusTick - _dirFocusTick >= 0)
        {
            if (Environment.TickCount - _dirFocusTick >= DirectionalFocusMs)
            {
                _dirFocusPending = false;
            }
            return;
        }
        if (Environment.TickCount - _dirFocusTick < DirectionalFocusMs)
        {
            return;
        }
        _dirFocusPending = false;
        nint elem = _dirFocusElem;
        if (elem == IntPtr.Zero)
        {
            return;
        }
        _focusElem = elem;
        // Backdating by FocusQuiesceMs lets SpeakFocusedElement, called next in OnFrame, speak at
        // once.
        _focusTick = Environment.TickCount - FocusQuiesceMs;
        _focusBurstCount = 1;
        _focusPending = true;
    }

    /// <summary>
    /// For a fighter-select cell without its own text, speaks the fighter name shown in either
    /// player module, choosing the most recently painted of four possible labels. If it matches the
    /// last name spoken, "" is returned, so moving over it again stays silent. When a tower
    /// requires a different character, "locked" and the lock banner or requirement follow.
    /// </summary>
    private string FighterCellLine(string focusPath)
    {
        try
        {
            int markAt = focusPath.IndexOf(FighterCellMark, StringComparison.Ordinal);
            if (markAt < 0)
            {
                return "";
            }
            // Both marks begin with ".playerSelectGrid.", so adding PlayerModuleMark's length cuts
            // just after it, giving the grid prefix the modules hang from.
            string grid = focusPath.Substring(0, markAt + PlayerModuleMark.Length);
            Dictionary<string, TextElem> live = LiveTextUnder(grid);
            string fighter = "";
            long fighterSeq = long.MinValue;
            foreach (string module in new[] { "P1module.", "P2module." })
            {
                foreach (string leaf in new[] { "charNameState.nameText.textSize.Text", "charNameLeftGrid.textSize.Text" })
                {
                    if (!live.TryGetValue(grid + module + leaf, out TextElem te))
                    {
                        continue;
                    }
                    if (fighter.Length <= 0 || te.Seq > fighterSeq)
                    {
                        string name = TextProcessor.Clean(te.Text).Trim();
                        if (name.Length != 0)
                        {
                            fighter = name;
                            fighterSeq = te.Seq;
                        }
                    }
                }
            }
            if (fighter.Length == 0)
            {
                return "";
            }
            // The last fighter is remembered across screens, so the first cell after a return is
            // silent if it shows the same name.
            if (string.Equals(fighter, _lastFighterSpoken, StringComparison.OrdinalIgnoreCase))
            {
                return "";
            }
            _lastFighterSpoken = fighter;
            var parts = new List<string>(3) { fighter };
            string required = RequiredFighter(out string banner);
            if (required.Length > 0 && !string.Equals(required, fighter, StringComparison.OrdinalIgnoreCase))
            {
                parts.Add("locked");
                parts.Add(banner.Length > 0 ? banner : required + " required");
            }
            return string.Join(", ", parts);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Only consulted after tower info has been seen. Returns the first live required-character
    /// text under any OpponentsDifficultyCharacterMain state naming a character. When a lockInfo
    /// element is built on, its lock message goes into banner.
    /// </summary>
    private string RequiredFighter(out string banner)
    {
        banner = "";
        if (_towerInfoBase.Length == 0)
        {
            return "";
        }
        try
        {
            foreach (KeyValuePair<string, string> state in _stateByPath)
            {
                if (!state.Key.EndsWith(".OpponentsDifficultyCharacterMain", StringComparison.Ordinal)
                    || state.Value.IndexOf("Character", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                string character = TextProcessor.Clean(LookText(LiveTextUnder(state.Key + "."), state.Key + ".CharacterText.text")).Trim();
                if (character.Length == 0)
                {
                    continue;
                }
                foreach (KeyValuePair<string, string> lockState in _stateByPath)
                {
                    if (lockState.Key.EndsWith(".playerSelectGrid.lockInfo", StringComparison.Ordinal)
                        && string.Equals(lockState.Value, "BuildOn", StringComparison.OrdinalIgnoreCase))
                    {
                        Dictionary<string, TextElem> lockText = LiveTextUnder(lockState.Key + ".");
                        banner = TextProcessor.Clean(LookText(lockText, lockState.Key + ".lockMsg.Text")).Trim();
                        break;
                    }
                }
                return character;
            }
        }
        catch
        {
        }
        return "";
    }

    /// <summary>
    /// Arms the pre-match panel read. The stored base ends at the dot before PlayerPanelMain.
    /// </summary>
    private void NotePreMatchPanel(string fullPath)
    {
        if (fullPath.Length == 0)
        {
            return;
        }
        int markAt = fullPath.IndexOf(PreMatchMark, StringComparison.Ordinal);
        if (markAt < 0)
        {
            return;
        }
        _preMatchBase = fullPath.Substring(0, markAt + 1);
        _preMatchTick = Environment.TickCount;
        _preMatchPending = true;
    }

    /// <summary>
    /// After RewardQuiesceMs without new paints, reads player versus opponent, the opponent's
    /// modifiers with type, damage and description, the consumable count and recommendation, and
    /// the consumable callout. An identical line within 5 seconds is not repeated.
    /// </summary>
    private void SpeakPreMatchPanel()
    {
        if (!_preMatchPending)
        {
            return;
        }
        if (Environment.TickCount - _preMatchTick < RewardQuiesceMs)
        {
            return;
        }
        _preMatchPending = false;
        try
        {
            string panelBase = _preMatchBase;
            if (panelBase.Length == 0)
            {
                return;
            }
            Dictionary<string, TextElem> live = LiveTextUnder(panelBase);
            string consumables = panelBase + "PlayerPanelMain.PlayerPanel.ConsumablesMain";
            string modifiers = panelBase + "OpponentPanelMain.OpponentPanel.ModifiersMain";
            var parts = new List<string>(8);
            string player = TextProcessor.Clean(LookText(live, consumables + ".panelTop.nameContainer.bigName.text")).Trim();
            string opponent = TextProcessor.Clean(LookText(live, modifiers + ".nameContainer.bigName.text")).Trim();
            if (player.Length > 0 && opponent.Length > 0)
            {
                parts.Add(player + " versus " + opponent);
            }
            else if (player.Length > 0)
            {
                parts.Add(player);
            }
            else if (opponent.Length > 0)
            {
                parts.Add(opponent);
            }
            AddIfPresent(parts, LookText(live, modifiers + ".nameContainer.smallName.text"));

            _stateByPath.TryGetValue(modifiers, out string modifiersState);
            int modifierCount = ModCount(modifiersState ?? "");
            // With no count in the modifiers state, "no modifiers" is spoken and the item loop
            // does not run.
            if (modifierCount == 0)
            {
                parts.Add("no modifiers");
            }
            for (int i = 0; i < modifierCount && i < 8; i++)
            {
                string item = modifiers + ".ModifierItem_" + i.ToString() + ".";
                string name = TextProcessor.Clean(LookText(live, item + "ModifierItemName.text")).Trim();
                string type = TextProcessor.Clean(LookText(live, item + "modType.modTypeText.text")).Trim();
                string damage = TextProcessor.Clean(LookText(live, item + "modType.modDmg.text")).Trim();
                string description = TextProcessor.Clean(LookText(live, item + "ModifierItemDescription.text")).Trim();
                var bits = new List<string>(3);
                if (name.Length > 0)
                {
                    bits.Add(name);
                }
                if (type.Length > 0)
                {
                    bits.Add(damage.Length > 0 ? type + " " + damage : type);
                }
                if (description.Length > 0)
                {
                    bits.Add(description);
                }
                if (bits.Count > 0)
                {
                    parts.Add(string.Join(" ", bits));
                }
            }

            // The consumable count is spoken only when a state for the panel was recorded.
            if (_stateByPath.TryGetValue(consumables, out string consumablesState))
            {
                int count = ModCount(consumablesState);
                parts.Add(count == 1 ? "1 konsumable equipped" : count == 0 ? "no konsumables equipped" : count.ToString() + " konsumables equipped");
            }
            if (_stateByPath.TryGetValue(consumables + ".panelTop", out string panelTop)
                && string.Equals(panelTop, "RecommendationOn", StringComparison.OrdinalIgnoreCase))
            {
                string owned = TextProcessor.Clean(LookText(live, consumables + ".panelTop.RecommendedMain.RecommendedItem_0.RecommendedItemCount.text")).Trim();
                // Counts are shown like "x3", and the leading x is removed. Example: "x0" reads as
                // "none owned".
                if (owned.StartsWith("x", StringComparison.OrdinalIgnoreCase))
                {
                    owned = owned.Substring(1).Trim();
                }
                parts.Add(owned.Length == 0 ? "recommended konsumable"
                    : owned == "0" ? "recommended konsumable, none owned"
                    : "recommended konsumable, " + owned + " owned");
            }
            string callout = TranslateGlyphs(TextProcessor.Clean(LookText(live, consumables + ".panelTop.ConsumableCallout.text"))).Trim();
            if (callout.Length > 0)
            {
                parts.Add(callout);
            }
            if (parts.Count == 0)
            {
                return;
            }
            string line = string.Join(", ", parts);
            int now = Environment.TickCount;
            if (line == _preMatchSpoken && now - _preMatchSpokenTick < 5000)
            {
                return;
            }
            _preMatchSpoken = line;
            _preMatchSpokenTick = now;
            _lastFocusSpokeTick = now;
            lock (_recentLock)
            {
                _recent.Clear();
            }
            Say(line, "value");
        }
        catch
        {
        }
    }

    private static bool IsInventoryRow(string focusPath)
    {
        return focusPath.IndexOf(InvRecommendedMark, StringComparison.Ordinal) >= 0
            || focusPath.IndexOf(InvGridMark, StringComparison.Ordinal) >= 0;
    }

    /// <summary>
    /// Reads the inventory preview for the row stored by SpeakFocusedElement, once
    /// InventoryPreviewMs has passed. The screen's mode state decides between available and view
    /// only. Item position is counted from InventoryItemCount states for indices 0 to 63, and
    /// prompts are appended. In view-only mode with no prompts, a fixed note on what the screen is
    /// for is added.
    /// </summary>
    private void SpeakInventoryItem()
    {
        if (!_inventoryPending)
        {
            return;
        }
        if (Environment.TickCount - _inventoryTick < InventoryPreviewMs)
        {
            return;
        }
        _inventoryPending = false;
        try
        {
            string row = _inventoryPath;
            bool recommended = row.IndexOf(InvRecommendedMark, StringComparison.Ordinal) >= 0;
            int markAt = recommended
                ? row.IndexOf(InvRecommendedMark, StringComparison.Ordinal)
                : row.IndexOf(InvGridMark, StringComparison.Ordinal);
            if (markAt < 0)
            {
                return;
            }
            // The screen prefix keeps its trailing dot; the mode state is keyed by the same path
            // without it.
            string screen = row.Substring(0, markAt + 1);
            Dictionary<string, TextElem> live = LiveTextUnder(screen);
            string preview = screen + "InventoryPreview.";
            _stateByPath.TryGetValue(screen.Substring(0, screen.Length - 1), out string mode);
            // An unknown mode counts as usable; only a recorded mode other than UseConsumables
            // makes the screen view only.
            bool viewOnly = mode != null && !string.Equals(mode, "UseConsumables", StringComparison.OrdinalIgnoreCase);
            var parts = new List<string>(6);
            string name = TextProcessor.Clean(LookText(live, preview + "PreviewItemName.text")).Trim();
            if (name.Length > 0)
            {
                parts.Add(name);
            }
            if (recommended)
            {
                parts.Add("recommended");
            }

            string itemPrefix = row.Substring(0, markAt + (recommended ? InvRecommendedMark : InvGridMark).Length);
            int items = 0;
            for (int i = 0; i < 64; i++)
            {
                if (_stateByPath.ContainsKey(itemPrefix + i.ToString() + ".InventoryItemCount"))
                {
                    items++;
                }
            }
            // The row index is the digits after the mark, so "Item_0" is spoken as item 1.
            if (items > 1 && int.TryParse(row.Substring(itemPrefix.Length), out int index))
            {
                parts.Add("item " + (index + 1).ToString() + " of " + items.ToString());
            }

            // A Locked count state adds the locked reason; any other recorded count state adds the
            // availability word.
            if (_stateByPath.TryGetValue(row + ".InventoryItemCount", out string countState)
                && string.Equals(countState, "Locked", StringComparison.OrdinalIgnoreCase))
            {
                string reason = TextProcessor.Clean(LookText(live, screen + "InventoryLockedReason.InventoryLockedReasonText.text")).Trim();
                parts.Add(reason.Length > 0 ? reason : "not available");
            }
            else if (countState != null)
            {
                parts.Add(viewOnly ? "view only" : "available");
            }

            // The preview's count is preferred; the row's own count text is the fallback.
            string owned = TextProcessor.Clean(LookText(live, preview + "PreviewItemCount.text")).Trim();
            if (owned.Length == 0)
            {
                owned = TextProcessor.Clean(LookText(live, row + ".InventoryItemCount.ItemCountText.text")).Trim();
            }
            if (owned.StartsWith("x", StringComparison.OrdinalIgnoreCase))
            {
                owned = owned.Substring(1).Trim();
            }
            if (owned.Length > 0)
            {
                parts.Add(owned == "1" ? "1 owned" : owned + " owned");
            }
            string modType = TextProcessor.Clean(LookText(live, preview + "PreviewModType.modTypeText.text")).Trim();
            string modDamage = TextProcessor.Clean(LookText(live, preview + "PreviewModType.modDmg.text")).Trim();
            if (modType.Length > 0)
            {
                parts.Add(modDamage.Length > 0 ? modType + " " + modDamage : modType);
            }
            string description = TextProcessor.Clean(LookText(live, preview + "PreviewItemDescription.text")).Trim();
            if (description.Length > 0)
            {
                parts.Add(description);
            }

            int beforePrompts = parts.Count;
            foreach (string leaf in new[] { "InventorySecondaryPrompts.text", "InventoryPrimaryPrompts.text" })
            {
                string prompts = TranslateGlyphs(TextProcessor.Clean(LookText(live, screen + leaf))).Trim();
                // Prompts separated by double spaces are spoken as a comma list.
                while (prompts.Contains("  ", StringComparison.Ordinal))
                {
                    prompts = prompts.Replace("  ", ", ");
                }
                if (prompts.Length > 0)
                {
                    parts.Add(prompts);
                }
            }
            if (viewOnly && parts.Count == beforePrompts)
            {
                parts.Add(string.Equals(mode, "SelectPortalKey", StringComparison.OrdinalIgnoreCase)
                    ? "choosing a tower key"
                    : "inventory, konsumables cannot be equipped from here");
            }
            if (parts.Count == 0)
            {
                return;
            }
            _lastFocusSpokeTick = Environment.TickCount;
            lock (_recentLock)
            {
                _recent.Clear();
            }
            Say(string.Join(", ", parts), "focus");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Text before the first dot, or the whole string when there is no dot or it starts with one.
    /// </summary>
    private static string FirstSentence(string s)
    {
        int dot = s.IndexOf('.');
        return dot > 0 ? s.Substring(0, dot).Trim() : s;
    }

    /// <summary>
    /// When a focused text equals the pause panel title, speaks each player's name and equipped
    /// abilities with inputs, plus empty-slot counts. A slot with a description but no name
    /// contributes the description's first sentence. A player without a name, or with nothing
    /// beyond it, is left out. Players are joined with ". ".
    /// </summary>
    private string VariationsPanel(List<TextElem> found)
    {
        try
        {
            string title = LiveTextAt("_root.base.Title.Text").Trim();
            if (title.Length == 0)
            {
                return "";
            }
            bool onTitle = false;
            foreach (TextElem te in found)
            {
                if (string.Equals(TextProcessor.Clean(te.Text).Trim(), title, StringComparison.OrdinalIgnoreCase))
                {
                    onTitle = true;
                    break;
                }
            }
            if (!onTitle)
            {
                return "";
            }
            Dictionary<string, TextElem> live = LiveTextUnder(PausePanelRoot);
            var players = new List<string>(2);
            for (int player = 1; player <= 2; player++)
            {
                string panel = "_root.base.P" + player.ToString() + "_Panel.";
                var parts = new List<string>(4);
                string name = TextProcessor.Clean(LookText(live, "_root.base.P" + player.ToString() + "_Name.Text")).Trim();
                if (name.Length == 0)
                {
                    continue;
                }
                parts.Add(name);
                int empty = 0;
                for (int slot = 0; slot < AbilitySlotCount; slot++)
                {
                    string ability = panel + "ability" + slot.ToString() + ".";
                    string abilityName = TextProcessor.Clean(LookText(live, ability + "abilityName.Text")).Trim();
                    string abilityDesc = TextProcessor.Clean(LookText(live, ability + "abilityDesc.Text")).Trim();
                    // "None" counts as no name, so such a slot is empty unless it has a
                    // description.
                    bool named = abilityName.Length > 0 && !abilityName.Equals("None", StringComparison.OrdinalIgnoreCase);
                    if (!named && abilityDesc.Length == 0)
                    {
                        empty++;
                    }
                    else if (named)
                    {
                        string inputs = TranslateGlyphs(LookText(live, ability + "abilityInputs.Text")).Trim();
                        parts.Add(inputs.Length > 0 ? abilityName + " " + inputs : abilityName);
                    }
                    else
                    {
                        parts.Add(FirstSentence(abilityDesc));
                    }
                }
                if (empty == AbilitySlotCount)
                {
                    parts.Add("no abilities equipped");
                }
                else if (empty == 1)
                {
                    parts.Add("1 empty slot");
                }
                else if (empty > 1)
                {
                    parts.Add(empty.ToString() + " empty slots");
                }
                if (parts.Count > 1)
                {
                    players.Add(string.Join(", ", parts));
                }
            }
            return players.Count == 0 ? "" : string.Join(". ", players);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Listens to tracked states for end-of-match events. A state ending in BuildOn records the
    /// finisher kind from a direct child of the finish root, the friendship root, or a win graphic
    /// other than "win". A wins text arms the result, and DeltaAppear under a wallet arms the
    /// reward delta.
    /// </summary>
    private void NoteEndOfMatchState(string path, string state)
    {
        if (path.Length == 0)
        {
            return;
        }
        if (state.EndsWith("BuildOn", StringComparison.Ordinal))
        {
            // Only a direct child counts, e.g. "_root.finishHimMasked.brutality" gives
            // "brutality".
            if (path.StartsWith(FinishRoot, StringComparison.Ordinal) && path.IndexOf('.', FinishRoot.Length) < 0)
            {
                _finisherKind = path.Substring(FinishRoot.Length);
                _finisherTick = Environment.TickCount;
            }
            else if (string.Equals(path, FriendshipRoot, StringComparison.Ordinal))
            {
                _finisherKind = "friendship";
                _finisherTick = Environment.TickCount;
            }
            else
            {
                int markAt = path.IndexOf(WinGraphicMark, StringComparison.Ordinal);
                if (markAt >= 0)
                {
                    string kind = path.Substring(markAt + WinGraphicMark.Length);
                    if (kind.Length > 0 && kind.IndexOf('.') < 0 && !string.Equals(kind, "win", StringComparison.OrdinalIgnoreCase))
                    {
                        _finisherKind = kind;
                        _finisherTick = Environment.TickCount;
                    }
                }
            }
        }
        // && binds before ||: a path ending in WinsTextLeaf arms the result on any tracked state,
        // while one ending in VictoryWins arms it only on BuildOn.
        if (path.EndsWith(WinsTextLeaf, StringComparison.Ordinal) || path.EndsWith(VictoryWins, StringComparison.Ordinal) && state == "BuildOn")
        {
            _matchResultPath = path;
            _matchResultTick = Environment.TickCount;
            _matchResultPending = true;
        }
        if (state == "DeltaAppear")
        {
            int walletAt = path.IndexOf(WalletMark, StringComparison.Ordinal);
            if (walletAt >= 0)
            {
                _rewardBase = path.Substring(0, walletAt + WalletMark.Length);
                _rewardTick = Environment.TickCount;
                _rewardPending = true;
            }
        }
    }

    /// <summary>
    /// Speaks the match result FocusQuiesceMs after it is armed, trying three text locations in
    /// turn. It is prefixed with the finisher kind when one landed within FinisherWindowMs,
    /// capitalised so that "brutality" becomes "Brutality".
    /// </summary>
    private void SpeakMatchResult()
    {
        if (!_matchResultPending)
        {
            return;
        }
        if (Environment.TickCount - _matchResultTick < FocusQuiesceMs)
        {
            return;
        }
        _matchResultPending = false;
        string path = _matchResultPath;
        string result = LiveTextAt(path + ".winsCenterText.Text");
        if (result.Length == 0)
        {
            result = LiveTextAt(path + ".titleText.text");
        }
        if (result.Length == 0)
        {
            result = LiveTextAt("_root.VictoryVis.endUI.wins.titleText.text");
        }
        if (result.Length == 0)
        {
            return;
        }
        var parts = new List<string>(2);
        string finisher = _finisherKind;
        if (finisher.Length > 0 && Environment.TickCount - _finisherTick < FinisherWindowMs)
        {
            parts.Add(char.ToUpperInvariant(finisher[0]) + finisher.Substring(1).ToLowerInvariant());
        }
        parts.Add(TextProcessor.Clean(result));
        _lastFocusSpokeTick = Environment.TickCount;
        lock (_recentLock)
        {
            _recent.Clear();
        }
        Say(string.Join(", ", parts), "value");
    }

    /// <summary>
    /// After RewardQuiesceMs, speaks the wallet's non-zero currency deltas together with the reward
    /// title. WalletOrder currencies come first, then any other direct child with a Delta. Example:
    /// "+250" under Koins becomes "plus 250 koins".
    /// </summary>
    private void SpeakRewardDelta()
    {
        if (!_rewardPending)
        {
            return;
        }
        if (Environment.TickCount - _rewardTick < RewardQuiesceMs)
        {
            return;
        }
        _rewardPending = false;
        string wallet = _rewardBase;
        if (wallet.Length == 0)
        {
            return;
        }
        Dictionary<string, TextElem> live = LiveTextUnder(wallet);
        var currencies = new List<string>(4);
        foreach (string currency in WalletOrder)
        {
            if (live.ContainsKey(wallet + currency + ".Delta.plusText"))
            {
                currencies.Add(currency);
            }
        }
        foreach (KeyValuePair<string, TextElem> entry in live)
        {
            if (!entry.Key.EndsWith(".Delta.plusText", StringComparison.Ordinal))
            {
                continue;
            }
            // The segment between the wallet prefix and ".Delta.plusText". Names containing a dot
            // are deeper elements and are skipped.
            string currency = entry.Key.Substring(wallet.Length, entry.Key.Length - wallet.Length - ".Delta.plusText".Length);
            if (currency.IndexOf('.') < 0 && !currencies.Contains(currency))
            {
                currencies.Add(currency);
            }
        }
        var deltas = new List<string>(4);
        foreach (string currency in currencies)
        {
            string delta = TextProcessor.Clean(LookText(live, wallet + currency + ".Delta.plusText")).Trim();
            // Empty and "+0" deltas are left out; if none remain, nothing is spoken.
            if (delta.Length != 0 && delta != "+0")
            {
                deltas.Add(delta.Replace("+", "plus ", StringComparison.Ordinal) + " " + CurrencyName(currency));
            }
        }
        if (deltas.Count == 0)
        {
            return;
        }
        var parts = new List<string>(deltas.Count + 1);
        string title = TextProcessor.Clean(LookText(live, wallet + "RewardTitle.Text")).Trim();
        if (title.Length > 0)
        {
            parts.Add(title);
        }
        parts.AddRange(deltas);
        _lastFocusSpokeTick = Environment.TickCount;
        lock (_recentLock)
        {
            _recent.Clear();
        }
        Say(string.Join(", ", parts), "value");
    }

    /// <summary>
    /// Chunks are spoken as hearts; unknown currency segments are lower-cased.
    /// </summary>
    private static string CurrencyName(string segment)
    {
        switch (segment)
        {
            case "Koins":
                return "koins";
            case "Souls":
                return "souls";
            case "Chunks":
                return "hearts";
            default:
                return segment.ToLowerInvariant();
        }
    }

    /// <summary>
    /// Parses the first run of digits: "3/20 Tagged" gives 3, and no digits gives -1.
    /// </summary>
    private static int CountIn(string s)
    {
        for (int i = 0; i < s.Length; i++)
        {
            if (!char.IsDigit(s[i]))
            {
                continue;
            }
            int end = i;
            while (end < s.Length && char.IsDigit(s[end]))
            {
                end++;
            }
            return int.TryParse(s.Substring(i, end - i), out int count) ? count : -1;
        }
        return -1;
    }

    /// <summary>
    /// Text of the newest element at exactly this full path, or "" when there is none or its
    /// pointer no longer holds that path. A dead newest entry is not replaced by an older one.
    /// </summary>
    private string LiveTextAt(string fullPath)
    {
        TextElem newest = null;
        nint newestPtr = IntPtr.Zero;
        foreach (KeyValuePair<nint, TextElem> entry in _textByElem)
        {
            TextElem te = entry.Value;
            if (string.Equals(te.FullPath, fullPath, StringComparison.Ordinal))
            {
                if (newest == null || te.Seq > newest.Seq)
                {
                    newest = te;
                    newestPtr = entry.Key;
                }
            }
        }
        if (newest == null || !StillLive(newestPtr, newest))
        {
            return "";
        }
        return newest.Text;
    }

    /// <summary>
    /// Speaks an empty augment tile as the newest category and sort texts on the augment screen,
    /// followed by "empty".
    /// </summary>
    private void SpeakEmptyAugmentTile()
    {
        string category = "";
        string sort = "";
        long categorySeq = 0;
        long sortSeq = 0;
        foreach (KeyValuePair<nint, TextElem> entry in _textByElem)
        {
            TextElem te = entry.Value;
            if (te.FullPath.IndexOf(".Augments.AugmentManagement.", StringComparison.Ordinal) < 0)
            {
                continue;
            }
            if (te.FullPath.EndsWith("CategoryVis.titleText", StringComparison.Ordinal) && te.Seq > categorySeq)
            {
                category = te.Text;
                categorySeq = te.Seq;
            }
            else if (te.FullPath.EndsWith("SortVis.typeText", StringComparison.Ordinal) && te.Seq > sortSeq)
            {
                sort = te.Text;
                sortSeq = te.Seq;
            }
        }
        var parts = new List<string>(3);
        if (category.Length > 0)
        {
            parts.Add(category);
        }
        if (sort.Length > 0)
        {
            parts.Add(sort);
        }
        // "empty" is always spoken, even when neither category nor sort text was found.
        parts.Add("empty");
        _lastFocusSpokeTick = Environment.TickCount;
        lock (_recentLock)
        {
            _recent.Clear();
        }
        Say(string.Join(", ", parts), "focus");
    }

    /// <summary>
    /// True only for a recorded "On", compared case-insensitively.
    /// </summary>
    private bool StateIsOn(string path)
    {
        return _stateByPath.TryGetValue(path, out string state) && string.Equals(state, "On", StringComparison.OrdinalIgnoreCase);
    }

    private static string Look(Dictionary<string, string> map, string key)
    {
        return map.TryGetValue(key, out string value) ? value : "";
    }

    /// <summary>
    /// Newest live text per full path for the detail panels, i.e. paths containing TabsContainer;
    /// used by the gear and ability extras.
    /// </summary>
    private Dictionary<string, string> LivePanelText()
    {
        var seqByPath = new Dictionary<string, long>(StringComparer.Ordinal);
        var textByPath = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (KeyValuePair<nint, TextElem> entry in _textByElem)
        {
            TextElem te = entry.Value;
            if (te.FullPath.Length == 0 || te.FullPath.IndexOf(DetailPanelMark, StringComparison.Ordinal) < 0)
            {
                continue;
            }
            if (!seqByPath.TryGetValue(te.FullPath, out long seq) || seq < te.Seq)
            {
                if (StillLive(entry.Key, te))
                {
                    seqByPath[te.FullPath] = te.Seq;
                    textByPath[te.FullPath] = te.Text;
                }
            }
        }
        return textByPath;
    }

    /// <summary>
    /// Counts non-noise writes in fixed windows of RebuildWindowMs, both globally and per
    /// container. The twentieth write within a window stamps the rebuild time, and each later write
    /// in that window stamps it again. Example: 25 writes inside 60 ms mark a rebuild at the time
    /// of the last one.
    /// </summary>
    private void NoteRebuild(string path, string fullPath)
    {
        if (IsNoise(path))
        {
            return;
        }
        int now = Environment.TickCount;
        if (now - _rebuildWindowStart > RebuildWindowMs)
        {
            _rebuildWindowStart = now;
            _rebuildWindowCount = 0;
        }
        if (++_rebuildWindowCount >= RebuildWrites)
        {
            _lastRebuildTick = now;
        }
        // Writes without an indexed segment have no container and count only toward the global
        // window.
        string container = ContainerOf(fullPath);
        if (container.Length == 0)
        {
            return;
        }
        RebuildWindow window = _rebuildWindows.GetOrAdd(container, _ => new RebuildWindow());
        lock (window)
        {
            if (now - window.Start > RebuildWindowMs)
            {
                window.Start = now;
                window.Count = 0;
            }
            if (++window.Count >= RebuildWrites)
            {
                window.LastRebuild = now;
            }
        }
        // Crude cap: all container windows are dropped once there are more than 512.
        if (_rebuildWindows.Count > 512)
        {
            _rebuildWindows.Clear();
        }
    }

    /// <summary>
    /// Returns the path above the first indexed segment: "_root.Menu.List.Item_4.Label.text" gives
    /// "_root.Menu.List". A path whose first segment is indexed, or that has no indexed segment,
    /// gives "".
    /// </summary>
    private static string ContainerOf(string fullPath)
    {
        if (fullPath.Length == 0)
        {
            return "";
        }
        int segmentStart = 0;
        for (int i = 0; i <= fullPath.Length; i++)
        {
            if (i != fullPath.Length && fullPath[i] != '.')
            {
                continue;
            }
            if (IsIndexedSegment(fullPath.Substring(0, i)))
            {
                return segmentStart != 0 ? fullPath.Substring(0, segmentStart - 1) : "";
            }
            segmentStart = i + 1;
        }
        return "";
    }

    /// <summary>
    /// Rebuild time for the container, or the global one when the container is unknown; 0 means
    /// none has been seen.
    /// </summary>
    private int RebuildBoundary(string container)
    {
        if (container.Length > 0 && _rebuildWindows.TryGetValue(container, out RebuildWindow window))
        {
            return window.LastRebuild;
        }
        return _lastRebuildTick;
    }

    /// <summary>
    /// Dump-only diagnostic: climbs to the row the way CollectFocusText does, then lists up to
    /// eight texts under it with the filter that rejects each. "(kept?)" marks a text that no
    /// filter rejects.
    /// </summary>
    private void NoteFilteredUnder(string focusPath)
    {
        if (!Dump.Enabled || focusPath.Length == 0)
        {
            return;
        }
        string row = focusPath;
        for (int level = 0; level < FocusClimbLevels && !IsIndexedSegment(row); level++)
        {
            int dot = row.LastIndexOf('.');
            if (dot <= 0)
            {
                break;
            }
            row = row.Substring(0, dot);
        }
        string prefix = row + ".";
        var rejected = new List<string>();
        foreach (KeyValuePair<nint, TextElem> entry in _textByElem)
        {
            TextElem te = entry.Value;
            if (te.FullPath.Length == 0 || !te.FullPath.StartsWith(prefix, StringComparison.Ordinal))
            {
                continue;
            }
            string reason = IsNoise(te.Path) ? "noise"
                : IsTimerPath(te.Path) ? "timer"
                : IsHiddenByState(te.FullPath, row) ? "hidden-state"
                : !StillLive(entry.Key, te) ? "dead-pointer"
                : "(kept?)";
            rejected.Add($"{reason}: {te.FullPath}={te.Text}");
            if (rejected.Count >= 8)
            {
                break;
            }
        }
        Dump.Note(rejected.Count == 0
            ? "  FOCUS-EMPTY under " + row + " — no text elements exist there at all"
            : $"  FOCUS-FILTERED under {row} — {rejected.Count} candidate(s) rejected: " + string.Join(" | ", rejected));
    }

    /// <summary>
    /// Dump-only: logs the six most recently painted non-noise texts anywhere, to show what the
    /// focus missed.
    /// </summary>
    private void NoteNearbyText(string focusPath)
    {
        if (!Dump.Enabled)
        {
            return;
        }
        var candidates = new List<TextElem>();
        foreach (KeyValuePair<nint, TextElem> entry in _textByElem)
        {
            TextElem te = entry.Value;
            if (!IsTimerPath(te.Path) && !IsNoise(te.Path))
            {
                candidates.Add(te);
            }
        }
        candidates.Sort((x, y) => y.Seq.CompareTo(x.Seq));
        int take = Math.Min(6, candidates.Count);
        var lines = new List<string>(take);
        for (int i = 0; i < take; i++)
        {
            lines.Add((candidates[i].FullPath.Length > 0 ? candidates[i].FullPath : "?" + candidates[i].Path) + "=" + candidates[i].Text);
        }
        Dump.Note("  FOCUS-MISS under " + focusPath + " — freshest text: " + string.Join(" | ", lines));
    }

    /// <summary>
    /// True only when an ancestor between focusPath and the text is in state Unlocked and its
    /// direct child on the text's path is a segment named "locked", compared case-insensitively.
    /// Ancestors in HiddenStates are logged to the dump but hide nothing.
    /// </summary>
    private bool IsHiddenByState(string fullPath, string focusPath)
    {
        if (fullPath.Length <= focusPath.Length + 1)
        {
            return false;
        }
        if (!fullPath.StartsWith(focusPath, StringComparison.Ordinal))
        {
            return false;
        }
        for (int i = focusPath.Length; i < fullPath.Length; i++)
        {
            if (fullPath[i] != '.')
            {
                continue;
            }
            string ancestor = fullPath.Substring(0, i);
            if (!_stateByPath.TryGetValue(ancestor, out string state))
            {
                continue;
            }
            if (HiddenStates.Contains(state) && Dump.Enabled)
            {
                Dump.Pair("HIDDEN?", ancestor + " => " + fullPath, state);
            }
            if (state == StateUnlocked)
            {
                int childStart = i + 1;
                int childEnd = fullPath.IndexOf('.', childStart);
                if (childEnd < 0)
                {
                    childEnd = fullPath.Length;
                }
                if (string.Compare(fullPath, childStart, "locked", 0, childEnd - childStart, StringComparison.OrdinalIgnoreCase) == 0
                    && childEnd - childStart == "locked".Length)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Text with no captured full path is trusted. Otherwise the element's path is re-read; on a
    /// mismatch, its record is removed from _textByElem, so every reader that checks liveness also
    /// prunes.
    /// </summary>
    private bool StillLive(nint ptr, TextElem te)
    {
        if (te.FullPath.Length == 0)
        {
            return true;
        }
        if (ReadElemPath(ptr) == te.FullPath)
        {
            return true;
        }
        _textByElem.TryRemove(ptr, out _);
        return false;
    }

    /// <summary>
    /// Filters focus hits when there are at least two. If the row's container was rebuilt, texts
    /// painted before the rebuild minus RebuildGraceMs are dropped, row labels excepted, unless
    /// that would drop everything. Then the newest entry per full path is kept, and pathless
    /// entries are appended.
    /// </summary>
    private List<TextElem> DropBleed(List<TextElem> hits, string rowPath)
    {
        if (hits.Count < 2)
        {
            return hits;
        }
        int rebuild = RebuildBoundary(ContainerOf(rowPath));
        List<TextElem> kept = hits;
        if (rebuild != 0)
        {
            int boundary = rebuild - RebuildGraceMs;
            List<TextElem> fresh = hits.FindAll(t => IsRowLabel(t.Path) || t.Tick - boundary >= 0);
            if (fresh.Count > 0)
            {
                kept = fresh;
            }
        }
        if (kept.Count < 2)
        {
            return kept;
        }
        // Duplicates at one full path come from reused or replaced elements; the highest Seq wins.
        var newestByPath = new Dictionary<string, TextElem>(StringComparer.Ordinal);
        var pathless = new List<TextElem>();
        foreach (TextElem te in kept)
        {
            if (te.FullPath.Length == 0)
            {
                pathless.Add(te);
            }
            else if (!newestByPath.TryGetValue(te.FullPath, out TextElem existing) || te.Seq > existing.Seq)
            {
                newestByPath[te.FullPath] = te;
            }
        }
        var result = new List<TextElem>(newestByPath.Values);
        result.AddRange(pathless);
        return result;
    }

    /// <summary>
    /// Fallback announcer for writes no targeted handler claimed. Within FocusOwnsScreenMs of a
    /// targeted line, the queue is discarded. Otherwise it waits QuiesceMs after the last write,
    /// then speaks distinct texts up to a limit: 12 with quest lines, 6 for a load, 8 otherwise.
    /// Writes repeated ListWrites times by path or shape, volatile clock text and noise are
    /// skipped; quest lines bypass the repeat test.
    /// </summary>
    private void SpeakQuiescedBurst()
    {
        if (Environment.TickCount - _lastFocusSpokeTick < FocusOwnsScreenMs)
        {
            lock (_recentLock)
            {
                _recent.Clear();
            }
            return;
        }
        List<(string Path, string Text)> burst;
        lock (_recentLock)
        {
            if (_recent.Count == 0)
            {
                return;
            }
            // Checked under the lock, so no write can slip in between the quiet test and taking
            // the queue.
            if (Environment.TickCount - _lastWriteTick < QuiesceMs)
            {
                return;
            }
            burst = new List<(string Path, string Text)>(_recent);
            _recent.Clear();
        }

        int updated = 0;
        int fresh = 0;
        foreach (var write in burst)
        {
            if (_knownPaths.TryAdd(write.Path, 0))
            {
                fresh++;
            }
            else
            {
                updated++;
            }
        }
        // More first-time paths than known ones suggests a new screen was loaded rather than a
        // move within one.
        bool isLoad = fresh > updated;

        var perPath = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var write in burst)
        {
            perPath[write.Path] = perPath.TryGetValue(write.Path, out int n) ? n + 1 : 1;
        }
        var perShape = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var write in burst)
        {
            string shape = PathShape(write.Path);
            perShape[shape] = perShape.TryGetValue(shape, out int n) ? n + 1 : 1;
        }

        var parts = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool hasQuest = false;
        foreach (var write in burst)
        {
            if (IsQuestLine(write.Path))
            {
                hasQuest = true;
                break;
            }
        }
        int limit = hasQuest ? 12 : isLoad ? 6 : 8;
        foreach (var (path, text) in burst)
        {
            if (parts.Count >= limit)
            {
                break;
            }
            // && binds first, so quest lines pass the repeat test unconditionally. Example: rows
            // Item_0 to Item_4, each painted once, share the shape "Item_#.text" with a count of 5
            // and are all skipped as a list fill.
            if (IsQuestLine(path) || perPath[path] < ListWrites && perShape[PathShape(path)] < ListWrites)
            {
                if (!IsVolatile(path, text) && !IsNoise(path))
                {
                    AddSpoken(parts, seen, text);
                }
            }
        }
        if (parts.Count == 0)
        {
            return;
        }
        string line = string.Join(", ", parts);
        if (Dump.Enabled)
        {
            var lines = new List<string>();
            var listed = new HashSet<string>(StringComparer.Ordinal);
            foreach (var (path, text) in burst)
            {
                if (!listed.Add(path))
                {
                    continue;
                }
                string times = perPath[path] > 1 ? $"x{perPath[path]}" : "";
                lines.Add(path + times + "=" + text);
            }
            Dump.Note($"BURST ({(isLoad ? "load" : "move")} fresh={fresh} upd={updated}): " + string.Join(" | ", lines));
        }
        Say(line, isLoad ? "load" : "move");
    }

    /// <summary>
    /// Final gate to speech. Lines over MaxSpokenChars are cut at the last ", " before the limit
    /// when it lies past 40 characters, otherwise at the limit. Generic kinds that repeat the last
    /// line within RepeatSuppressMs are dropped; focus, value, qte and quest lines always speak.
    /// </summary>
    private void Say(string line, string kind)
    {
        if (line.Length > MaxSpokenChars)
        {
            int cut = line.LastIndexOf(", ", MaxSpokenChars, StringComparison.Ordinal);
            line = line.Substring(0, cut > 40 ? cut : MaxSpokenChars);
        }
        int now = Environment.TickCount;
        bool alwaysSpeak = kind == "focus" || kind == "value" || kind == "qte" || kind == "quest";
        if (!alwaysSpeak && line == _lastSpoken && now - _lastSpokenTick < RepeatSuppressMs)
        {
            return;
        }
        _lastSpoken = line;
        _lastSpokenTick = now;
        Dump.Note("SPEAK (" + kind + "): " + line);
        Interlocked.Increment(ref _spokenCount);
        // When SpeechManager.Instance is null nothing is spoken, but the last line, counters and
        // dump have already been updated.
        SpeechManager.Instance?.Speak(line, true);
    }

    /// <summary>
    /// Matches paths such as "quest3.summary.text": they start with "quest" followed by a digit and
    /// contain ".summary.".
    /// </summary>
    private static bool IsQuestLine(string path)
    {
        return path.Length > 5 && path.StartsWith("quest", StringComparison.OrdinalIgnoreCase)
            && char.IsDigit(path[5]) && path.IndexOf(".summary.", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// True when the last segment ends in digits but is not digits only: "Item_4" and "Cell_12"
    /// qualify, "Item" and "42" do not.
    /// </summary>
    private static bool IsIndexedSegment(string path)
    {
        int segmentStart = path.LastIndexOf('.') + 1;
        int end = path.Length;
        while (end > segmentStart && char.IsDigit(path[end - 1]))
        {
            end--;
        }
        return end != path.Length && end != segmentStart;
    }

    /// <summary>
    /// Replaces each run of digits with '#', so "List.Item_12.text" becomes "List.Item_#.text". A
    /// path without digits is returned as is, with no allocation.
    /// </summary>
    private static string PathShape(string path)
    {
        StringBuilder shaped = null;
        for (int i = 0; i < path.Length; i++)
        {
            if (!char.IsDigit(path[i]))
            {
                shaped?.Append(path[i]);
                continue;
            }
            if (shaped == null)
            {
                shaped = new StringBuilder(path.Length).Append(path, 0, i);
            }
            shaped.Append('#');
            while (i + 1 < path.Length && char.IsDigit(path[i + 1]))
            {
                i++;
            }
        }
        return shaped != null ? shaped.ToString() : path;
    }

    /// <summary>
    /// Krypt coordinate labels change constantly and are read only by the beacon.
    /// </summary>
    private static bool IsKryptTelemetryPath(string path)
    {
        return path.IndexOf("KryptCoordinates", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Case-insensitive markers for clock-like paths that are never spoken as focus text or in
    /// bursts.
    /// </summary>
    private static bool IsTimerPath(string path)
    {
        return IsKryptTelemetryPath(path)
            || path.IndexOf("timer", StringComparison.OrdinalIgnoreCase) >= 0
            || path.IndexOf("countdown", StringComparison.OrdinalIgnoreCase) >= 0
            || path.IndexOf("timeToMatch", StringComparison.OrdinalIgnoreCase) >= 0
            || path.IndexOf("timeLeft", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// True for short digit text with a clock separator or unit letter and nothing else, such as
    /// "12:34" or "3d 4h", at most 12 characters long. "Round 1" is false.
    /// </summary>
    private static bool LooksLikeTicker(string text)
    {
        int digits = 0;
        int other = 0;
        bool separator = false;
        foreach (char ch in text)
        {
            if (char.IsDigit(ch))
            {
                digits++;
            }
            else if (ch == ':')
            {
                separator = true;
            }
            else if (ch != '.' && ch != ' ' && ch != ',')
            {
                if ("dhmsDHMS".IndexOf(ch) >= 0)
                {
                    separator = true;
                }
                else
                {
                    other++;
                }
            }
        }
        return other == 0 && digits > 0 && separator && text.Length <= 12;
    }

    private static bool IsVolatile(string path, string text)
    {
        return IsTimerPath(path) || LooksLikeTicker(text);
    }

    /// <summary>
    /// Drop shadows are rejected before the exemption is checked, so an exempt path's shadow is
    /// still noise.
    /// </summary>
    private static bool IsNoise(string path)
    {
        if (IsDropShadow(path))
        {
            return true;
        }
        if (IsNoiseExempt(path))
        {
            return false;
        }
        foreach (string noise in NoisePaths)
        {
            if (path.IndexOf(noise, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }
        return false;
    }

    private static bool IsNoiseExempt(string path)
    {
        foreach (string exempt in NoiseExempt)
        {
            if (path.IndexOf(exempt, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Checks every dot-separated segment for a shadow suffix at its end; "Title.titleShadow.text"
    /// matches through "titleShadow".
    /// </summary>
    private static bool IsDropShadow(string path)
    {
        int start = 0;
        while (start <= path.Length)
        {
            int dot = path.IndexOf('.', start);
            int end = dot < 0 ? path.Length : dot;
            foreach (string suffix in ShadowSuffixes)
            {
                int at = end - suffix.Length;
                if (at >= start && string.Compare(path, at, suffix, 0, suffix.Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return true;
                }
            }
            if (dot < 0)
            {
                break;
            }
            start = dot + 1;
        }
        return false;
    }

    /// <summary>
    /// Normalises raw text, translating glyphs and collapsing spaced letters. It is added only if
    /// it has a letter or digit and has not been added yet, compared case-insensitively.
    /// </summary>
    private static void AddSpoken(List<string> parts, HashSet<string> seen, string raw)
    {
        string text = CollapseLetterSpacing(TranslateGlyphs(TextProcessor.Clean(raw)));
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        bool speakable = false;
        foreach (char ch in text)
        {
            if (char.IsLetterOrDigit(ch))
            {
                speakable = true;
                break;
            }
        }
        if (!speakable)
        {
            return;
        }
        if (seen.Add(text))
        {
            parts.Add(text);
        }
    }

    /// <summary>
    /// Collapses letter-spaced text: single letters separated by spaces are joined, and double
    /// spaces mark word breaks, so "A B C D  E F" becomes "ABCD EF". Text shorter than 7
    /// characters, with any multi-letter word, or with fewer than 4 letters is returned unchanged.
    /// </summary>
    private static string CollapseLetterSpacing(string s)
    {
        if (s.Length < 7 || s.IndexOf(' ') < 0)
        {
            return s;
        }
        string[] words = s.Split(new[] { "  " }, StringSplitOptions.RemoveEmptyEntries);
        var collapsed = new StringBuilder(s.Length);
        int letters = 0;
        foreach (string word in words)
        {
            foreach (string letter in word.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (letter.Length != 1)
                {
                    return s;
                }
                letters++;
                collapsed.Append(letter);
            }
            collapsed.Append(' ');
        }
        return letters < 4 ? s : collapsed.ToString().Trim();
    }

    /// <summary>
    /// Calls XInputGetState through the first DLL that loads. Once one answers, its index is cached
    /// and later calls go straight to it. If none loads, or the cached one later throws, the
    /// variant becomes 3 and PollInputDevice stops asking. A zero result is success; any other
    /// code, such as an empty pad slot, returns false.
    /// </summary>
    private bool TryXInput(uint pad, out XInputState st)
    {
        st = default;
        for (int variant = _xinputVariant < 0 ? 0 : _xinputVariant; variant <= 2; variant++)
        {
            try
            {
                uint result;
                switch (variant)
                {
                    case 0:
                        result = XInput14(pad, out st);
                        break;
                    case 1:
                        result = XInput13(pad, out st);
                        break;
                    default:
                        result = XInput910(pad, out st);
                        break;
                }
                _xinputVariant = variant;
                return result == 0;
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
            // Once a variant is cached, a failure does not lead to trying the others.
            if (_xinputVariant >= 0)
            {
                break;
            }
        }
        _xinputVariant = 3;
        return false;
    }

    /// <summary>
    /// Every InputPollMs, notes when any key was last down and when any pad was last actively used.
    /// The current input kind becomes whichever was more recent: the keyboard, or the pad family
    /// last found in settings text. Every 2 seconds it scans texts ending in
    /// ValueSmallContainer.ValueText for a controller family name. All exceptions are swallowed.
    /// </summary>
    private void PollInputDevice()
    {
        int now = Environment.TickCount;
        if (now - _inputPollTick < InputPollMs)
        {
            return;
        }
        _inputPollTick = now;
        try
        {
            // Key codes 8 to 222 are scanned, and the first key found down ends the scan.
            for (int vk = 8; vk <= 222; vk++)
            {
                if ((GetAsyncKeyState(vk) & 0x8000) != 0)
                {
                    _kbTick = now;
                    break;
                }
            }
            if (_xinputVariant != 3)
            {
                for (uint i = 0; i < 4; i++)
                {
                    if (!TryXInput(i, out XInputState state))
                    {
                        continue;
                    }
                    XInputGamepad pad = state.Gamepad;
                    bool active = pad.wButtons != 0
                        || pad.bLeftTrigger > PadTrigDead || pad.bRightTrigger > PadTrigDead
                        || Math.Abs((int)pad.sThumbLX) > PadStickDead || Math.Abs((int)pad.sThumbLY) > PadStickDead
                        || Math.Abs((int)pad.sThumbRX) > PadStickDead || Math.Abs((int)pad.sThumbRY) > PadStickDead;
                    // On the first poll any activity counts. After that the packet number must
                    // have changed, so a stick held steady stops refreshing the pad time.
                    if (active && (!_padSeen || state.dwPacketNumber != _padPacket[i]))
                    {
                        _padTick = now;
                    }
                    _padPacket[i] = state.dwPacketNumber;
                }
                _padSeen = true;
            }
            if (_kbTick != 0 || _padTick != 0)
            {
                // The subtraction favours the keyboard only when its last use is strictly newer
                // than the pad's.
                int kind = _kbTick - _padTick > 0 ? (int)InputKind.Keyboard : _padFlavour;
                if (kind != _inputKind)
                {
                    _inputKind = kind;
                    Logger.Info("MK11", "input device now: " + ((InputKind)kind).ToString());
                }
            }
            // Stops at the first matching text, so the family found first in dictionary order
            // wins.
            if (now - _flavourScanTick > 2000)
            {
                _flavourScanTick = now;
                foreach (KeyValuePair<nint, TextElem> entry in _textByElem)
                {
                    if (!entry.Value.FullPath.EndsWith("ValueSmallContainer.ValueText", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    string value = entry.Value.Text;
                    if (value.IndexOf("PlayStation", StringComparison.OrdinalIgnoreCase) >= 0
                        || value.IndexOf("DualShock", StringComparison.OrdinalIgnoreCase) >= 0
                        || value.IndexOf("DualSense", StringComparison.OrdinalIgnoreCase) >= 0
                        || value.IndexOf("PS4", StringComparison.OrdinalIgnoreCase) >= 0
                        || value.IndexOf("PS5", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        _padFlavour = (int)InputKind.PlayStation;
                        break;
                    }
                    if (value.IndexOf("Xbox", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        _padFlavour = (int)InputKind.Xbox;
                        break;
                    }
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Replaces each bracketed glyph with words for the current input device. Leading $, #, ! and @
    /// markers, then digits and @, are stripped to get the token. Lookup order: the keyboard or
    /// PlayStation table, then Token, then a vk code, then the part before an underscore, else the
    /// token itself. Example: "[FP]+[BK]" becomes "Front Punch + Back Kick".
    /// </summary>
    private static string TranslateGlyphs(string s)
    {
        if (string.IsNullOrEmpty(s) || s.IndexOf('[') < 0)
        {
            return s;
        }
        string translated = GlyphRx.Replace(s, match =>
        {
            string raw = match.Groups[1].Value;
            int pos = 0;
            while (pos < raw.Length && (raw[pos] == '$' || raw[pos] == '#' || raw[pos] == '!' || raw[pos] == '@'))
            {
                pos++;
            }
            while (pos < raw.Length && (char.IsDigit(raw[pos]) || raw[pos] == '@'))
            {
                pos++;
            }
            string token = raw.Substring(pos);
            if (token.Length == 0)
            {
                return " ";
            }
            var kind = (InputKind)_inputKind;
            if (kind == InputKind.Keyboard)
            {
                if (KeyboardToken.TryGetValue(token, out string key))
                {
                    return " " + key + " ";
                }
                if (UiButtonTokens.Contains(token))
                {
                    return " ";
                }
            }
            else if (kind == InputKind.PlayStation && PlayStationToken.TryGetValue(token, out string psButton))
            {
                return " " + psButton + " ";
            }
            if (Token.TryGetValue(token, out string word))
            {
                return word.Length != 0 ? " " + word + " " : " ";
            }
            // A token starting with "vk" and followed by hex digits is parsed as hex and looked up
            // in VirtualKey.
            if (token.Length >= 4 && (token[0] == 'v' || token[0] == 'V') && (token[1] == 'k' || token[1] == 'K'))
            {
                int hexEnd = 2;
                while (hexEnd < token.Length && Uri.IsHexDigit(token[hexEnd]))
                {
                    hexEnd++;
                }
                if (hexEnd > 2
                    && int.TryParse(token.Substring(2, hexEnd - 2), NumberStyles.HexNumber, null, out int vk)
                    && VirtualKey.TryGetValue(vk, out string keyName))
                {
                    return " " + keyName + " ";
                }
            }
            int underscore = token.IndexOf('_');
            if (underscore > 0 && Token.TryGetValue(token.Substring(0, underscore), out string stem))
            {
                return stem.Length != 0 ? " " + stem + " " : " ";
            }
            return " " + token + " ";
        });
        // Each replacement is padded with spaces, so runs of spaces are collapsed and a space
        // before a comma is removed.
        while (translated.Contains("  "))
        {
            translated = translated.Replace("  ", " ");
        }
        return translated.Replace(" ,", ",").Trim();
    }

    /// <summary>
    /// Logs counters and sampled event names at most every 5 seconds.
    /// </summary>
    private void Heartbeat()
    {
        int now = Environment.TickCount;
        if (now - _lastBeat < 5000)
        {
            return;
        }
        _lastBeat = now;
        Logger.Info("MK11", $"beat frames={_frames} ctor={_ctorCount} sets={_setCount} gainFocus={_stateCount} "
            + $"elems={_textByElem.Count} "
            + $"dispatch={_dispatchCount} listFocus={_listFocusCount} idx={_lastIndex} "
            + $"focus={_focusSeq} spoken={_spokenCount} "
            + $"mapped={_pathByElem.Count} events=[{string.Join(",", _eventNames.Keys)}]");
    }

    /// <summary>
    /// On the sonar key, says so if sonar is unavailable. Without key 17 held, it toggles the
    /// beacon and sets sonar to match. With key 17 held, it plays the next test step after clearing
    /// all walls.
    /// </summary>
    private void StepSonarTestIfAsked()
    {
        if (!Hotkeys.Pressed(VK_SONAR_TEST) || !Hotkeys.AppHasFocus())
        {
            return;
        }
        if (_sonar == null)
        {
            Say("sonar audio unavailable", "sonar");
            return;
        }
        if (!Hotkeys.Held(17))
        {
            _beacon.Enabled = !_beacon.Enabled;
            _sonar.ClearAll();
            _sonar.Enabled = _beacon.Enabled;
            Logger.Info("Beacon", "beacon " + (_beacon.Enabled ? "on" : "off"));
            Say(_beacon.Enabled ? "beacon on" : "beacon off", "sonar");
            return;
        }
        var step = SonarTestSteps[_sonarTestStep];
        _sonarTestStep = (_sonarTestStep + 1) % SonarTestSteps.Length;
        _sonar.Enabled = step.Walls.Length != 0;
        _sonar.ClearAll();
        float volume = step.Walls.Length > 1 ? 0.6f : 1f;
        foreach (WallDir wall in step.Walls)
        {
            _sonar.SetWall(wall, volume);
        }
        Logger.Info("Sonar", "test step: " + step.Name);
        Say("sonar " + step.Name, "sonar");
    }

    /// <summary>
    /// Key 119 skips the beacon's current target, or resets its visited set when key 17 is held.
    /// </summary>
    private void StepBeaconTargetIfAsked()
    {
        if (!Hotkeys.Pressed(119) || !Hotkeys.AppHasFocus())
        {
            return;
        }
        if (Hotkeys.Held(17))
        {
            _beacon.ResetVisited();
            return;
        }
        _beacon.SkipCurrentTarget();
    }

    /// <summary>
    /// Feeds the beacon the last Krypt coordinate text, null before any, and the time since the
    /// previous call. The elapsed time is clamped to half a second so a stall does not cause one
    /// large step, and the first call passes zero. Any speech the beacon produced is spoken.
    /// </summary>
    private void UpdateBeacon()
    {
        if (_sonar == null)
        {
            return;
        }
        _lastText.TryGetValue("TimeLocation.KryptCoordinatesLabel.text", out string coordinates);
        int now = Environment.TickCount;
        float elapsed = _beaconLastTick == 0 ? 0f : (now - _beaconLastTick) / 1000f;
        _beaconLastTick = now;
        if (elapsed > 0.5f)
        {
            elapsed = 0.5f;
        }
        _beacon.Update(_sonar, coordinates, elapsed);
        string speech = _beacon.TakeSpeech();
        if (speech.Length > 0)
        {
            Say(speech, "beacon");
        }
    }

    /// <summary>
    /// Writes a numbered Krypt census file with the current coordinate and location labels, then
    /// speaks the result or the failure message.
    /// </summary>
    private void TakeKryptCensusIfAsked()
    {
        if (!Hotkeys.Pressed(VK_KRYPT_CENSUS) || !Hotkeys.AppHasFocus())
        {
            return;
        }
        int number = ++_censusCount;
        string path = Path.Combine(Logger.Directory ?? AppContext.BaseDirectory,
            $"MK11AccessKit_krypt_{DateTime.Now:yyyyMMdd_HHmmss}_{number:00}.txt");
        _lastText.TryGetValue("TimeLocation.KryptCoordinatesLabel.text", out string coordinates);
        _lastText.TryGetValue("TimeLocation.KryptLocationLabel.text", out string location);
        string result;
        try
        {
            result = _kryptWorld.WriteCensus(path, coordinates ?? "(none)", location ?? "(none)");
        }
        catch (Exception ex)
        {
            result = "FAILED: " + ex.Message;
        }
        Logger.Info("Krypt", $"census {number}: {result}");
        Say($"krypt census {number}, {result}", "census");
    }

    /// <summary>
    /// Each step is guarded separately, so one failure does not stop the rest.
    /// </summary>
    public void Dispose()
    {
        try { _sonar?.Dispose(); } catch { }
        try { _ctorHook?.Disable(); } catch { }
        try { _setAHook?.Disable(); } catch { }
        try { _setBHook?.Disable(); } catch { }
        try { _setCHook?.Disable(); } catch { }
        try { _dispatchHook?.Disable(); } catch { }
        try { _dispatch2Hook?.Disable(); } catch { }
        try { _listFocusHook?.Disable(); } catch { }
        try { _setStateHook?.Disable(); } catch { }
    }

    /// <summary>
    /// Delegate shapes for the hooked native functions; each detour must take the same arguments in
    /// the same order.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate nint CtorDelegate(nint self, nint parent, nint pathAnsi, nint a4);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void DispatchDelegate(nint target, nint evt);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void ListFocusDelegate(nint list, int index);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void SetStateDelegate(nint elem, nint asciiState);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void SetText2Delegate(nint self, nint text);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void SetText3Delegate(nint self, nint text, int flag);

    /// <summary>
    /// Stored as ints in _inputKind and _padFlavour. Xbox is 0, so it is the default before any
    /// detection.
    /// </summary>
    private enum InputKind
    {
        Xbox = 0,
        PlayStation = 1,
        Keyboard = 2,
    }

    /// <summary>
    /// Field order mirrors the Win32 XINPUT_GAMEPAD structure, which the marshaller fills in
    /// sequence.
    /// </summary>
    private struct XInputGamepad
    {
        public ushort wButtons;
        public byte bLeftTrigger;
        public byte bRightTrigger;
        public short sThumbLX;
        public short sThumbLY;
        public short sThumbRX;
        public short sThumbRY;
    }

    /// <summary>
    /// Mirrors XINPUT_STATE; the packet number changes whenever the pad's state changes.
    /// </summary>
    private struct XInputState
    {
        public uint dwPacketNumber;
        public XInputGamepad Gamepad;
    }
}
