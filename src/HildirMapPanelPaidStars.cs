/*
 * Builds and drives three Unity UI panels for the local player: treasure maps, dungeon keys and
 * bounties. Show and Hide put the maps and keys panels beside a treasure trader's store window.
 * OpenBountyBoard and CloseBountyBoard run the bounty panel centred on screen, with the player's
 * input blocked while it is open. Each frame, Tick (store) or BoardTick (board) watches coins,
 * restock periods and the dirty flag, and Refresh rebuilds the map rows only when a signature of
 * what they show has changed. All state is held in static fields, so Ensure must build the panels
 * before any refresh or placement runs. Purchases go out as TreasureHuntManager requests, while
 * GiveKey, OnPurchased and OnTurnedIn are the entry points that complete a key sale, a purchase or
 * a turn-in.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TreasureMaps
{
    /// <summary>
    /// Three panels beside the treasure trader's store:
    ///
    ///   Treasure maps  maps for sale per biome, each with its price and the number left,
    ///                  a countdown to the next restock, and the hunts already in flight.
    ///   Bounties       contracts against beasts, taken one at a time and turned in when
    ///                  done. Refreshes on its own clock and is opened from a Bounty Board,
    ///                  not from the counter.
    ///   Dungeon keys   one key per dungeon, sold beside the maps.
    ///
    /// The maps and keys panels sit beside the store's window and shrink when there is not
    /// enough room for them; the bounty panel is centred on screen while a board is open.
    /// </summary>
    internal static class HildirMapPanel
    {
        /// <summary>
        /// What BuildPanel hands back, so Ensure can wire each built panel's countdown text, bar
        /// fill, bar width and list content into the static fields for that panel's kind.
        /// </summary>
        private sealed class PanelParts
        {
            public GameObject Root;
            /// <summary>
            /// Built empty; UpdateCountdown fills it for the maps and bounty panels, and Ensure
            /// hides it on the keys panel.
            /// </summary>
            public Text Countdown;
            /// <summary>
            /// Child of the countdown trough, anchored to its left edge; UpdateCountdown sets its
            /// width to BarWidth times the share of the period that has passed.
            /// </summary>
            public RectTransform Fill;
            /// <summary>
            /// Full width of the trough: the panel width less 60 on each side.
            /// </summary>
            public float BarWidth;
            /// <summary>
            /// The scroll view's content, not the scroll view itself; ScrollOf walks up from here
            /// to find the view that MatchHeight and FitDungeonHeight resize.
            /// </summary>
            public RectTransform List;
        }

        private static GameObject root;       // the maps panel
        /// <summary>
        /// Content of the maps scroll list. Biome headers, map rows and the locked hint are all its
        /// children, and Refresh clears it only when the list signature changes.
        /// </summary>
        private static RectTransform listContent;
        private static RectTransform activeRoot;  // hunts already in flight
        private static Text restockText;      // countdown to the next restock
        private static RectTransform restockFill; // bar that fills as the restock
        private static float restockBarWidth;     // approaches
        /// <summary>
        /// Time.time at which the countdown is next redrawn. UpdateCountdown pushes it a quarter
        /// second ahead, and Tick also reuses it to limit how often the panels are re-placed when
        /// Jatify is not loaded.
        /// </summary>
        private static float nextCountdown;
        private static Text activeHeader;     // maps in flight: n out of the maximum allowed

        private static readonly Color ReadyColour = new Color(0.55f, 0.85f, 0.45f);
        private static readonly Color TakenColour = new Color(0.85f, 0.4f, 0.3f);    // done by someone else
        private static readonly Color UnmappedColour = new Color(0.75f, 0.75f, 0.7f); // in flight, off the map
        private static readonly Color SpacerColour = new Color(0.55f, 0.55f, 0.55f, 0.7f);
        private static readonly Color BarBackColour = new Color(0f, 0f, 0f, 0.55f);   // trough behind a countdown fill
        private static readonly Vector2 Centre = new Vector2(0.5f, 0.5f);
        private static readonly Vector2 TopCentre = new Vector2(0.5f, 1f);
        private static readonly Vector2 BottomCentre = new Vector2(0.5f, 0f);
        private static readonly Vector2 MiddleLeft = new Vector2(0f, 0.5f);
        private static readonly Vector2 MiddleRight = new Vector2(1f, 0.5f);
        private static readonly Vector2 TopLeft = new Vector2(0f, 1f);
        private static Vector3 mapsBaseScale = Vector3.zero;     // zero: not built yet
        /// <summary>
        /// Ensure resets both of these to zero after building, so the next PositionNextToStore
        /// captures the new panels' own scale before it multiplies that scale by the layout factor.
        /// </summary>
        private static Vector3 dungeonBaseScale = Vector3.zero;
        private static readonly Vector2 TopRight = new Vector2(1f, 1f);
        private static readonly Vector2 BottomLeft = new Vector2(0f, 0f);
        private const float RowHeight = 48f;  // a map row; buy buttons fill it
        private const float BountyRowHeight = 60f;
        private const float HeaderHeight = 32f;
        private const float ButtonGap = 4f;    // between side-by-side action buttons
        private const string StatusSeparator = " · ";
        private const float ScrollSpeed = 40f; // wheel notch, pixels: default 10 crawls on a long list
        private const float ButtonPadding = 28f;  // room beyond the label for the button frame's own borders

        private const float ActiveRowPadding = 8f;
        private const float ActiveTitleHeight = 26f;    // the hunt's name, full width under its buttons
        private const int ActiveTitleFontSize = 18;
        private const float ActiveTitleGap = 4f;        // between the buttons and the name beneath
        private const float ActiveButtonHeight = 30f;
        private const float ActiveRowHeight = 76f;
        private const float ActiveEmptyHeight = 40f;    // the empty state's "no hunts" line
        private const int ActiveVisibleRows = 3;        // no more than this many hunts tall before the list scrolls

        // Fixed list sizing, regardless of how many rows are present.
        private const float ActiveListHeight = 244f;
        private const float ActiveListBottom = 24f;
        /// <summary>
        /// The hunts list hangs from its top-centre pivot at this height above the panel's foot.
        /// Its height is 244, so it ends 268 - 244 = 24 above the foot, which is ActiveListBottom.
        /// </summary>
        private const float ActiveListTop = 268f;

        private const int ButtonFontSize = 16;
        private const float AbandonConfirmSeconds = 3f;
        private const int CornerCount = 4;              // GetWorldCorners: bottom-left, top-left, top-right, bottom-right
        private const int CornerBottomLeft = 0;
        private const int CornerTopLeft = 1;
        private const int CornerTopRight = 2;
        private const int CornerBottomRight = 3;

        // Panel layout: how the two sit side by side against the store.
        private const float PanelMargin = 20f;   // space above and below each panel
        private const float StoreGap = 8f;       // clear space between store and each panel
        private const float LargestStoreShare = 0.85f; // larger than any window we'd sit beside
        private const float SmallestStoreSide = 200f;  // smaller than any panel, let alone either side of one
        /// <summary>
        /// PositionNextToStore never shrinks the panels below this factor, even when they then no
        /// longer fit their gap and have to be clamped to the screen edge instead.
        /// </summary>
        private const float SmallestPanelScale = 0.45f;

        // Settlement when the panels do not fit beside the store at full size: each panel
        // sits in a gap and shrinks to the room it is given.
        private const int LayoutBothRight = 0;   // both right of the store
        private const int LayoutSplit = 1;       // one on each side of the store
        private const int LayoutBothLeft = 2;    // left of the store, for when the store fills its side

        private const float RowSpacing = 4f;
        private const float ListPadding = 12f;
        private const float ListBottomPadding = 20f;   // between the last row and the panel's foot, on every panel
        private const float SmallestScrollExtra = 16f; // the least a scrolling list is taller than the panel around it
        private const float SizeTolerance = 0.5f;      // below this the panel is already the right height
        private const float SmallestScale = 0.0001f;   // a scale's smallest divisor, to avoid dividing by zero
        private const float SmallestScrollHeight = 120f;

        // How much of a scroll view's height counts as the scroll view being the body.
        private const float ScrollMatchShare = 0.75f;
        /// <summary>
        /// GrowScroll counts a child as the scroll body when its height is between 75% of the
        /// view's height and one pixel above it. For a 300-high view, that is anything from 225 to
        /// 301.
        /// </summary>
        private const float ScrollMatchSlack = 1f;

        private const float TitleTop = 38f;
        private const float TitleHeight = 44f;
        private const int TitleFontSize = 32;
        private const float SubtitleTop = 72f;
        private const float CountdownTop = 106f;
        private const float SmallTextHeight = 22f;
        private const int SmallFontSize = 15;
        private const float BarSideMargin = 60f;
        private const float BarHeight = 8f;
        private const float BarTop = 124f;
        private const float PanelListTop = 138f;

        private const float HuntsHeaderGap = 42f;
        private const float SpacerHeight = 2f;
        private const float SpacerOffset = 35f;
        private const float ActiveHeaderOffset = 16f;
        private const float ActiveHeaderHeight = 26f;
        private const int ActiveHeaderFontSize = 19;
        private const float DungeonListBottom = 24f;
        private const float CloseButtonInset = 34f;
        private const float CloseButtonSize = 36f;
        private const float PanelBottomPadding = 16f;
        private const float ScreenMargin = 40f;
        private const float SmallestPanelHeight = 520f;
        /// <summary>
        /// Sort offset for the tooltip when it is drawn on top. The panels are drawn on top with
        /// offset zero, so the tooltip sorts above them.
        /// </summary>
        private const int TooltipSortOffset = 600;
        private const float LockedHintHeight = 60f;
        private const float LockedHintShade = 0.2f;
        private const float LockedHintMargin = 80f;
        private const float LockedHintTextHeight = 52f;

        private const float NarrowestRowText = 120f;
        private const float NarrowestKeyText = 80f;
        private const float MapRowButtonSpace = 160f;
        private const float KeyRowButtonSpace = 140f;
        private const float BountyRowButtonSpace = 180f;
        private const float RowTextLeft = 16f;
        private const float RowTextLift = 10f;
        private const int RowFontSize = 17;
        private const float CoinIconSize = 18f;
        private const float CoinIconGap = 4f;
        private const float PriceDrop = 11f;
        private const float PriceOffset = 50f;
        private const float PriceWidth = 100f;
        private const float PriceHeight = 20f;
        private const float BuyButtonOffset = 50f;
        private const float BuyButtonWidth = 82f;
        private const float RowButtonHeight = 34f;
        private const float CountdownRefreshSeconds = 0.25f;
        private const double HoursPerDay = 24d;
        private const float BountyTextLeft = 12f;
        private const float BountyButtonEdge = 8f;
        private const float BountyRowEdge = 58f;
        private const float BountyTextGap = 24f;
        private const float BountyNameLift = 11f;
        private const float BountyNameHeight = 24f;
        private const int BountyNameFontSize = 18;
        private const float BountyStatusDrop = 13f;
        private const float BountyStatusHeight = 20f;
        private const int BountyStatusFontSize = 13;
        private const float BountyButtonOffset = 58f;
        private const float BountyButtonWidth = 100f;
        private const float StartButtonWidth = 10f;
        private const float StretchedTextSize = 10f;
        private const float ActiveRefreshSeconds = 1f;
        private const float ActiveTextInset = 6f;
        private const float NoHuntsShade = 0f;

        /// <summary>
        /// Values seen at the last Refresh. Starting at -1 means the first Tick always sees a
        /// change, because a coin count or period is never negative.
        /// </summary>
        private static int lastCoins = -1;
        private static int lastPeriod = -1;
        private static int lastBountyPeriod = -1;
        /// <summary>
        /// Starts true so the first update after the panels appear builds their rows.
        /// </summary>
        private static bool dirty = true;

        /// <summary>Rebuild the panel on the next update.</summary>
        internal static void MarkDirty()
        {
            // Only sets the flag. The rebuild happens in Tick or BoardTick, and only while a store
            // or board is showing the panels.
            dirty = true;
        }

        /// <summary>
        /// Id of the hunt whose abandon button has been pressed once; a second press before
        /// abandonPendingUntil confirms it. The hunts list and the bounty list share this field, so
        /// only one hunt is ever armed at a time.
        /// </summary>
        private static string abandonPendingId;
        private static float abandonPendingUntil;
        /// <summary>
        /// Label of the armed button. ExpireAbandonConfirm sets it back to the plain abandon text,
        /// and so does OnAbandon when another hunt is armed.
        /// </summary>
        private static Text abandonPendingLabel;

        // The dungeon-key panel, beside the maps panel - its own list and buy buttons,
        // none of it mixed with the map catalogue.
        private const float DungeonListTop = 100f;
        private static GameObject dungeonRoot;
        private static RectTransform dungeonList;
        /// <summary>
        /// The keys panel's scroll view. FitDungeonHeight grows it, and Ensure places it 100 below
        /// the panel's top.
        /// </summary>
        private static RectTransform dungeonScroll;   // the whole scroll view, for moving and the anchor

        // The maps panel grows to the height of the store's window.
        private static RectTransform mapsScroll;  // the whole maps scroll view: the piece that grows
        /// <summary>
        /// Height the maps panel and its scroll view were built at. MatchHeight changes the scroll
        /// view by exactly as much as the panel's height moves away from this base.
        /// </summary>
        private static float baseHeight;
        private static float baseScrollHeight;

        // The bounty panel. It is opened from a Bounty Board, not with the counter, so it is
        // centred on screen rather than anchored to the store, and blocks the player's input
        // while open - hence the Escape handling below.
        private static GameObject bountyRoot;
        private static RectTransform bountyList;
        private static Text bountyCountdown;
        private static RectTransform bountyFill;  // bar that fills as the bounty refresh approaches
        private static float bountyBarWidth;

        private const float BountyListTop = 138f;
        private const float BountyListBottom = 24f;

        /// <summary>
        /// Non-null only while the store panels are up for a treasure trader. IsVisible,
        /// OnPurchased and OnTurnedIn all check it, and a board visit clears it.
        /// </summary>
        private static Trader trader;
        private static bool boardOpen;
        private static Transform board;   // the board it was opened at: walking off closes it
        private const float BoardRange = 6f;
        /// <summary>
        /// True while this class holds an input block. ReleaseInput clears it, but no sooner than
        /// the frame after unblockAfterFrame.
        /// </summary>
        private static bool boardBlocksInput;
        private static int unblockAfterFrame;
        /// <summary>
        /// Close button on the bounty panel. Ensure creates it hidden, and it is shown only while a
        /// board is open.
        /// </summary>
        private static Button boardClose;

        // The hover tooltip: Valheim's own prefab.
        private static GameObject tooltipPrefab;
        private const float TooltipDelay = 0.5f;
        private const float TooltipGap = 18f;   // pixels between the pointer and the tooltip

        /// <summary>
        /// The one tooltip instance, reused by every row. CreateTooltip makes it again only when
        /// the panels' parent has changed.
        /// </summary>
        private static GameObject tooltip;
        private static MapTooltipTrigger tooltipOwner;
        /// <summary>
        /// Time.time at which a tooltip for the current owner may first appear; FollowPointer waits
        /// for it.
        /// </summary>
        private static float tooltipShowAt;

        // What the list holds, so a refresh that changes nothing does not rebuild it:
        // a rebuild frees the row being clicked, which would silently eat the click.
        private static string builtSignature;
        private static string activeSignature;

        private static float nextActiveRefresh;  // the hunts list is redrawn on a timer: its count changes with no event

        /// <summary>
        /// True only means a maps panel exists and a trader is set. UpdateAccess can still have
        /// hidden the maps panel itself.
        /// </summary>
        private static bool IsVisible => root != null && trader != null;

        internal static void Show(StoreGui gui, Trader newTrader)
        {
            // A board visit ends before the counter opens, so the bounty panel and the store
            // panels never run at once.
            CloseBountyBoard();

            // For any other trader the panels are cleared, so none left from an earlier treasure
            // trader stay on screen.
            if (!IsTreasureTrader(newTrader))
            {
                Hide();
                return;
            }

            // Ensure can rebuild or create the panels under the store's canvas. When it fails,
            // nothing is shown and trader keeps its old value.
            if (!Ensure(gui))
            {
                return;
            }

            trader = newTrader;
            root.SetActive(true);
            // SetAsLastSibling draws the panel after everything else under its parent, including
            // the store's window.
            root.transform.SetAsLastSibling();
            JatifyCompat.DrawOnTop(root, 0);
            if (bountyRoot != null)
            {
                bountyRoot.SetActive(false);
            }

            if (dungeonRoot != null)
            {
                // The keys panel follows the dungeon setting here. UpdateAccess, called from
                // Refresh, may still hide either panel once it has checked what is unlocked.
                dungeonRoot.SetActive(TreasureMapsPlugin.DungeonsEnabled.Value);
                dungeonRoot.transform.SetAsLastSibling();
                JatifyCompat.DrawOnTop(dungeonRoot, 0);
            }

            // Placement runs before the refresh so the panels start beside the store. Refresh
            // places them again, through UpdateAccess, if a panel's visibility changes.
            PositionNextToStore(gui);
            dirty = true;
            Refresh();
        }

        internal static void Hide()
        {
            if (boardOpen)
            {
                return;   // a Bounty Board is its own, longer visit
            }

            // Passing null hides the tooltip whoever owns it.
            HideTooltip(null);
            // Clearing trader makes IsVisible false, so Tick stops refreshing until Show runs
            // again.
            trader = null;
            if (root != null)
            {
                root.SetActive(false);
            }

            if (dungeonRoot != null)
            {
                dungeonRoot.SetActive(false);
            }

            if (bountyRoot != null)
            {
                bountyRoot.SetActive(false);
            }
        }

        internal static void Tick(StoreGui gui)
        {
            if (boardOpen)
            {
                return;   // the board drives itself
            }

            if (!IsVisible)
            {
                return;
            }

            // The tooltip follows the pointer and an armed abandon times out on every frame,
            // whether or not the rows need rebuilding.
            FollowPointer();
            ExpireAbandonConfirm();

            // If the store closes without a Hide call, or the local player goes away, the panels
            // are torn down here.
            if (gui == null || gui.m_rootPanel == null || !gui.m_rootPanel.activeSelf || Player.m_localPlayer == null)
            {
                Hide();
                return;
            }

            int coins = PlayerCoins();
            int period = TreasureHuntManager.CurrentPeriod();
            int bountyPeriod = TreasureHuntManager.CurrentBountyPeriod();
            // A change in coins, the map period or the bounty period forces a rebuild, because
            // affordability and stock on every row depend on them.
            if (coins != lastCoins || period != lastPeriod || bountyPeriod != lastBountyPeriod)
            {
                dirty = true;
            }

            // Jatify can move the store's window after it opens, with no event when it does.
            if (JatifyCompat.Loaded || Time.time >= nextCountdown)
            {
                // Without Jatify, placement is redone only when the countdown is due, about four
                // times a second.
                PositionNextToStore(gui);
            }

            if (dirty)
            {
                Refresh();
            }
            else if (Time.time >= nextActiveRefresh)
            {
                // Between rebuilds, which panels are shown and the hunts list are rechecked once a
                // second. Hunts can start or end without anything marking the panel dirty.
                UpdateAccess(Player.m_localPlayer);
                RefreshActive();
            }

            if (Time.time >= nextCountdown)
            {
                // Refresh calls UpdateCountdown itself, which pushes nextCountdown forward, so
                // this only fires on frames without a rebuild.
                UpdateCountdown();
            }
        }

        /// <summary>
        /// Shows the maps panel only when there is a map to buy or a hunt in flight, and the
        /// keys panel only when a key can be bought, re-placing both when either changes.
        /// </summary>
        private static void UpdateAccess(Player player)
        {
            // During a board visit there is no trader, so the store panels are never turned back
            // on from here.
            if (boardOpen || trader == null || root == null || player == null)
            {
                return;
            }

            TreasureHuntManager manager = TreasureHuntManager.Instance;
            // The maps panel stays up while the manager reports any owned hunt, even with every
            // biome locked, so hunts in flight can still be managed.
            bool showMaps = AnyMapsUnlocked(player) || (manager != null && manager.OwnedCount() > 0);
            bool showKeys = TreasureMapsPlugin.DungeonsEnabled.Value && AnyKeysUnlocked(player);
            bool changed = false;
            if (root.activeSelf != showMaps)
            {
                root.SetActive(showMaps);
                changed = true;
            }

            if (dungeonRoot != null && dungeonRoot.activeSelf != showKeys)
            {
                dungeonRoot.SetActive(showKeys);
                changed = true;
            }

            // Tooltip and placement work is done only when a panel actually toggled, not on every
            // once-a-second check.
            if (!changed)
            {
                return;
            }

            if (!showMaps || !showKeys)
            {
                // The tooltip may belong to a row in a panel that has just been hidden, so it is
                // dropped.
                HideTooltip(null);
            }

            // Either panel appearing or vanishing changes the widths that PositionNextToStore lays
            // out.
            PositionNextToStore(StoreGui.instance);
        }

        private static bool AnyMapsUnlocked(Player player)
        {
            // True as soon as one enabled biome is unlocked for the player; false when the
            // catalogue is empty.
            foreach (BiomeDef def in BiomeCatalog.All)
            {
                if (def.Enabled.Value && BiomeCatalog.IsUnlocked(def, player))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool AnyKeysUnlocked(Player player)
        {
            foreach (BiomeDef def in BiomeCatalog.All)
            {
                // A key counts only when its biome offers one, the biome is unlocked, and an item
                // prefab named TM_DungeonKey_ plus the biome's key is registered. RefreshDungeons
                // applies the same test to each row.
                if (DungeonKeys.Offers(def) && BiomeCatalog.IsUnlocked(def, player)
                    && ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab("TM_DungeonKey_" + def.Key) != null)
                {
                    return true;
                }
            }

            return false;
        }

        internal static void OpenBountyBoard(Transform source)
        {
            if (source == null || StoreGui.IsVisible())
            {
                return;   // no board, or a store already open
            }

            // The panels are built against the store's canvas even though the store itself is
            // closed.
            if (!Ensure(StoreGui.instance))
            {
                return;
            }

            trader = null;   // the counter is closed: no trader for the panel to rest beside
            board = source;
            boardOpen = true;
            // The maps panel is hidden, and the bounty panel is raised above its siblings.
            root.SetActive(false);
            bountyRoot.SetActive(true);
            bountyRoot.transform.SetAsLastSibling();
            // The bounty panel ignores the store's window and sits in the middle of the canvas.
            CenterBountyPanel();

            if (boardClose != null)
            {
                boardClose.gameObject.SetActive(true);
            }

            // The block is taken once and remembered, so opening the board again before it is
            // released does not stack a second block.
            if (!boardBlocksInput)
            {
                GUIManager.BlockInput(true);
                boardBlocksInput = true;
            }

            // Forces a full rebuild, so the bounty rows reflect the current period and hunts as
            // the board opens.
            dirty = true;
            Refresh();
        }

        internal static void CloseBountyBoard()
        {
            if (!boardOpen)
            {
                return;
            }

            // boardOpen goes false first, so Hide and Tick stop deferring to the board from here
            // on.
            boardOpen = false;
            board = null;
            HideTooltip(null);
            if (bountyRoot != null)
            {
                bountyRoot.SetActive(false);
            }

            if (boardClose != null)
            {
                boardClose.gameObject.SetActive(false);
            }

            // Unblocking in the same frame that closed the board lets the Escape that
            // closed it also reach the pause menu. Next update.
            unblockAfterFrame = Time.frameCount + 1;
        }

        private static void ReleaseInput()
        {
            // Closing at frame F sets unblockAfterFrame to F+1, so the block lifts at frame F+2 at
            // the earliest, through BoardTick's closed branch.
            if (!boardBlocksInput || Time.frameCount <= unblockAfterFrame)
            {
                return;
            }

            GUIManager.BlockInput(false);
            boardBlocksInput = false;
        }

        internal static void BoardTick()
        {
            if (!boardOpen)
            {
                // With the board closed, BoardTick's only job is to lift the input block once its
                // frame has passed, so it must keep being called after the board closes.
                ReleaseInput();
                return;
            }

            Player player = Player.m_localPlayer;
            // Moving more than BoardRange, 6 units, from the board counts as walking away from it.
            bool walked = player != null && board != null
                && Vector3.Distance(player.transform.position, board.position) > BoardRange;

            // Death, a destroyed board, a panel hidden by something else, walking away, or Escape
            // all end the visit. Escape is read here because the board holds the input block.
            if (player == null || player.IsDead() || board == null || bountyRoot == null || !bountyRoot.activeSelf
                || walked || ZInput.GetKeyDown(KeyCode.Escape, false))
            {
                CloseBountyBoard();
                return;
            }

            FollowPointer();
            ExpireAbandonConfirm();

            // Coins and the map period do not affect the board's rows; only a new bounty period
            // forces a rebuild.
            if (TreasureHuntManager.CurrentBountyPeriod() != lastBountyPeriod)
            {
                dirty = true;
            }

            if (dirty)
            {
                Refresh();
            }

            if (Time.time >= nextCountdown)
            {
                UpdateCountdown();
            }
        }

        private static void ExpireAbandonConfirm()
        {
            // Runs every frame, but does nothing until an armed abandon's three seconds have
            // passed.
            if (abandonPendingId == null || Time.time < abandonPendingUntil)
            {
                return;
            }

            abandonPendingId = null;
            if (abandonPendingLabel != null)
            {
                // The armed button goes back to its plain caption, so the next press starts the
                // two-press cycle again.
                abandonPendingLabel.text = Localization.instance.Localize("$tm_abandon");
            }

            abandonPendingLabel = null;
        }

        private static void CenterBountyPanel()
        {
            RectTransform rect = (RectTransform)bountyRoot.transform;
            Vector2 centre = Centre;
            rect.anchorMin = centre;
            rect.anchorMax = centre;
            rect.pivot = centre;
            // With anchors and pivot at the centre and a zero offset, the panel's middle sits on
            // the canvas's middle whatever its size.
            rect.anchoredPosition = Vector2.zero;
        }

        internal static bool IsTreasureTrader(Trader candidate)
        {
            if (candidate == null)
            {
                return false;
            }

            // Spawned copies carry a (Clone) suffix on their object name; stripping it lets a
            // configured prefab name match.
            string objectName = candidate.gameObject.name.Replace("(Clone)", "").Trim();
            string configuredName = candidate.m_name ?? "";
            // The raw m_name may be a localization token, so both the raw name and its localized
            // text are tried.
            string localizedName = Localization.instance.Localize(configuredName);

            // Each configured entry matches in one of three ways: the exact object name, the exact
            // localized name, or anywhere inside the raw m_name, all ignoring case. For example,
            // an entry of "hildir" matches an m_name of "$npc_hildir".
            foreach (string configured in BiomeCatalog.SplitList(TreasureMapsPlugin.TraderNames.Value))
            {
                if (string.Equals(objectName, configured, System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (string.Equals(localizedName, configured, System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (configuredName.IndexOf(configured, System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static Transform PanelParent(StoreGui store)
        {
            // The panels go on the root canvas above the store's window, so they share its
            // scaling. Passing true finds the canvas even while the store is inactive.
            Canvas canvas = store != null && store.m_rootPanel != null ? store.m_rootPanel.GetComponentInParent<Canvas>(true) : null;
            if (canvas != null)
            {
                return canvas.rootCanvas.transform;
            }

            // Without a store canvas, Jotunn's front custom GUI layer is the fallback; null means
            // there is nowhere to build.
            return GUIManager.CustomGUIFront != null ? GUIManager.CustomGUIFront.transform : null;
        }

        private static RectTransform StorePanelRect(StoreGui store, RectTransform parent)
        {
            if (store == null || store.m_rootPanel == null || parent == null)
            {
                return null;
            }

            RectTransform rooted = store.m_rootPanel.transform as RectTransform;
            // A root panel this wide or wider is taken for a full-screen backdrop. On a canvas
            // 1920 wide, anything from 1632 up is rejected.
            float ceiling = parent.rect.width * LargestStoreShare;
            if (rooted != null && rooted.rect.width > 0f && rooted.rect.width < ceiling)
            {
                return rooted;   // the plain window
            }

            // Someone replaced the store's window and the root panel is a full-screen
            // backdrop instead. The part of that replacement that is a window is its
            // largest image that is neither tiny nor as wide as the screen.
            RectTransform widest = null;
            float widestArea = 0f;
            // Inactive images are included, so a replacement window that is briefly hidden is
            // still found.
            foreach (Image image in store.m_rootPanel.GetComponentsInChildren<Image>(true))
            {
                RectTransform candidate = image.rectTransform;
                float width = candidate.rect.width;
                float height = candidate.rect.height;
                // Both sides must be at least 200, and the width must stay under the same 85%
                // ceiling as the root panel.
                if (width < SmallestStoreSide || width > ceiling || height < SmallestStoreSide)
                {
                    continue;
                }

                // The largest area wins; on a tie, the first image found is kept.
                if (width * height > widestArea)
                {
                    widest = candidate;
                    widestArea = width * height;
                }
            }

            return widest;   // null when the window cannot be read, and then nothing is set aside
        }

        private static void PositionNextToStore(StoreGui store)
        {
            if (root == null)
            {
                return;
            }

            RectTransform panel = (RectTransform)root.transform;
            RectTransform parent = panel.parent as RectTransform;
            if (parent == null)
            {
                return;
            }

            // Anchored at the parent's centre, hanging from the panel's top-left corner.
            Vector2 centred = Centre;
            // With the anchor at the parent's centre, anchoredPosition is measured from the canvas
            // centre, in the same local space that the store's corners are converted into below.
            panel.anchorMin = centred;
            panel.anchorMax = centred;
            panel.pivot = TopLeft;

            if (mapsBaseScale == Vector3.zero)
            {
                mapsBaseScale = panel.localScale;  // snapshot once, before scaling becomes conditional
            }

            // A Jatify store window, when there is one, drives both the height match and the
            // placement; otherwise StorePanelRect reads the store's own window.
            RectTransform storeWindow = JatifyCompat.StoreWindow();
            // Height is matched first because mapsHeight below is read from the panel's new
            // sizeDelta.
            MatchHeight(panel, storeWindow, parent);

            // The keys panel takes part only while it is active; a hidden keys panel reserves no
            // width and no gap.
            RectTransform dungeons = dungeonRoot != null && dungeonRoot.activeSelf
                ? (RectTransform)dungeonRoot.transform : null;
            if (dungeons != null)
            {
                dungeons.anchorMin = centred;
                dungeons.anchorMax = centred;
                dungeons.pivot = TopLeft;
                if (dungeonBaseScale == Vector3.zero)
                {
                    dungeonBaseScale = dungeons.localScale;
                }

                // The keys panel's height is fitted after the maps panel's, so its cap is the
                // height just matched.
                FitDungeonHeight(dungeons, panel);
            }

            // The offset comes from one of three settings: the Jatify one when its window was
            // found, otherwise the one for when TradersExtendedLoaded is set, otherwise the plain
            // one.
            float offsetX = TreasureMapsPlugin.TradersExtendedLoaded ? TreasureMapsPlugin.PanelOffsetXTradersExtended.Value : TreasureMapsPlugin.PanelOffsetX.Value; // gap between the store window and the panel
            if (storeWindow != null)
            {
                offsetX = TreasureMapsPlugin.PanelOffsetXJatify.Value;
            }

            RectTransform store_ = storeWindow != null ? storeWindow : StorePanelRect(store, parent);
            // The gap between the store and each panel is the 8 of StoreGap plus
            // JatifyArt.FrameSpread.
            float gap = StoreGap + JatifyArt.FrameSpread;
            // Local x measured from the parent's own centre, which is where the panels are anchored.
            float parentHalfWidth = parent.rect.width / 2f;
            float parentHalfHeight = parent.rect.height / 2f;

            // With no store window to read, storeLeft and storeRight stay at zero and storeTop
            // sits 20 below the canvas top; the store_ == null branch further down centres the
            // panels instead.
            float storeLeft = 0f, storeRight = 0f, storeTop = parentHalfHeight - 20f;
            if (store_ != null)
            {
                Vector3[] corners = new Vector3[4];
                store_.GetWorldCorners(corners);
                // Corner 1 is the top-left and corner 2 the top-right, converted from world space
                // into the parent's local space so they compare directly with anchoredPosition.
                storeLeft = parent.InverseTransformPoint(corners[1]).x;
                storeRight = parent.InverseTransformPoint(corners[2]).x;
                storeTop = parent.InverseTransformPoint(corners[1]).y;
            }
            // The configured vertical nudge, applied to the panels only.
            storeTop += TreasureMapsPlugin.PanelOffsetY.Value;

            // What each box takes at its base scale.
            float mapsWidth = panel.sizeDelta.x * mapsBaseScale.x;
            // Widths and heights at base scale, before this call's scaling. sizeDelta is the
            // panel's size here because its anchors are a single point.
            float mapsHeight = panel.sizeDelta.y * mapsBaseScale.y;
            float keysWidth = dungeons != null ? dungeons.sizeDelta.x * dungeonBaseScale.x : 0f;
            float keysGap = dungeons != null ? gap : 0f;
            // Free width on each side of the store.
            float freeRight = Mathf.Max(0f, parentHalfWidth - storeRight - gap - Mathf.Max(0f, offsetX));
            // Room on the left runs from the canvas's left edge at minus half the width to the
            // store's left edge, less the gap. With storeLeft at -300 on the same canvas: -300 +
            // 960 - 8 = 652.
            float freeLeft = Mathf.Max(0f, storeLeft + parentHalfWidth - gap);

            // Biggest scale at which every box still fits, for each layout.
            float scaleRight = freeRight / Mathf.Max(1f, mapsWidth + keysGap + keysWidth);
            // maps right, keys left
            float scaleLeft = dungeons != null ? Mathf.Min(freeRight / Mathf.Max(1f, mapsWidth), freeLeft / Mathf.Max(1f, keysWidth)) : 0f;
            // both left
            float scaleBoth = freeLeft / Mathf.Max(1f, mapsWidth + keysGap + keysWidth);

            // Both-right wins whenever it fits at full size; split and both-left are chosen only
            // if they shrink less. With 632 free on the right, 652 on the left, maps 400, keys 300
            // and gap 8: both-right gives 632 / 708 ≈ 0.89, split gives min(632/400, 652/300) =
            // 1.58, so split is chosen and later clamped to 1.
            int layout = LayoutBothRight;
            float scale = scaleRight;
            if (scale < 1f && scaleLeft > scale)
            {
                layout = LayoutSplit;    // one either side of the store beats both shrinking on one
                scale = scaleLeft;
            }

            if (scale < 1f && scaleBoth > scale)
            {
                layout = LayoutBothLeft; // maps then keys, both left
                scale = scaleBoth;
            }

            // The maps panel must also fit the screen's height.
            scale = Mathf.Min(scale, (2f * parentHalfHeight - PanelMargin) / Mathf.Max(1f, mapsHeight));
            // Never above base size and never below 0.45. The same factor scales both panels, so
            // they stay matched.
            scale = Mathf.Clamp(scale, SmallestPanelScale, 1f);

            panel.localScale = mapsBaseScale * scale;
            if (dungeons != null)
            {
                dungeons.localScale = dungeonBaseScale * scale;
            }

            mapsWidth *= scale;
            keysWidth *= scale;
            float scaledHeight = mapsHeight * scale;
            // The panel hangs from its top-left pivot, so its top is kept no higher than the
            // canvas's top and no lower than its scaled height above the canvas's bottom.
            float clampedY = Mathf.Clamp(storeTop, -parentHalfHeight + scaledHeight, parentHalfHeight);

            // Horizontal placement by layout. Both-right packs maps then keys to the right of
            // the store; split puts maps right and keys left; both-left packs maps then keys
            // leftward from the store's left edge.
            float mapsX;
            float dungeonsX;
            if (layout == LayoutBothRight)
            {
                // The configured offset is honoured only as far as the free space allows, and it
                // never moves the panel closer to the store than the gap.
                mapsX = storeRight + gap + Mathf.Max(0f, Mathf.Min(offsetX, freeRight - mapsWidth - keysGap - keysWidth));
                dungeonsX = mapsX + mapsWidth + gap;
            }
            else if (layout == LayoutSplit)
            {
                mapsX = storeRight + gap + Mathf.Max(0f, Mathf.Min(offsetX, freeRight - mapsWidth));
                // In the split layout, the keys panel's right edge sits one gap to the left of the
                // store.
                dungeonsX = storeLeft - gap - keysWidth;
            }
            else
            {
                // Both-left puts the maps panel's right edge one gap left of the store, then the
                // keys panel a further gap beyond it.
                mapsX = storeLeft - gap - mapsWidth;
                dungeonsX = mapsX - gap - keysWidth;
            }

            if (store_ == null)
            {
                // Without a store rectangle, the pair is centred on the canvas, maps first and
                // then keys.
                mapsX = -(mapsWidth + keysGap + keysWidth) / 2f;
                dungeonsX = mapsX + mapsWidth + gap;
            }

            if (!root.activeSelf && dungeons != null)
            {
                // With the maps panel hidden, the keys panel takes its place.
                if (store_ == null)
                {
                    dungeonsX = -keysWidth / 2f;
                }
                else if (layout == LayoutBothLeft)
                {
                    dungeonsX = storeLeft - gap - keysWidth;
                }
                else
                {
                    // Otherwise the keys panel takes the x position the maps panel would have had.
                    dungeonsX = mapsX;
                }
            }

            // The final clamp keeps the maps panel's left edge on the canvas, and its right edge
            // too wherever the panel is narrower than the canvas. The inner Max covers a panel
            // wider than the canvas.
            panel.anchoredPosition = new Vector2(Mathf.Clamp(mapsX, -parentHalfWidth, Mathf.Max(-parentHalfWidth, parentHalfWidth - mapsWidth)), clampedY);
            if (dungeons != null)
            {
                // The keys panel's scaled height, used like scaledHeight above so its foot stays
                // on screen.
                float keysHeight = dungeons.sizeDelta.y * dungeons.localScale.y;

                dungeons.anchoredPosition = new Vector2(
                    Mathf.Clamp(dungeonsX, -parentHalfWidth, Mathf.Max(-parentHalfWidth, parentHalfWidth - keysWidth)),
                    Mathf.Clamp(storeTop, -parentHalfHeight + keysHeight, parentHalfHeight)
                );
            }
        }

        /// <summary>
        /// Sizes the dungeon panel to its rows, never beyond the maps panel's height.
        /// </summary>
        private static void FitDungeonHeight(RectTransform keys, RectTransform maps)
        {
            int rows = dungeonList != null ? dungeonList.childCount : 0;
            // Wanted height is 100 for the header, then one 52-high slot per row (at least one)
            // plus 12, then 20 for the foot. For example, 4 rows give 100 + (208 + 12) + 20 = 340.
            float wanted = 100f + (Mathf.Max(1, rows) * LockedHintTextHeight + 12f) + 20f;
            // Never taller than the maps panel, whose height has already been matched to the
            // store.
            float maximum = maps.sizeDelta.y;

            float fitted = Mathf.Min(maximum, wanted);
            // Within half a pixel nothing is resized, so calling this on every placement costs
            // little.
            if (Mathf.Abs(keys.sizeDelta.y - fitted) < 0.5f) return;

            keys.sizeDelta = new Vector2(keys.sizeDelta.x, fitted);

            if (dungeonScroll != null)
            {
                // The scroll view gets the panel's height less the 100 header and 20 foot, but at
                // least 64. GrowScroll then moves every part of the same height with it.
                GrowScroll(dungeonScroll, dungeonList, Mathf.Max(64f, fitted - 100f - 20f));
            }
        }

        /// <summary>
        /// Sizes the maps panel to the height of the store's window, growing or shrinking its
        /// list with it. A store window that cannot be read leaves the panel at its base height.
        /// </summary>
        private static void MatchHeight(RectTransform panel, RectTransform store, RectTransform parent)
        {
            // There is nothing to match against until Ensure has recorded a base height and found
            // the maps scroll view.
            if (mapsScroll == null || baseHeight <= 0f)
            {
                return;
            }

            float height = baseHeight;  // a store window that cannot be read leaves it alone
            if (store != null)
            {
                Vector3[] corners = new Vector3[4];
                store.GetWorldCorners(corners);
                float top = parent.InverseTransformPoint(corners[1]).y;
                float bottom = parent.InverseTransformPoint(corners[0]).y;
                // The store's height is in parent units; dividing by the panel's current scale
                // gives the unscaled sizeDelta that renders at that height. A store 600 tall with
                // the panel at scale 0.8 wants 750.
                float wanted = (top - bottom) / Mathf.Max(SmallestScale, panel.localScale.y);
                if (wanted > 0f)
                {
                    height = wanted;
                }
            }

            // Repeated placement at an unchanged height stops here, before touching the scroll
            // view.
            if (Mathf.Abs(panel.sizeDelta.y - height) < SizeTolerance)
            {
                return;
            }

            panel.sizeDelta = new Vector2(panel.sizeDelta.x, height);

            // The scroll view changes by the same amount as the panel, but never goes below 120. A
            // base panel of 700 with a 500 list, matched to 600, gives a 400 list.
            float extra = Mathf.Max(SmallestScrollHeight, baseScrollHeight + (height - baseHeight));
            GrowScroll(mapsScroll, listContent, extra);
        }

        /// <summary>
        /// Resizes the scroll view and every non-stretched part inside it that is as tall as
        /// the scroll view, leaving the content and its rows alone.
        /// </summary>
        private static void GrowScroll(RectTransform scroll, RectTransform content, float height)
        {
            // current is taken before anything is resized, so every part is measured against the
            // view's old height.
            float current = scroll.sizeDelta.y;
            float difference = height - current;
            if (Mathf.Abs(difference) < 0.5f)
            {
                return;
            }

            // The view itself is among the transforms returned; its height matches trivially, so
            // it is resized along with its viewport and mask.
            foreach (RectTransform inner in scroll.GetComponentsInChildren<RectTransform>(true))
            {
                // The content and its rows keep their own heights; the layout group and size
                // fitter handle those.
                if (inner == content || (content != null && inner.IsChildOf(content)))
                {
                    continue;
                }

                if (!Mathf.Approximately(inner.anchorMin.y, inner.anchorMax.y))
                {
                    continue;   // stretched: already follows its parent
                }

                float innerHeight = inner.sizeDelta.y;
                if (innerHeight < current * ScrollMatchShare || innerHeight > current + ScrollMatchSlack)
                {
                    continue;   // not the same body as the scroll view
                }

                // Each part grows by the view's difference rather than being set to the target
                // height, so any slack it already had is kept.
                inner.sizeDelta = new Vector2(inner.sizeDelta.x, innerHeight + difference);
            }
        }


        /// <summary>The list's own scroll view: the ancestor whose parent is the panel.</summary>
        private static RectTransform ScrollOf(RectTransform list, Transform root)
        {
            // Walks up from the content until the parent is the panel root; if the list is not
            // under that root, the walk ends at null and null is returned.
            Transform current = list;
            while (current != null && current.parent != root)
            {
                current = current.parent;
            }

            return current as RectTransform;
        }

        private static PanelParts BuildPanel(Transform parent, string name, string titleToken, string subtitleToken,
            float width, float height, float listBottom)
        {
            GUIManager gui = GUIManager.Instance;
            Vector2 centre = Centre;
            Vector2 top = TopCentre;

            PanelParts panel = new PanelParts();
            // The wood panel starts anchored to its parent's centre; Ensure and the placement code
            // move it afterwards.
            panel.Root = gui.CreateWoodpanel(parent, centre, centre, Vector2.zero, width, height, false);
            panel.Root.name = name;

            // Titles, countdown and list span the panel's width less a 20 margin on each side.
            float textWidth = width - 2f * PanelMargin;
            MakeText(Localization.instance.Localize(titleToken), panel.Root.transform, top, new Vector2(0f, -TitleTop), textWidth, TitleHeight,
                TitleFontSize, gui.ValheimOrange, TextAnchor.MiddleCenter, gui.NorseBold);
            MakeText(Localization.instance.Localize(subtitleToken), panel.Root.transform, top, new Vector2(0f, -SubtitleTop), textWidth, SmallTextHeight,
                SmallFontSize, gui.ValheimBeige, TextAnchor.MiddleCenter, gui.AveriaSerif);

            panel.Countdown = MakeText("", panel.Root.transform, top, new Vector2(0f, -CountdownTop), textWidth, SmallTextHeight,
                SmallFontSize, gui.ValheimYellow, TextAnchor.MiddleCenter, gui.AveriaSerif);

            panel.BarWidth = width - BarSideMargin * 2;
            GameObject barObject = new GameObject("CountdownBar", typeof(RectTransform), typeof(Image));
            barObject.transform.SetParent(panel.Root.transform, false);
            RectTransform barRect = (RectTransform)barObject.transform;
            barRect.anchorMin = top;
            barRect.anchorMax = top;
            barRect.sizeDelta = new Vector2(panel.BarWidth, BarHeight);
            barRect.anchoredPosition = new Vector2(0f, -BarTop);
            Image barImage = barObject.GetComponent<Image>();
            barImage.color = BarBackColour;
            barImage.raycastTarget = false;

            GameObject fillObject = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            fillObject.transform.SetParent(barObject.transform, false);
            panel.Fill = (RectTransform)fillObject.transform;
            // The fill stretches vertically across the trough and grows rightward from its left
            // edge as UpdateCountdown sets its width.
            panel.Fill.anchorMin = BottomLeft;
            panel.Fill.anchorMax = TopLeft;
            panel.Fill.pivot = MiddleLeft;
            panel.Fill.anchoredPosition = Vector2.zero;
            panel.Fill.sizeDelta = Vector2.zero;
            Image fillImage = fillObject.GetComponent<Image>();
            fillImage.color = gui.ValheimOrange;
            fillImage.raycastTarget = false;

            // The list starts 138 below the top and stops listBottom above the foot, and is at
            // least 120 high. A 700-high panel with listBottom 310 gives 700 - 138 - 310 = 252.
            float bodyHeight = Mathf.Max(SmallestScrollHeight, height - PanelListTop - listBottom);
            panel.List = MakeScrollList(panel.Root.transform, top, new Vector2(0f, -PanelListTop), textWidth, bodyHeight, ListShade);
            // Panels are built hidden; Show, OpenBountyBoard and UpdateAccess decide when each one
            // appears.
            panel.Root.SetActive(false);
            return panel;
        }

        private const float ListShade = 0.35f;
        private const float ActiveListShade = 0.2f;   // the maps-in-flight box: a touch lighter than a row
        private const float ScrollbarWidth = 8f;
        private const float ScrollbarHandle = 6f;

        private const int ListPaddingLeft = 4;
        private const int ListPaddingRight = 14;
        private const int ListPaddingVertical = 4;

        /// <summary>A vertical scroll view whose content stacks its rows top to bottom and
        /// grows to fit them.</summary>
        private static RectTransform MakeScrollList(Transform parent, Vector2 anchor, Vector2 topCenter, float width, float height, float shade)
        {
            GUIManager gui = GUIManager.Instance;
            // Vertical scrolling only, with an 8-wide scrollbar and a black background at the
            // given alpha.
            GameObject container = gui.CreateScrollView(parent, false, true, ScrollbarWidth, ScrollbarHandle,
                gui.ValheimScrollbarHandleColorBlock, new Color(0f, 0f, 0f, shade), width, height);

            RectTransform containerRect = (RectTransform)container.transform;
            containerRect.anchorMin = anchor;
            containerRect.anchorMax = anchor;
            containerRect.pivot = TopCentre;
            containerRect.anchoredPosition = topCenter;

            ScrollRect scroll = container.GetComponentInChildren<ScrollRect>();
            // One wheel notch moves the list by ScrollSpeed, 40 pixels.
            scroll.scrollSensitivity = ScrollSpeed;

            RectTransform content = scroll.content;
            // The content stretches across the view's width and hangs from its top, so rows start
            // at the top and any overflow scrolls downward.
            content.anchorMin = TopLeft;
            content.anchorMax = TopRight;
            content.pivot = TopCentre;
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = new Vector2(0f, content.sizeDelta.y);

            VerticalLayoutGroup layout = GetOrAdd<VerticalLayoutGroup>(content.gameObject);
            // Rows take the full width but keep the heights their own LayoutElements ask for.
            layout.childControlWidth = true;
            layout.childForceExpandWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandHeight = false;
            layout.spacing = RowSpacing;
            layout.padding = new RectOffset(ListPaddingLeft, ListPaddingRight, ListPaddingVertical, ListPaddingVertical);

            // PreferredSize grows the content to the height of its stacked rows, which gives the
            // ScrollRect something to scroll.
            ContentSizeFitter fitter = GetOrAdd<ContentSizeFitter>(content.gameObject);
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            return content;
        }

        private static bool Ensure(StoreGui store)
        {
            Transform parent = PanelParent(store);
            // Jatify's host, when it offers one, is where the maps and keys panels end up; the
            // bounty panel always stays on the canvas parent.
            Transform mountTarget = JatifyCompat.Host() ?? parent;
            // A maps panel whose parent no longer matches is destroyed and rebuilt, and so is one
            // whose bounty partner is lost or under another parent.
            if (root != null && (root.transform.parent != mountTarget || bountyRoot == null || bountyRoot.transform.parent != parent))
            {
                UnityEngine.Object.Destroy(root);
                root = null;
            }

            // The bounty and keys panels are rebuilt whenever the maps panel is, so all three
            // always come from the same build.
            if (bountyRoot != null && (root == null || bountyRoot.transform.parent != parent))
            {
                UnityEngine.Object.Destroy(bountyRoot);
                bountyRoot = null;
            }

            if (dungeonRoot != null && (root == null || dungeonRoot.transform.parent != mountTarget))
            {
                UnityEngine.Object.Destroy(dungeonRoot);
                dungeonRoot = null;
            }

            if (root != null)
            {
                return true;
            }

            GUIManager gui = GUIManager.Instance;
            // Without Jotunn's GUI manager or a canvas to build on, nothing is created and the
            // callers show nothing.
            if (gui == null || parent == null)
            {
                return false;
            }

            float mapsWidth = TreasureMapsPlugin.MapPanelWidth.Value;
            // The bounty panel's width.
            float width = TreasureMapsPlugin.PanelWidth.Value;

            float height = PanelHeight(parent);
            Vector2 foot = BottomCentre;
            const float footOffset = 310f;  // distance from the bottom; raise to move the lists up

            // The maps list stops 310 above the foot, which leaves room for the divider, the hunts
            // header and the hunts list below it.
            PanelParts maps = BuildPanel(parent, "TreasureMaps_HildirPanel", "$tm_panel_title", "$tm_panel_subtitle",
                mapsWidth, height, footOffset);
            root = maps.Root;
            // Forgetting the signature makes the next Refresh fill the new, empty list.
            builtSignature = null;
            mapsBaseScale = Vector3.zero;
            dungeonBaseScale = Vector3.zero;

            if (mountTarget != parent)
            {
                // Under Jatify the panel moves onto its host.
                JatifyCompat.MoveToJatify(root.transform, parent);
            }


            // The base heights are taken from the panel as built, for MatchHeight to grow from.
            mapsScroll = ScrollOf(maps.List, root.transform);
            baseHeight = height;
            baseScrollHeight = mapsScroll != null ? mapsScroll.sizeDelta.y : 0f;

            restockText = maps.Countdown;
            restockFill = maps.Fill;
            restockBarWidth = maps.BarWidth;
            listContent = maps.List;

            // A thin divider between the map list and the maps-in-flight section, with a
            // header showing how many are in flight out of the maximum.
            GameObject spacer = new GameObject("HuntsSpacer", typeof(RectTransform), typeof(Image));
            spacer.transform.SetParent(root.transform, false);
            RectTransform spacerRect = (RectTransform)spacer.transform;
            spacerRect.anchorMin = foot;
            spacerRect.anchorMax = foot;
            spacerRect.sizeDelta = new Vector2(mapsWidth - 2f * PanelMargin, SpacerHeight);
            // The divider sits 303 above the foot, just below the end of the maps list at 310.
            spacerRect.anchoredPosition = new Vector2(0f, 303f);
            Image spacerImage = spacer.GetComponent<Image>();
            spacerImage.color = SpacerColour;
            spacerImage.raycastTarget = false;

            // The header sits 284 above the foot, between the divider and the top of the hunts
            // list at 268.
            activeHeader = MakeText("", root.transform, foot, new Vector2(0f, ActiveListTop + ActiveHeaderOffset), mapsWidth - 2f * PanelMargin,
                ActiveHeaderHeight, ActiveHeaderFontSize, gui.ValheimOrange, TextAnchor.MiddleLeft, gui.AveriaSerifBold);

            // The active hunts box, a touch lighter than the map list.
            activeRoot = MakeScrollList(root.transform, foot, new Vector2(0f, ActiveListTop),
                mapsWidth - 2f * PanelMargin, ActiveListHeight, ActiveListShade);

            // The bounty panel's list runs down to 24 above its foot; it has no hunts section.
            PanelParts bounty = BuildPanel(parent, "TreasureMaps_BountyPanel", "$tm_bounty_title", "$tm_bounty_subtitle",
                width, height, BountyListBottom);

            bountyRoot = bounty.Root;
            bountyCountdown = bounty.Countdown;
            bountyFill = bounty.Fill;
            bountyBarWidth = bounty.BarWidth;
            bountyList = bounty.List;

            PanelParts dungeons = BuildPanel(parent, "TreasureMaps_DungeonPanel", "$tm_dungeon_title", "$tm_dungeon_subtitle",
                TreasureMapsPlugin.DungeonPanelWidth.Value, height, DungeonListBottom);
            dungeonRoot = dungeons.Root;

            // The dungeon panel has no countdown.
            dungeons.Countdown.gameObject.SetActive(false);
            // The bar's trough is the fill's parent; hiding it hides the fill with it.
            if (dungeons.Fill != null && dungeons.Fill.parent != null)
            {
                dungeons.Fill.parent.gameObject.SetActive(false);
            }

            dungeonList = dungeons.List;
            dungeonScroll = ScrollOf(dungeons.List, dungeonRoot.transform);
            if (dungeonScroll != null)
            {
                // key list starts 100 px under the panel's top
                dungeonScroll.anchoredPosition = new Vector2(0f, -DungeonListTop);
            }

            if (mountTarget != parent)
            {
                JatifyCompat.MoveToJatify(dungeonRoot.transform, parent);
            }

            // Skin runs after the move to Jatify, so the keys panel is styled in its final place.
            JatifyStyle.Skin(dungeonRoot, (RectTransform)dungeonRoot.transform);

            // The board blocks input, so the way back has to be in the panel itself.
            boardClose = MakeButton("X", bountyRoot.transform, TopRight, new Vector2(-CloseButtonInset, -CloseButtonInset),
                CloseButtonSize, CloseButtonSize, CloseBountyBoard);
            boardClose.gameObject.SetActive(false);

            JatifyStyle.Skin(root, (RectTransform)root.transform);
            JatifyStyle.Skin(bountyRoot, (RectTransform)bountyRoot.transform);

            // Recolour the two countdown fills that would otherwise stay Valheim orange.
            if (JatifyStyle.Available)
            {
                // Both fills share the same accent colour, keeping their current colour where the
                // style has no accent.
                foreach (RectTransform fillRect in new[] { restockFill, bountyFill })
                {
                    Image fillImage = fillRect != null ? fillRect.GetComponent<Image>() : null;
                    if (fillImage != null)
                    {
                        fillImage.color = JatifyStyle.Colour("accent", fillImage.color);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Restyles a list's rows under Jatify: map rows, headings and other rows each get
        /// their own look; the empty-list line loses its frame and dims its text.
        /// </summary>
        private static void StyleRows(RectTransform container)
        {
            if (container == null || !JatifyStyle.Available)
            {
                return;
            }

            foreach (Transform row in container)
            {
                // Dungeon rows are named Map_Dungeon_, so they match here and get the map-row
                // look.
                if (row.name.StartsWith("Map_"))
                {
                    JatifyStyle.SkinPlainRow(row.gameObject);
                }
                else if (row.name == "NoHunts")
                {
                    Image image = row.GetComponent<Image>();
                    if (image != null)
                    {
                        image.color = Color.clear;
                    }
                    foreach (Text text in row.GetComponentsInChildren<Text>(true))
                    {
                        text.color = JatifyStyle.Colour("dim", text.color);
                    }
                }
                else if (row.name.StartsWith("Biome_"))
                {
                    // Biome headers are styled as headings.
                    JatifyStyle.SkinHeading(row.gameObject, 12f);
                }
                else
                {
                    // Anything else, such as bounty rows, hunt rows or the locked hint, gets the
                    // general row look and is skinned with no rect.
                    JatifyStyle.SkinRow(row.gameObject);
                    JatifyStyle.Skin(row.gameObject, null);
                }
            }
        }

        /// <summary>
        /// The panels' height: the configured one, or else enough for the header and one
        /// row per bounty biome, capped by the screen and never below a minimum.
        /// </summary>
        private static float PanelHeight(Transform parent)
        {
            float configured = TreasureMapsPlugin.PanelHeight.Value;
            if (configured > 0f)
            {
                // Any positive setting is used as it is, with no screen cap and no minimum.
                return configured;
            }

            int bountyBiomes = 0;
            foreach (BiomeDef def in BiomeCatalog.All)
            {
                if (def.Enabled.Value && BiomeCatalog.Offers(def, HuntKind.Bounty))
                {
                    bountyBiomes++;
                }
            }

            // 162 for the header and list top, one 60-high row plus 4 of spacing per bounty biome,
            // and 16 at the foot. Six bounty biomes give 162 + 6 × 64 + 16 = 562.
            float wanted = 162f + (bountyBiomes * (BountyRowHeight + RowSpacing)) + PanelBottomPadding;
            RectTransform parentRect = parent as RectTransform;
            if (parentRect != null && parentRect.rect.height > 0f)
            {
                // ...and no taller than the screen allows.
                wanted = Mathf.Min(wanted, parentRect.rect.height - ScreenMargin);
            }

            // The 520 floor wins even over the screen cap, so a very short canvas still gets a
            // panel 520 high.
            return Mathf.Max(wanted, SmallestPanelHeight);
        }

        /// <summary>Returns the existing component, or adds one.</summary>
        private static T GetOrAdd<T>(GameObject go) where T : Component
        {
            T existing = go.GetComponent<T>();
            return existing != null ? existing : go.AddComponent<T>();
        }

        private static Text MakeText(string text, Transform parent, Vector2 anchor, Vector2 position,
            float width, float height, int size, Color color, TextAnchor alignment, Font font)
        {
            // The anchor is used for both min and max, so the text is placed by a single point and
            // sized by width and height.
            GameObject go = GUIManager.Instance.CreateText(text, parent, anchor, anchor, position,
                font, size, color, true, Color.black, width, height, false);

            Text label = go.GetComponent<Text>();
            label.alignment = alignment;
            // Labels catch no raycasts by default; AddTooltip turns this back on for the labels
            // that need hovering.
            label.raycastTarget = false;
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Text wraps across the width, and extra lines may run past the height rather than
            // being cut off.
            label.verticalOverflow = VerticalWrapMode.Overflow;
            return label;
        }

        /// <summary>
        /// A button through Jotunn's factory, with its select and hover sounds removed.
        /// </summary>
        private static Button MakeButton(string text, Transform parent, Vector2 anchor, Vector2 position,
            float width, float height, System.Action onClick)
        {
            // The anchor is used for both min and max, as in MakeText, so callers can move and
            // resize the button afterwards.
            GameObject go = GUIManager.Instance.CreateButton(text, parent, anchor, anchor, position, width, height);
            Button button = go.GetComponent<Button>();

            button.onClick.AddListener(() => {
                onClick();
            });

            // Clearing the select and enter prefabs silences the button's select and hover sounds
            // while keeping the component.
            ButtonSfx sfx = go.GetComponent<ButtonSfx>();
            if (sfx != null)
            {
                sfx.m_selectSfxPrefab = null;
                sfx.m_enterSfxPrefab = null;
            }
            return button;
        }

        // Valheim's tooltip prefab, taken once from the store's own list element or any
        // other loaded UITooltip.
        private static GameObject TooltipPrefab()
        {
            // Cached after the first success, so the search below runs only until a prefab is
            // found.
            if (tooltipPrefab != null)
            {
                return tooltipPrefab;
            }

            StoreGui store = StoreGui.instance;
            UITooltip source = store != null && store.m_listElement != null ? store.m_listElement.GetComponent<UITooltip>() : null;
            if (source != null && source.m_tooltipPrefab != null)
            {
                return tooltipPrefab = source.m_tooltipPrefab;
            }

            // FindObjectsOfTypeAll also returns inactive objects, so any loaded UITooltip with a
            // prefab will do.
            foreach (UITooltip any in Resources.FindObjectsOfTypeAll<UITooltip>())
            {
                if (any != null && any.m_tooltipPrefab != null)
                {
                    return tooltipPrefab = any.m_tooltipPrefab;
                }
            }

            // Nothing is cached on failure, so CreateTooltip tries the search again on its next
            // attempt.
            return null;
        }

        /// <summary>
        /// Attaches a tooltip trigger to anything raycastable. The target's own raycast is
        /// switched on, since labels are made with it off.
        /// </summary>
        private static void AddTooltip(GameObject target, string topic, string text)
        {
            Graphic graphic = target.GetComponent<Graphic>();
            if (graphic != null)
            {
                // The row's Image or the label's Text has to catch the pointer for the trigger to
                // see it.
                graphic.raycastTarget = true;
            }

            MapTooltipTrigger trigger = target.AddComponent<MapTooltipTrigger>();
            // FollowPointer reads Topic and Text when it fills in the tooltip.
            trigger.Topic = topic;
            trigger.Text = text;
        }

        internal static void ShowTooltip(MapTooltipTrigger owner)
        {
            if (root == null || owner == null)
            {
                return;
            }

            // A new owner restarts the half-second delay, and a tooltip already up for another row
            // is hidden until the delay passes.
            tooltipOwner = owner;
            tooltipShowAt = Time.time + TooltipDelay;
            if (tooltip != null)
            {
                tooltip.SetActive(false);
            }
        }

        internal static void HideTooltip(MapTooltipTrigger owner)
        {
            // A leave from a row that no longer owns the tooltip is ignored, so moving from one
            // row to the next does not hide the newer one; null always hides.
            if (owner != null && owner != tooltipOwner)
            {
                return;
            }

            tooltipOwner = null;
            if (tooltip != null)
            {
                tooltip.SetActive(false);
            }
        }

        /// <summary>
        /// The single tooltip, made under the same transform as the panels and at the maps
        /// panel's scale.
        /// </summary>
        private static bool CreateTooltip()
        {
            Transform parent = root != null ? root.transform.parent : null;
            GameObject prefab = TooltipPrefab();
            if (parent == null || prefab == null)
            {
                return false;
            }

            if (tooltip != null && tooltip.transform.parent == parent)
            {
                return true;   // already made where the panels are
            }

            // A tooltip left under an old parent, after the panels were rebuilt elsewhere, is
            // destroyed and made again.
            if (tooltip != null)
            {
                UnityEngine.Object.Destroy(tooltip);
            }

            tooltip = UnityEngine.Object.Instantiate(prefab, parent);
            tooltip.name = "TreasureMaps_Tooltip";
            // The maps panel's scale is copied once, when the tooltip is created.
            tooltip.transform.localScale = root.transform.localScale;

            // Nested canvases follow the tooltip's own sorting.
            foreach (Canvas canvas in tooltip.GetComponentsInChildren<Canvas>(true))
            {
                if (canvas.gameObject != tooltip)
                {
                    // Nested canvases stop sorting on their own, so DrawOnTop's order on the
                    // tooltip decides where all of it draws.
                    canvas.overrideSorting = false;
                }
            }

            JatifyStyle.SkinTooltip(tooltip);

            // The tooltip never catches the pointer itself.
            CanvasGroup visibility = GetOrAdd<CanvasGroup>(tooltip);
            visibility.blocksRaycasts = false;
            visibility.interactable = false;
            // Every graphic is switched off as well, because an inner graphic would otherwise
            // still take the hover away from the row beneath.
            foreach (Graphic graphic in tooltip.GetComponentsInChildren<Graphic>(true))
            {
                graphic.raycastTarget = false;
            }

            tooltip.SetActive(false);
            return true;
        }

        private static void SetTooltipText(string childName, string value)
        {
            // The prefab's children named Topic and Text hold TMP labels; a child that is missing
            // is skipped.
            Transform child = Utils.FindChild(tooltip.transform, childName, Utils.IterativeSearchType.DepthFirst);
            TMP_Text label = child != null ? child.GetComponent<TMP_Text>() : null;
            if (label != null)
            {
                label.text = value ?? "";
            }
        }

        /// <summary>
        /// Shows the tooltip once its delay has passed and keeps it at the pointer; hides it
        /// when its owner goes away.
        /// </summary>
        private static void FollowPointer()
        {
            // Nothing shows without an owner, and an owner that has gone inactive, such as a row
            // in a hidden panel, also hides the tooltip.
            if (tooltipOwner == null || !tooltipOwner.gameObject.activeInHierarchy)
            {
                if (tooltipOwner != null)
                {
                    HideTooltip(null);
                }

                return;
            }

            if (Time.time < tooltipShowAt)
            {
                return;
            }

            // Text is filled in only when the tooltip comes up, not on every frame it stays up.
            if (tooltip == null || !tooltip.activeSelf)
            {
                if (!CreateTooltip())
                {
                    return;
                }

                SetTooltipText("Topic", tooltipOwner.Topic);
                SetTooltipText("Text", tooltipOwner.Text);
                tooltip.SetActive(true);
                JatifyCompat.DrawOnTop(tooltip, TooltipSortOffset);
                tooltip.transform.SetAsLastSibling();
            }

            // Placement runs every frame while shown, so the tooltip follows the pointer.
            PlaceTooltip();
        }

        private static void PlaceTooltip()
        {
            // The frame's bottom-right corner goes TooltipGap up and left of the pointer;
            // where that would leave the screen it moves to the right, or below.
            Vector3 pointer = ZInput.pointerPosition;
            // Moving to the pointer first means the frame's corners are read relative to the
            // pointer, so the shift below is measured from where it now sits.
            tooltip.transform.position = pointer;

            RectTransform first = tooltip.transform.childCount > 0 ? tooltip.transform.GetChild(0) as RectTransform : null;

            if (first == null)
                return; // no frame to measure

            Vector3[] corners = new Vector3[CornerCount];
            first.GetWorldCorners(corners);
            float width = corners[CornerTopRight].x - corners[CornerTopLeft].x;
            float height = corners[CornerTopLeft].y - corners[CornerBottomLeft].y;

            // The default shift puts the frame's bottom-right corner TooltipGap left of and above
            // the pointer. With the pointer at (500, 300) and a gap of 18, that corner lands at
            // (482, 318).
            Vector3 shift = new Vector3(pointer.x - TooltipGap - corners[CornerBottomRight].x,
                pointer.y + TooltipGap - corners[CornerBottomRight].y, 0f);
            // If the frame's width plus the gap would pass the screen's left edge, it flips to the
            // right of the pointer, its bottom-left corner leading.
            if (pointer.x - TooltipGap - width < 0f)
            {
                shift.x = pointer.x + TooltipGap - corners[CornerBottomLeft].x;   // no room on its left: goes right
            }

            // If it would pass the screen's top, it flips below the pointer, hanging from its
            // top-left corner.
            if (pointer.y + TooltipGap + height > Screen.height)
            {
                shift.y = pointer.y - TooltipGap - corners[CornerTopLeft].y;      // no room above: goes below
            }

            tooltip.transform.position += shift;
        }

        private static string MapTooltip(BiomeDef def, HuntKind kind)
        {
            string text;
            if (kind == HuntKind.Fishing)
            {
                text = Localization.instance.Localize("$tm_tip_fishing", new[] { def.DisplayName });
            }
            else if (kind == HuntKind.Shipwreck)
            {
                text = Localization.instance.Localize("$tm_tip_shipwreck");
                // A shipwreck's loot comes from the biome that LootBiome maps it to, and that
                // biome is named only when it has a definition.
                BiomeDef lootDef = BiomeCatalog.Get(BiomeCatalog.LootBiome(def.Biome));
                if (lootDef != null)
                {
                    text += "\n\n" + Localization.instance.Localize("$tm_tip_shipwreck_loot", new[] { lootDef.DisplayName });
                }
            }
            else
            {
                if (kind == HuntKind.Bounty)
                {
                    // Bounties return early, without the fishing note added at the end.
                    return Localization.instance.Localize("$tm_tip_bounty");
                }

                if (kind == HuntKind.Guardian)
                {
                    // The minimum and maximum settings are ordered here, so a reversed pair still
                    // reads sensibly: min 3 and max 1 read as 1-3, and equal values as a single
                    // number.
                    int lowStars = Mathf.Min(TreasureMapsPlugin.GuardianMinStars.Value, TreasureMapsPlugin.GuardianMaxStars.Value);
                    int highStars = Mathf.Max(TreasureMapsPlugin.GuardianMinStars.Value, TreasureMapsPlugin.GuardianMaxStars.Value);
                    string starRange = lowStars == highStars ? lowStars.ToString() : lowStars + "-" + highStars;

                    text = Localization.instance.Localize("$tm_tip_guardian", new[] { starRange, def.DisplayName });
                }
                else
                {
                    text = Localization.instance.Localize("$tm_tip_chest", new[] { def.DisplayName });
                }
            }

            if (kind == HuntKind.Fishing)
            {
                text += "\n\n" + Localization.instance.Localize("$tm_tip_fish_how") + "\n\n" + Localization.instance.Localize("$tm_tip_bait");
            }

            return text;
        }

        private static void ClearChildren(Transform parent)
        {
            // Runs backwards so the indices stay valid. Each child is deactivated before Destroy,
            // because Destroy only takes effect at the end of the frame and an inactive child
            // drops out of the layout straight away.
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                GameObject child = parent.GetChild(i).gameObject;
                child.SetActive(false);
                UnityEngine.Object.Destroy(child);
            }
        }

        private static void Refresh()
        {
            // Cleared first, so anything that marks the panel dirty during this rebuild causes
            // another rebuild next frame instead of being lost.
            dirty = false;

            Player player = Player.m_localPlayer;
            if (root == null || player == null)
            {
                return;
            }

            GUIManager gui = GUIManager.Instance;
            // The tracked values are recorded before building, so the rows, the signature and
            // Tick's next comparison all see the same coins and periods.
            lastCoins = PlayerCoins();
            lastPeriod = TreasureHuntManager.CurrentPeriod();
            lastBountyPeriod = TreasureHuntManager.CurrentBountyPeriod();
            UpdateCountdown();
            UpdateAccess(player);

            // Bounty rows have no signature and are rebuilt on every refresh.
            RefreshBounties(player, gui);

            string signature = ListSignature(player);
            // Rebuilding only on a new signature keeps the row under the pointer alive across
            // refreshes. An empty list forces a build, as after Ensure has made a new panel.
            if (signature != builtSignature || listContent.childCount == 0)
            {
                builtSignature = signature;
                ClearChildren(listContent);

                Sprite coinIcon = CoinIcon();
                foreach (BiomeDef def in BiomeCatalog.All)
                {
                    if (!def.Enabled.Value || !BiomeCatalog.IsUnlocked(def, player))
                    {
                        continue;
                    }

                    BuildBiome(def, player, coinIcon, gui);
                }

                // The hint comes after every unlocked biome, at the foot of the list.
                if (BiomeCatalog.AnyLocked(player))
                {
                    BuildLockedHint(gui);
                }

                RefreshDungeons(player, coinIcon, gui);

                StyleRows(listContent);
                StyleRows(dungeonList);
            }

            StyleRows(bountyList);
            // The hunts list is redrawn on every refresh, besides its once-a-second timer.
            RefreshActive();
        }

        /// <summary>
        /// Everything that decides what the map rows show, and how - nothing more. Stock is
        /// in it because a sell-out must appear the moment it happens, wherever it came from.
        /// </summary>
        private static string ListSignature(Player player)
        {
            StringBuilder sig = new StringBuilder();
            TreasureHuntManager manager = TreasureHuntManager.Instance;
            // The header covers what affects every row: coins for affordability, the period, the
            // no-cost cheat, the owned count against the limit, a pending purchase, the dungeon
            // setting and the styling state.
            sig.Append(lastCoins).Append('|').Append(lastPeriod).Append('|')
                .Append(player.NoCostCheat()).Append('|')
                .Append(manager != null ? manager.OwnedCount() : -1).Append('|')
                .Append(manager != null && manager.BuyPending).Append('|')
                .Append(TreasureMapsPlugin.DungeonsEnabled.Value).Append('|')
                .Append(JatifyStyle.Available).Append('|')
                .Append(JatifyArt.Wood);
            foreach (BiomeDef def in BiomeCatalog.All)
            {
                if (!def.Enabled.Value || !BiomeCatalog.IsUnlocked(def, player))
                {
                    continue;
                }

                sig.Append('#').Append(def.Key);
                foreach (HuntKind kind in def.Kinds)
                {
                    // For each kind of an unlocked biome, its remaining stock and price. Two
                    // kinds, one with 2 left at 50 and one with 0 left at 80, add ",2:50,0:80".
                    sig.Append(',').Append(TreasureHuntManager.Remaining(def, kind)).Append(':').Append(BiomeCatalog.PriceOf(def, kind));
                }

                if (DungeonKeys.Offers(def))
                {
                    // Key price, keys remaining and tier go in too, so the key rows, which rebuild
                    // on this same signature, also change the moment any of them does.
                    sig.Append(",k").Append(DungeonKeys.Price(def)).Append(':').Append(TreasureHuntManager.KeysRemaining(def)).Append(':').Append(DungeonKeys.Tier(def));
                }
            }

            return sig.ToString();
        }

        // A fixed-height, shaded row for a list.
        private static GameObject MakeRow(RectTransform parent, string name, float height, float shade)
        {
            GameObject row = new GameObject(name, typeof(RectTransform), typeof(LayoutElement), typeof(Image));
            row.transform.SetParent(parent, false);

            LayoutElement layout = row.GetComponent<LayoutElement>();
            // Minimum and preferred height are both fixed, so the vertical layout group gives
            // every row exactly this height.
            layout.minHeight = height;
            layout.preferredHeight = height;

            Image frame = row.GetComponent<Image>();
            frame.color = new Color(0f, 0f, 0f, shade);
            // Rows do not catch the pointer unless AddTooltip turns this back on.
            frame.raycastTarget = false;
            return row;
        }

        /// <summary>
        /// One line at the end of the map list saying not every biome is open yet.
        /// </summary>
        private static void BuildLockedHint(GUIManager gui)
        {
            GameObject row = MakeRow(listContent, "LockedHint", LockedHintHeight, LockedHintShade);
            // The first argument is the returned count capped at 3 and the second is 3, so the
            // hint never reads more than 3 of 3.
            MakeText(Localization.instance.Localize("$tm_locked_hint", new[]
            {
                Mathf.Min(HildirChests.Returned(), 3).ToString(), 3.ToString()
            }), row.transform, Centre, Vector2.zero,
                TreasureMapsPlugin.MapPanelWidth.Value - LockedHintMargin, LockedHintTextHeight, SmallFontSize, gui.ValheimBeige, TextAnchor.MiddleCenter,
                gui.AveriaSerif);
        }

        private const float BiomeHeaderShade = 0.45f;   // biome group header shade
        private const float BiomeHeaderLeft = 124f;      // indentation of the biome name
        private const float BiomeHeaderWidth = 228f;
        private const float BiomeHeaderTextHeight = 26f;
        private const int BiomeHeaderFontSize = 20;

        // Different shades so rows do not merge into a single box.
        private const float RowShade = 0.25f;
        private const float BountyRowShade = 0.30f;

        private static void BuildBiome(BiomeDef def, Player player, Sprite coinIcon, GUIManager gui)
        {
            Vector2 left = MiddleLeft;
            // The header is added even if every kind below is then skipped.
            GameObject header = MakeRow(listContent, "Biome_" + def.Key, HeaderHeight, BiomeHeaderShade);
            MakeText(def.DisplayName, header.transform, left,
                new Vector2(BiomeHeaderLeft, 0f), BiomeHeaderWidth, BiomeHeaderTextHeight, BiomeHeaderFontSize,
                gui.ValheimOrange, TextAnchor.MiddleLeft, gui.AveriaSerifBold);

            foreach (HuntKind kind in def.Kinds)
            {
                // A kind with no configured stock is never listed, unlike one that is only sold
                // out, which shows a disabled sold-out button.
                if (BiomeCatalog.StockOf(def, kind) <= 0)
                {
                    continue;
                }

                // A guardian map needs a guardian for the biome: with none, the map is not offered.
                if (kind == HuntKind.Guardian && BiomeCatalog.GetGuardians(def.Biome).Count == 0)
                {
                    continue;
                }

                BuildMapRow(def, kind, player, coinIcon, gui);
            }
        }

        private static void BuildMapRow(BiomeDef def, HuntKind kind, Player player, Sprite coinIcon, GUIManager gui)
        {
            GameObject row = MakeRow(listContent, "Map_" + def.Key + "_" + kind.ToString(), RowHeight, RowShade);
            int remaining = TreasureHuntManager.Remaining(def, kind);
            int price = BiomeCatalog.PriceOf(def, kind);
            // The no-cost cheat makes every price affordable; otherwise the coins counted at the
            // last Refresh must reach the price.
            bool affordable = player.NoCostCheat() || !(lastCoins < price);
            // The limit counts every owned hunt against the maximum number of active maps.
            bool full = TreasureHuntManager.Instance != null && TreasureHuntManager.Instance.OwnedCount() >= TreasureMapsPlugin.MaxActiveMaps.Value;
            bool pending = TreasureHuntManager.Instance != null && TreasureHuntManager.Instance.BuyPending;

            // The name starts at the row's left margin and gets the width the buttons leave it.
            Vector2 left = MiddleLeft;
            Vector2 right = MiddleRight;
            // The name gets the panel width less 160 for the button, but at least 120. A 400-wide
            // panel gives 240, centred 16 + 120 = 136 from the row's left.
            float nameWidth = Mathf.Max(NarrowestRowText, TreasureMapsPlugin.MapPanelWidth.Value - MapRowButtonSpace);
            MakeText(Localization.instance.Localize(HuntKinds.TypeToken(kind)), row.transform, left,
                new Vector2(RowTextLeft + (nameWidth / 2f), RowTextLift), nameWidth, SmallTextHeight, RowFontSize,
                gui.ValheimBeige, TextAnchor.MiddleLeft, gui.AveriaSerifBold);

            // Coin icon and price beneath the name.
            AddPrice(row, price, affordable, coinIcon, gui);

            AddTooltip(row, def.DisplayName + " - " + Localization.instance.Localize(HuntKinds.TypeToken(kind)),
                MapTooltip(def, kind));

            // The caption reads sold out only when none remain, but the button is disabled for any
            // of four reasons: sold out, too few coins, at the hunt limit, or a purchase already
            // pending.
            Button buy = MakeButton(Localization.instance.Localize(remaining > 0 ? "$tm_buy" : "$tm_soldout"), row.transform, right,
                new Vector2(-BuyButtonOffset, 0f), BuyButtonWidth, RowButtonHeight, () => OnBuy(def, kind));
            buy.interactable = remaining > 0 && affordable && !full && !pending;
        }

        /// <summary>Gold coin icon and price, beneath a row's name.</summary>
        private static void AddPrice(GameObject row, int price, bool affordable, Sprite coinIcon, GUIManager gui)
        {
            float priceLeft = RowTextLeft;
            // With an icon, the price moves right by SmallTextHeight, 22, to clear it; without
            // one, only the 50 offset applies.
            if (coinIcon != null)
            {
                GameObject iconObj = new GameObject("Coin", typeof(RectTransform), typeof(Image));
                iconObj.transform.SetParent(row.transform, false);
                RectTransform iconRect = (RectTransform)iconObj.transform;
                iconRect.anchorMin = MiddleLeft;
                iconRect.anchorMax = MiddleLeft;
                iconRect.sizeDelta = new Vector2(CoinIconSize, CoinIconSize);
                iconRect.anchoredPosition = new Vector2(25, -PriceDrop);
                Image iconImage = iconObj.GetComponent<Image>();
                iconImage.sprite = coinIcon;
                iconImage.preserveAspect = true;
                iconImage.raycastTarget = false;
                priceLeft += SmallTextHeight;
            }

            // Grey marks a price the player cannot pay.
            MakeText(price.ToString(), row.transform, MiddleLeft, new Vector2(priceLeft + PriceOffset, -PriceDrop),
                PriceWidth, 20f, SmallFontSize, affordable ? gui.ValheimYellow : UnityEngine.Color.grey,
                TextAnchor.MiddleLeft, gui.AveriaSerifBold);
        }

        // ---- Dungeon keys --------------------------------------------------------------------
        // Its own panel and list. A key is offered once its biome is open; the rows rebuild
        // with the map rows, on the same signature.

        private static void RefreshDungeons(Player player, Sprite coinIcon, GUIManager gui)
        {
            if (dungeonList == null)
            {
                return;
            }

            // The list is cleared before the setting check, so turning dungeons off empties it.
            ClearChildren(dungeonList);
            if (!TreasureMapsPlugin.DungeonsEnabled.Value)
            {
                return;
            }

            Vector2 left = MiddleLeft;
            Vector2 right = MiddleRight;
            // Text gets the keys panel's width less 140 for the button, but at least 80.
            float textWidth = Mathf.Max(NarrowestKeyText, TreasureMapsPlugin.DungeonPanelWidth.Value - KeyRowButtonSpace);
                foreach (BiomeDef def in BiomeCatalog.All)
                {
                    // The same test as AnyKeysUnlocked, applied per biome.
                    if (!DungeonKeys.Offers(def) || !BiomeCatalog.IsUnlocked(def, player)
                    || ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab("TM_DungeonKey_" + def.Key) == null)
                    {
                        continue;
                    }

                    int price = DungeonKeys.Price(def);
                    bool affordable = player.NoCostCheat() || !(lastCoins < price);
                    int remaining = TreasureHuntManager.KeysRemaining(def);
                    bool pending = TreasureHuntManager.Instance != null && TreasureHuntManager.Instance.BuyPending;

                    GameObject row = MakeRow(dungeonList, "Map_Dungeon_" + def.Key, RowHeight, RowShade);
                    int tier = DungeonKeys.Tier(def);

                    // The name carries the key's tier through the short tier token.
                    MakeText(def.DisplayName + " " + Localization.instance.Localize("$tm_dkey_tier_short", new[] { tier.ToString() }), row.transform, left,
                        new Vector2(RowTextLeft + (textWidth / 2f), RowTextLift), textWidth, SmallTextHeight, RowFontSize,
                        gui.ValheimBeige, TextAnchor.MiddleLeft, gui.AveriaSerifBold);

                    // Coin icon and price beneath the name.
                    AddPrice(row, price, affordable, coinIcon, gui);

                    AddTooltip(row, Localization.instance.Localize(DungeonKeys.NameToken(def)),
                        Localization.instance.Localize("$tm_tip_dungeon", new[] { def.DisplayName }) + "\n\n" + DungeonKeys.TierText(tier));

                    BiomeDef captured = def;
                    Button buy = MakeButton(Localization.instance.Localize(remaining > 0 ? "$tm_buy" : "$tm_soldout"), row.transform, right,
                        new Vector2(-BuyButtonOffset, 0f), BuyButtonWidth, RowButtonHeight, () => OnBuyDungeon(captured));
                    // Unlike maps, keys are not held back by the active hunt limit.
                    buy.interactable = remaining > 0 && affordable && !pending;
                }
        }

        /// <summary>
        /// Checks locally that a key can be bought, then asks the server for it. Coins are
        /// only taken when the key is given, in GiveKey.
        /// </summary>
        private static void OnBuyDungeon(BiomeDef def)
        {
            Player player = Player.m_localPlayer;
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("TM_DungeonKey_" + def.Key) : null;
            if (player == null || prefab == null)
            {
                return;
            }

            // Sold out and the CanTakeKey refusals are reported straight away, and no request is
            // sent.
            if (TreasureHuntManager.KeysRemaining(def) <= 0)
            {
                player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$tm_msg_soldout"));
                return;
            }

            string refusal = CanTakeKey(player, def, prefab);
            if (refusal != null)
            {
                player.Message(MessageHud.MessageType.Center, refusal);
                return;
            }

            TreasureHuntManager.RequestKey(def);
            // The rows are rebuilt at once, so a pending purchase disables the buy buttons.
            Refresh();
        }

        /// <summary>Why a purchase cannot go ahead, or null when it can.</summary>
        private static string CanTakeKey(Player player, BiomeDef def, GameObject prefab)
        {
            // The live coin count is used here, not the one recorded at the last Refresh.
            if (!player.NoCostCheat() && PlayerCoins() < DungeonKeys.Price(def))
            {
                return Localization.instance.Localize("$tm_msg_poor");
            }

            // Room is tested with a real key item of the biome's tier, so the inventory's stacking
            // and size rules apply just as they do to the key that is given.
            ItemDrop.ItemData item = DungeonKeys.Create(def, DungeonKeys.Tier(def));
            if (item == null || !player.GetInventory().CanAddItem(item))
            {
                return Localization.instance.Localize("$tm_dungeon_nospace");
            }

            return null;
        }

        /// <summary>
        /// Gives the local player a key: takes the coins and adds the key to the inventory.
        /// Returns why it could not, or null when it did.
        /// </summary>
        internal static string GiveKey(BiomeDef def)
        {
            Player player = Player.m_localPlayer;
            GameObject prefab = def != null && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("TM_DungeonKey_" + def.Key) : null;
            if (player == null || prefab == null)
            {
                return Localization.instance.Localize("$tm_msg_locked");
            }

            // Coins and room are checked again at the moment of giving, since either may have
            // changed since the request.
            string refusal = CanTakeKey(player, def, prefab);
            if (refusal != null)
            {
                return refusal;
            }

            Inventory inventory = player.GetInventory();
            // A fresh item is created; the one CanTakeKey tested is not reused.
            ItemDrop.ItemData item = DungeonKeys.Create(def, DungeonKeys.Tier(def));

            if (!player.NoCostCheat())
            {
                // Coins are removed before the key is added; under the no-cost cheat they are not
                // taken at all.
                inventory.RemoveItem(TreasureHuntManager.CoinName(), DungeonKeys.Price(def), -1, true);
            }

            inventory.AddItem(item);
            // Plays the buy effects and tells the trader, then the rows are rebuilt for the new
            // coin count.
            OnPurchased();
            Refresh();
            return null;
        }

        /// <summary>
        /// Updates the restock and bounty-refresh countdowns and their bars.
        /// </summary>
        private static void UpdateCountdown()
        {
            // Scheduled first, so even without panels the next check waits a quarter second.
            nextCountdown = Time.time + CountdownRefreshSeconds;
            if (restockText == null)
            {
                return;
            }

            double days = TreasureHuntManager.PreciseDaysUntilRestock();
            // Periods under one day count as one, which also keeps the division below from being
            // by zero.
            int period = Mathf.Max(1, TreasureMapsPlugin.RestockDays.Value);
            restockText.text = CountdownText(days, "$tm_restock", "$tm_restock_hours", "$tm_restock_hour", "$tm_restock_soon");

            if (restockFill != null)
            {
                // The fill shows the share of the period that has passed. With a 5-day restock and
                // 2 days left, it fills 1 - 2/5 = 60% of the bar.
                float remaining = Mathf.Clamp01(1f - (float)(days / period));
                restockFill.sizeDelta = new Vector2(restockBarWidth * remaining, 0f);
            }

            // The bounty half is skipped when there is no bounty panel.
            if (bountyCountdown == null)
            {
                return;
            }

            double bountyDays = TreasureHuntManager.PreciseDaysUntilBountyRefresh();
            int bountyPeriod = Mathf.Max(1, TreasureMapsPlugin.BountyRefreshDays.Value);
            bountyCountdown.text = CountdownText(bountyDays, "$tm_bounty_refresh", "$tm_bounty_refresh_hours",
                "$tm_bounty_refresh_hour", "$tm_bounty_soon");

            if (bountyFill != null)
            {
                float remaining = Mathf.Clamp01(1f - (float)(bountyDays / bountyPeriod));
                bountyFill.sizeDelta = new Vector2(bountyBarWidth * remaining, 0f);
            }
        }

        private static string CountdownText(double days, string daysToken, string hoursToken, string hourToken, string soonToken)
        {
            // A day or more shows days to one decimal, always with a dot whatever the culture.
            if (days >= 1.0)
            {
                return Localization.instance.Localize(daysToken, new[] { days.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) });
            }

            // Under a day, hours are rounded: 0.3 days is 7.2 hours, shown as 7. Less than half an
            // hour rounds to 0 and reads as soon.
            int hours = Mathf.RoundToInt((float)(days * HoursPerDay));
            if (hours < 1)
            {
                return Localization.instance.Localize(soonToken);
            }

            // Exactly one hour has its own wording, with no number passed in.
            return hours == 1
                ? Localization.instance.Localize(hourToken)
                : Localization.instance.Localize(hoursToken, new[] { hours.ToString() });
        }

        // ---- Bounty Board ----------------------------------------------------------------------
        // One row per bounty biome: accept it, raise its stars, put it on the map, abandon it,
        // or turn it in once the beast is killed.

        private static void RefreshBounties(Player player, GUIManager gui)
        {
            if (bountyList == null)
            {
                return;
            }

            // Unlike the map rows, bounty rows are cleared and rebuilt on every Refresh.
            ClearChildren(bountyList);

            bool full = TreasureHuntManager.Instance != null
                && TreasureHuntManager.Instance.OwnedCount(true) >= TreasureMapsPlugin.MaxActiveBounties.Value;
            bool pending = TreasureHuntManager.Instance != null && TreasureHuntManager.Instance.BuyPending;
            foreach (BiomeDef def in BiomeCatalog.All)
                {
                    if (!def.Enabled.Value || !BiomeCatalog.Offers(def, HuntKind.Bounty))
                    {
                        continue;
                    }

                    GameObject row = MakeRow(bountyList, "Bounty_" + def.Key, BountyRowHeight, BountyRowShade);
                    Vector2 left = MiddleLeft;
                    Vector2 right = MiddleRight;
                    float textWidth = Mathf.Max(NarrowestRowText, TreasureMapsPlugin.PanelWidth.Value - BountyRowButtonSpace);
                    float contentLeft = BountyTextLeft + (textWidth / 2f);

                    // A killed bounty takes priority, and when there is one the active lookup is
                    // skipped. Each row is therefore in one state: ready to turn in, yours in
                    // progress, taken by another, over, or open.
                    Hunt ready = TreasureHuntManager.Instance != null ? TreasureHuntManager.Instance.KilledBounty(def) : null;
                    Hunt local = ready == null && TreasureHuntManager.Instance != null ? TreasureHuntManager.Instance.ActiveBounty(def) : null;
                    bool taken = local != null;
                    bool mine = taken && local.Owner == TreasureHuntManager.LocalId;
                    int remaining = TreasureHuntManager.Remaining(def, HuntKind.Bounty);

                    // Over means nothing is ready, nobody is on it, and none remain.
                    bool over = ready == null && !taken && !(remaining > 0);
                    // Any status line below the name lifts the name by 11 to make room.
                    bool finished = ready != null || taken;
                    // The harder button appears only on an open bounty, and only when extra stars
                    // are allowed at all.
                    if (!mine && !taken && !over && ready == null && TreasureMapsPlugin.BountyMaxExtraStars.Value > 0)
                    {
                        BiomeDef harderDef = def;
                        int paid = BountyStars.Paid(def);
                        string harderCaption = paid > 0
                            ? Localization.instance.Localize("$tm_bounty_harder_n", new[] { paid.ToString() })
                            : Localization.instance.Localize("$tm_bounty_harder");
                        Button harder = MakeButton(harderCaption, row.transform, right,
                            Vector2.zero, 10f, RowButtonHeight, () => OnHarder(harderDef));

                        // Sized for the widest caption it can carry, the one with the most stars,
                        // so its width does not change as stars are paid.
                        float harderWidth = FitButton(harder,
                            "$tm_bounty_harder",
                            Localization.instance.Localize("$tm_bounty_harder_n", new[] { TreasureMapsPlugin.BountyMaxExtraStars.Value.ToString() }));
                        ((RectTransform)harder.transform).anchoredPosition =
                            new Vector2(-(BountyButtonOffset + BountyButtonWidth / 2f + ButtonGap) - (harderWidth / 2f), 0f);
                        // Disabled while a purchase is pending or once BountyStars.CanRaise
                        // refuses.
                        harder.interactable = !pending && BountyStars.CanRaise(def);

                        // The tip shows the next star's price and the reward it leads to, or once
                        // stars can no longer be raised, the reward already reached.
                        string raiseTip = BountyStars.CanRaise(def)
                            ? Localization.instance.Localize("$tm_tip_harder", new[]
                            {
                                BountyStars.StarPrice(def).ToString(), BountyStars.Reward(def, paid + 1).ToString(),
                                TreasureMapsPlugin.BountyMaxExtraStars.Value.ToString()
                            })
                            : Localization.instance.Localize("$tm_tip_harder_max", new[] { BountyStars.Reward(def, paid).ToString() });
                        HildirMapPanel.AddTooltip(harder.gameObject, harderCaption, raiseTip);

                        // The name gives up the harder button's width plus a gap, but keeps at
                        // least 120.
                        textWidth = Mathf.Max(NarrowestRowText, textWidth - harderWidth - ButtonGap);
                        contentLeft = BountyTextLeft + (textWidth / 2f);
                    }

                    if (mine)
                    {
                        TreasureHuntManager manager = TreasureHuntManager.Instance;
                        Hunt quest = local;
                        // After a rebuild the button comes back armed if this hunt's confirm
                        // window is still open, so the rebuild does not undo the first press.
                        bool armedAbandon = abandonPendingId == quest.Id && Time.time < abandonPendingUntil;
                        // Declared before it is assigned, so the click closure can refer to the
                        // very button it belongs to.
                        Button abandon = null;
                        abandon = MakeButton(Localization.instance.Localize(armedAbandon ? "$tm_abandon_confirm" : "$tm_abandon"),
                            row.transform, right, Vector2.zero, 10f, RowButtonHeight, () => OnAbandon(quest, abandon));

                        float abandonWidth = FitButton(abandon,
                            "$tm_abandon", "$tm_abandon_confirm");
                        ((RectTransform)abandon.transform).anchoredPosition = new Vector2(-BountyButtonEdge - (abandonWidth / 2f), 0f);
                        abandon.interactable = !pending;
                        if (armedAbandon)
                        {
                            // Points the timeout at the new label, since ClearChildren destroyed
                            // the old one.
                            abandonPendingLabel = abandon.GetComponentInChildren<Text>();
                        }

                        bool onMap = manager.OnMap(quest);
                        Button mapToggle = MakeButton(Localization.instance.Localize("$tm_addmap"), row.transform, right,
                            Vector2.zero, 10f, RowButtonHeight, () => {
                                manager.SetOnMap(quest, true);
                                Refresh();
                            });

                        float mapWidth = FitButton(mapToggle, "$tm_addmap");
                        ((RectTransform)mapToggle.transform).anchoredPosition =
                            new Vector2(-BountyButtonEdge - abandonWidth - ButtonGap - (mapWidth / 2f), 0f);
                        // Once the hunt is on the map, the button stays disabled.
                        mapToggle.interactable = !onMap;

                        // Text gets the panel width less 58, both buttons and a 24 gap, but at
                        // least 80.
                        float rightEdge = TreasureMapsPlugin.PanelWidth.Value - BountyRowEdge;
                        textWidth = Mathf.Max(NarrowestKeyText, rightEdge - abandonWidth - ButtonGap - mapWidth - BountyTextGap);
                        contentLeft = BountyTextLeft + (textWidth / 2f);
                    }

                    MakeText(def.DisplayName, row.transform, left, new Vector2(contentLeft, finished ? BountyNameLift : 0f), textWidth, BountyNameHeight,
                        BountyNameFontSize, gui.ValheimOrange, TextAnchor.MiddleLeft, gui.AveriaSerifBold);
                    if (ready != null)
                    {
                        MakeText(Localization.instance.Localize("$tm_bounty_ready"), row.transform, left,
                            new Vector2(contentLeft, -BountyStatusDrop), textWidth, BountyStatusHeight, BountyStatusFontSize, ReadyColour,
                            TextAnchor.MiddleLeft, gui.AveriaSerif);
                    }
                    else if (mine)
                    {
                        // Your own bounty reads as hiding for a dungeon bounty and as yours
                        // otherwise, with the extra stars added when there are any.
                        MakeText(Localization.instance.Localize(local.Dungeon ? "$tm_bounty_hiding" : "$tm_bounty_yours")
                            + (local.ExtraStars > 0
                                ? StatusSeparator + Localization.instance.Localize("$tm_bounty_stars", new[] { local.ExtraStars.ToString() })
                                : ""),
                            row.transform, left, new Vector2(contentLeft, -BountyStatusDrop), textWidth, BountyStatusHeight,
                            BountyStatusFontSize, gui.ValheimYellow, TextAnchor.MiddleLeft, gui.AveriaSerif);
                    }
                    else if (taken)
                    {
                        // Someone else's bounty shows the taken status in red.
                        MakeText(Localization.instance.Localize("$tm_bounty_taken"), row.transform, left,
                            new Vector2(contentLeft, -BountyStatusDrop), textWidth, BountyStatusHeight, BountyStatusFontSize, TakenColour,
                            TextAnchor.MiddleLeft, gui.AveriaSerif);
                    }

                    // The whole row shows the bounty tooltip.
                    AddTooltip(row, def.DisplayName + " - " + Localization.instance.Localize("$tm_type_bounty"),
                        MapTooltip(def, HuntKind.Bounty));

                    BiomeDef captured = def;
                    Vector2 buyAnchor = new Vector2(-BountyButtonOffset, 0f);
                    const float buyWidth = BountyButtonWidth;
                    if (ready != null)
                    {
                        Button turnIn = MakeButton(Localization.instance.Localize("$tm_turnin"), row.transform, right,
                            buyAnchor, buyWidth, RowButtonHeight, () => OnTurnIn(ready));
                        turnIn.interactable = !pending;
                    }
                    else if (!mine && (taken || over))
                    {
                        Button stand = MakeButton(Localization.instance.Localize(taken ? "$tm_bounty_inprogress" : "$tm_bounty_completed"),
                            row.transform, right, buyAnchor, buyWidth, RowButtonHeight, () => { });
                        stand.interactable = false;
                    }
                    else if (!mine)
                    {
                        // Accept is disabled at the bounty limit or while a purchase is pending;
                        // stock is not checked because rows with none remaining are over and never
                        // reach here.
                        Button buy = MakeButton(Localization.instance.Localize("$tm_accept"), row.transform, right,
                            buyAnchor, buyWidth, RowButtonHeight, () => OnBuy(captured, HuntKind.Bounty));
                        buy.interactable = !full && !pending;
                    }
                }
        }

        /// <summary>
        /// Redraws the maps-in-flight list on a timer: yours first, then everyone else's,
        /// each with a button to put it on the map and one to abandon it (asking twice),
        /// and its description beneath.
        /// </summary>
        private static void RefreshActive()
        {
            // Rescheduled even when nothing can be built, so Tick keeps trying once a second.
            nextActiveRefresh = Time.time + ActiveRefreshSeconds;
            TreasureHuntManager manager = TreasureHuntManager.Instance;
            if (activeRoot == null || manager == null)
            {
                return;
            }

            GUIManager gui = GUIManager.Instance;

            long localId = TreasureHuntManager.LocalId;
            // The header shows OwnedCount(false) against the map limit.
            activeHeader.text = Localization.instance.Localize("$tm_active_header", new[]
            {
                manager.OwnedCount(false).ToString(),
                TreasureMapsPlugin.MaxActiveMaps.Value.ToString()
            });

            // Yours first, then everyone else's; bounties are not listed here.
            List<Hunt> active = new List<Hunt>();
            foreach (Hunt hunt in manager.Hunts)
            {
                if (!hunt.Bounty && hunt.Owner == localId)
                {
                    active.Add(hunt);
                }
            }

            foreach (Hunt hunt in manager.Hunts)
            {
                if (!hunt.Bounty && hunt.Owner != localId)
                {
                    active.Add(hunt);
                }
            }

            // The rows are rebuilt only when a hunt, its state or its marker has changed, so a
            // click or a tooltip on them is not lost to the once-a-second check.
            string signature = string.Join("|", active.ConvertAll(hunt => hunt.Id + ":" + hunt.State + ":" + manager.OnMap(hunt)));
            if (signature == activeSignature && activeRoot.childCount > 0)
            {
                return;
            }
            activeSignature = signature;
            // Cleared after the list is gathered, so destroyed rows are not read again.
            ClearChildren(activeRoot);

            if (active.Count == 0)
            {
                // An empty list gets one frameless, 40-high NoHunts row whose caption is stretched
                // across it with a 6 inset.
                GameObject empty = MakeRow(activeRoot, "NoHunts", 40, 0);
                Stretch(MakeText(Localization.instance.Localize("$tm_active_none"), empty.transform, Centre, Vector2.zero,
                    10, 10, SmallFontSize, gui.ValheimBeige, TextAnchor.MiddleLeft, gui.AveriaSerif).rectTransform,
                    ActiveTextInset, 0f);
                StyleRows(activeRoot);
                return;
            }

            foreach (Hunt hunt in active)
            {
                bool yours = hunt.Owner == localId;
                bool onMap = manager.OnMap(hunt);
                // True for every hunt not yet killed, whether or not it is already on the map.
                bool open = hunt.State != HuntState.Killed;
                // Only your own hunts that are not yet killed can be abandoned.
                bool abandonable = yours && hunt.State != HuntState.Killed;
                BiomeDef def = BiomeCatalog.Get(hunt.Biome);
                // A biome with no definition falls back to the enum's own name.
                string area = def != null ? def.DisplayName : hunt.Biome.ToString();
                string kind = Localization.instance.Localize(HuntKinds.TypeToken(hunt.Kind));
                // Killed, then spawned (found), then the dungeon or entry description for a hunt
                // not yet found.
                string description = hunt.State == HuntState.Killed
                    ? Localization.instance.Localize("$tm_active_killed", new[] { area, kind })
                    : (hunt.State == HuntState.Spawned
                        ? Localization.instance.Localize("$tm_active_found", new[] { area, kind })
                        : Localization.instance.Localize(hunt.Dungeon ? "$tm_active_dungeon" : "$tm_active_entry",
                            new[] { area, kind }));
                if (!yours && !string.IsNullOrEmpty(hunt.OwnerName))
                {
                    description += " " + Localization.instance.Localize("$tm_active_owner", new[] { hunt.OwnerName });
                }

                GameObject row = MakeRow(activeRoot, "Hunt_" + hunt.Id, ActiveRowHeight, RowShade);
                Hunt captured = hunt;
                // Buttons are centred 8 + 15 = 23 above the row's bottom.
                const float buttonsY = ActiveRowPadding + ActiveButtonHeight / 2f;
                Vector2 anchorRight = new Vector2(1f, 0f);
                Button mapButton = MakeButton(Localization.instance.Localize("$tm_addmap"),
                    row.transform, anchorRight, Vector2.zero, 10f, ActiveButtonHeight,
                    () => { manager.SetOnMap(captured, true); Refresh(); });
                float mapWidth = FitButton(mapButton, "$tm_addmap");
                // The map button works only for a hunt that is not yet killed and not yet on the
                // map.
                mapButton.interactable = open && !onMap;

                bool armedAbandon = abandonPendingId == hunt.Id && Time.time < abandonPendingUntil;
                Button abandonButton = null;
                abandonButton = MakeButton(Localization.instance.Localize(armedAbandon ? "$tm_abandon_confirm" : "$tm_abandon"),
                    row.transform, anchorRight, Vector2.zero, 10f, ActiveButtonHeight,
                    () => OnAbandon(captured, abandonButton));
                // The abandon button sits 6 from the right edge and the map button 4 to its left,
                // both sized for their widest captions.
                float abandonWidth = FitButton(abandonButton, "$tm_abandon", "$tm_abandon_confirm");
                ((RectTransform)abandonButton.transform).anchoredPosition = new Vector2(-6f - (abandonWidth / 2f), buttonsY);
                ((RectTransform)mapButton.transform).anchoredPosition = new Vector2(-6f - abandonWidth - 4f - (mapWidth / 2f), buttonsY);
                abandonButton.interactable = abandonable;
                if (armedAbandon)
                {
                    abandonPendingLabel = abandonButton.GetComponentInChildren<Text>();
                }

                Text label = MakeText(description, row.transform, Centre, Vector2.zero, 10f, 10f, 18,
                    onMap || !open ? gui.ValheimBeige : UnmappedColour, TextAnchor.MiddleLeft, gui.AveriaSerif);

                // The text fills a band from 8 to 34 below the row's top, inset 6 on each side;
                // anything longer is cut off.
                label.verticalOverflow = VerticalWrapMode.Truncate;
                RectTransform rect = label.rectTransform;
                rect.anchorMin = new Vector2(0f, 1f);
                rect.anchorMax = Vector2.one;
                rect.pivot = TopCentre;
                rect.offsetMin = new Vector2(ActiveTextInset, -(ActiveRowPadding + ActiveTitleHeight));
                rect.offsetMax = new Vector2(-ActiveTextInset, -ActiveRowPadding);

                string tip = hunt.Bounty ? Localization.instance.Localize("$tm_tip_bounty") : "";
                if (open)
                {
                    string shown = Localization.instance.Localize(onMap ? "$tm_tip_onmap" : "$tm_tip_addmap");
                    // For a hunt not yet killed, the map hint comes first, then any bounty note.
                    tip = tip.Length > 0 ? shown + "\n\n" + tip : shown;
                }

                // The tooltip sits on the description label, which AddTooltip makes raycastable.
                AddTooltip(label.gameObject, area + " - " + kind, tip);
            }

            StyleRows(activeRoot);
        }

        /// <summary>Back to filling the row, centred - the empty state's caption.</summary>
        private static void Stretch(RectTransform rect, float left, float right)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = Centre;
            // Insets from the left and right only; the caption fills the row's full height.
            rect.offsetMin = new Vector2(left, 0f);
            rect.offsetMax = new Vector2(-right, 0f);
        }

        /// <summary>
        /// Sizes a button to fit the widest of its possible labels, so it keeps one width
        /// whichever label it carries, and sizes its label to match.
        /// </summary>
        private static float FitButton(Button button, params string[] tokens)
        {
            Text label = button.GetComponentInChildren<Text>();
            float width = 0f;
            if (label != null)
            {
                label.fontSize = ButtonFontSize;
                label.resizeTextForBestFit = false;
                label.horizontalOverflow = HorizontalWrapMode.Overflow;
                label.verticalOverflow = VerticalWrapMode.Overflow;

                // Generation settings with zero extent, so the preferred width is that of one
                // unwrapped line.
                TextGenerationSettings lineOnly = label.GetGenerationSettings(Vector2.zero);
                foreach (string token in tokens)
                {
                    // Divided by pixelsPerUnit to turn the generator's pixels into layout units.
                    float labelWidth = label.cachedTextGeneratorForLayout.GetPreferredWidth(Localization.instance.Localize(token), lineOnly) / label.pixelsPerUnit;
                    width = Mathf.Max(width, labelWidth);
                }
            }

            // 28 is added for the frame whether or not a label was found.
            width += ButtonPadding;
            ((RectTransform)button.transform).SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            if (label != null)
            {
                ((RectTransform)label.transform).SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            }

            return width;
        }

        private static void OnAbandon(Hunt hunt, Button button)
        {
            Text label = button != null ? button.GetComponentInChildren<Text>() : null;
            // A second press on the same hunt within three seconds abandons it, and the button is
            // disabled so a third press cannot follow.
            if (abandonPendingId == hunt.Id && Time.time < abandonPendingUntil)
            {
                abandonPendingId = null;
                abandonPendingLabel = null;
                if (button != null)
                {
                    button.interactable = false;
                }

                TreasureHuntManager.AbandonHunt(hunt);
                return;
            }

            // Arming a different hunt puts the previously armed label back to its plain caption.
            if (abandonPendingLabel != null && abandonPendingLabel != label)
            {
                abandonPendingLabel.text = Localization.instance.Localize("$tm_abandon");
            }

            abandonPendingId = hunt.Id;
            // The confirm window lasts three seconds from this press.
            abandonPendingUntil = Time.time + AbandonConfirmSeconds;
            abandonPendingLabel = label;
            if (label != null)
            {
                label.text = Localization.instance.Localize("$tm_abandon_confirm");
            }
        }

        /// <summary>Asks for a killed bounty to be turned in.</summary>
        private static void OnTurnIn(Hunt hunt)
        {
            TreasureHuntManager.RequestTurnIn(hunt);
            // The rows are rebuilt at once, so a pending turn-in disables the buttons.
            Refresh();
        }

        /// <summary>Plays the store's sell effects while the store is on screen, and tells the trader.</summary>
        internal static void OnTurnedIn()
        {
            StoreGui gui = StoreGui.instance;
            if (gui != null && IsVisible)
            {
                // Effects play only while the store panels are up, never on a board visit.
                gui.m_sellEffects.Create(gui.transform.position, Quaternion.identity, null, 1f, -1);
            }

            if (trader != null)
            {
                trader.OnSold();
            }
        }

        /// <summary>Raises a bounty's stars; a refusal is shown to the player.</summary>
        private static void OnHarder(BiomeDef def)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            // Raise returns a refusal text, or null or empty when it succeeds.
            string refusal = BountyStars.Raise(def);
            if (!string.IsNullOrEmpty(refusal))
            {
                player.Message(MessageHud.MessageType.Center, refusal);
            }

            Refresh();
        }

        // ---- Buying ---------------------------------------------------------------------------

        private static void OnBuy(BiomeDef def, HuntKind kind)
        {
            Player player = Player.m_localPlayer;   // only the local player buys
            if (player == null)
            {
                return;
            }

            // A refusal from the manager is shown in the centre of the screen; success is left for
            // the manager's later callbacks to show.
            string refusal = TreasureHuntManager.RequestBuy(def, kind);
            if (!string.IsNullOrEmpty(refusal))
            {
                player.Message(MessageHud.MessageType.Center, refusal);
            }

            Refresh();
        }

        internal static void OnPurchased()
        {
            // The store's buy effects play only while the store is on screen.
            StoreGui gui = StoreGui.instance;
            if (gui != null && IsVisible)
            {
                gui.m_buyEffects.Create(gui.transform.position, Quaternion.identity, null, 1f, -1);
            }

            if (trader != null)
            {
                // The trader is told about the sale only while the store panels are up for one.
                trader.OnBought(null);
            }
        }

        private static int PlayerCoins()
        {
            Player player = Player.m_localPlayer;
            // Counts the manager's coin item in the local player's inventory; 0 with no player.
            return player != null ? player.GetInventory().CountItems(TreasureHuntManager.CoinName()) : 0;
        }

        private static Sprite CoinIcon()
        {
            StoreGui gui = StoreGui.instance;
            if (gui == null || gui.m_coinPrefab == null)
            {
                return null;
            }

            // The first icon of the store's coin item. It is null when the store or its coin is
            // missing, and AddPrice then draws the price alone.
            Sprite[] icons = gui.m_coinPrefab.m_itemData.m_shared.m_icons;
            return icons != null && icons.Length > 0 ? icons[0] : null;
        }
    }
}
