using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TreasureMaps
{
    /// <summary>
    /// Panels are shared statics. The maps panel (root) is the anchor that the bounty and keys
    /// panels are built and destroyed with.
    /// </summary>
    internal static class HildirMapPanel
    {
        // One builder for every panel: a plain woodpanel, a header, a countdown line
        // with its restock bar, and a scroll area. The pieces differ only in wording
        // and size.
        private sealed class PanelParts
        {
            public GameObject Root;
            public Text Countdown;
            public RectTransform Fill;
            public float BarWidth;
            public RectTransform List;
        }

        private static GameObject root;
        private static RectTransform listContent;
        private static RectTransform activeRoot;
        private static Text restockText;
        private static RectTransform restockFill;
        private static float restockBarWidth;
        private static float nextCountdown;
        private static Text activeHeader;

        // The bounty panel is its own menu, opened from a board, and it is where every
        // bounty is bought.
        private static GameObject bountyRoot;
        private static RectTransform bountyList;
        private static Text bountyCountdown;
        private static RectTransform bountyFill;
        private static float bountyBarWidth;

        private static Trader trader;

        private static GameObject dungeonRoot;
        private static RectTransform dungeonList;
        private static RectTransform dungeonScroll;

        /// <summary>
        /// While the board is open, Hide, Tick and UpdateAccess do nothing, so store events cannot
        /// disturb the bounty panel.
        /// </summary>
        private static bool boardOpen;
        private static Transform board;
        private static bool boardBlocksInput;
        private static int unblockAfterFrame;
        private static Button boardClose;
        private const float BoardRange = 6f;

        private static float nextActiveRefresh;

        private const float RowHeight = 48f;
        private const float BountyRowHeight = 60f;
        private const float HeaderHeight = 32f;
        private const float ButtonGap = 4f;
        private const float ButtonPadding = 28f;
        private const float ActiveRowHeight = 40f;
        private const float ActiveButtonHeight = 30f;
        /// <summary>
        /// The hunts list is 176 tall and its top sits at ActiveListTop, so 176 + 24 = 200 leaves a
        /// 24 margin at the bottom.
        /// </summary>
        private const float ActiveListHeight = 176f;
        private const float ActiveListBottom = 24f;
        private const float ActiveListTop = 200f;
        private const int ButtonFontSize = 16;
        private const float AbandonConfirmSeconds = 3f;
        /// <summary>
        /// The indices follow the order of RectTransform.GetWorldCorners: bottom-left, top-left,
        /// top-right, bottom-right.
        /// </summary>
        private const int CornerCount = 4;
        private const int CornerBottomLeft = 0;
        private const int CornerTopLeft = 1;
        private const int CornerTopRight = 2;
        private const int CornerBottomRight = 3;
        private const float PanelMargin = 20f;
        private const float StoreGap = 8f;
        private const float LargestStoreShare = 0.85f;
        private const float SmallestStoreSide = 200f;
        /// <summary>
        /// Panels beside the store never shrink below 45% of their base scale, even if they then
        /// overflow.
        /// </summary>
        private const float SmallestPanelScale = 0.45f;
        private const int LayoutBothRight = 0;
        private const int LayoutSplit = 1;
        private const int LayoutBothLeft = 2;
        private const float RowSpacing = 4f;
        private const float ListPadding = 12f;
        private const float ListBottomPadding = 20f;
        private const float SmallestScrollExtra = 16f;
        private const float SizeTolerance = 0.5f;
        private const float SmallestScale = 0.0001f;
        private const float SmallestScrollHeight = 120f;
        private const float ScrollMatchShare = 0.75f;
        private const float ScrollMatchSlack = 1f;
        private const float TitleTop = 38f;
        private const float TitleHeight = 44f;
        private const int TitleFontSize = 32;
        private const float SubtitleTop = 72f;
        private const float CountdownTop = 94f;
        private const float SmallTextHeight = 22f;
        private const int SmallFontSize = 15;
        private const float BarSideMargin = 60f;
        private const float BarHeight = 8f;
        private const float BarTop = 112f;
        private const float PanelListTop = 126f;
        private const float ListShade = 0.35f;
        private const float ActiveListShade = 0.2f;
        private const float ScrollbarWidth = 8f;
        private const float ScrollbarHandle = 6f;
        private const int ListPaddingLeft = 4;
        private const int ListPaddingRight = 14;
        private const int ListPaddingVertical = 4;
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
        private const int TooltipSortOffset = 600;
        private const float LockedHintHeight = 60f;
        private const float LockedHintShade = 0.2f;
        private const float LockedHintMargin = 80f;
        private const float LockedHintTextHeight = 52f;
        private const float BiomeHeaderShade = 0.45f;
        private const float BiomeHeaderLeft = 124f;
        private const float BiomeHeaderWidth = 228f;
        private const float BiomeHeaderTextHeight = 26f;
        private const int BiomeHeaderFontSize = 20;
        private const float RowShade = 0.25f;
        private const float BountyRowShade = 0.3f;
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
        private const float ActiveButtonEdge = 4f;
        private const float ActiveTextInset = 6f;
        private const float ActiveTextGap = 8f;
        private const float NoHuntsShade = 0f;
        private const float DungeonListTop = 100f;
        private const float BountyListTop = 126f;
        private const float BountyListBottom = 24f;
        private const float TooltipDelay = 0.5f;
        private const float TooltipGap = 18f;

        /// <summary>
        /// At most one abandon confirmation is pending. It is keyed by hunt id so that it survives
        /// row rebuilds.
        /// </summary>
        private static string abandonPendingId;
        private static float abandonPendingUntil;
        private static Text abandonPendingLabel;

        private static RectTransform mapsScroll;
        private static float baseHeight;
        private static float baseScrollHeight;

        private static GameObject tooltipPrefab;
        private static GameObject tooltip;
        private static MapTooltipTrigger tooltipOwner;
        private static float tooltipShowAt;

        private static string builtSignature;
        private static string activeSignature;

        // Values seen at the last rebuild; a change in any of them marks the panel dirty.
        private static int lastCoins = -1;
        private static int lastPeriod = -1;
        private static int lastBountyPeriod = -1;

        // The panel is laid out from counts and lists, so each of those signals a rebuild.
        private static bool dirty = true;

        private static readonly Color ReadyColour = new Color(0.55f, 0.85f, 0.45f);
        private static readonly Color TakenColour = new Color(0.85f, 0.4f, 0.3f);
        private static readonly Color UnmappedColour = new Color(0.75f, 0.75f, 0.7f);
        private static readonly Color SpacerColour = new Color(0.55f, 0.55f, 0.55f, 0.7f);
        private static readonly Color BarBackColour = new Color(0f, 0f, 0f, 0.55f);
        private static readonly Vector2 Centre = new Vector2(0.5f, 0.5f);
        private static readonly Vector2 TopCentre = new Vector2(0.5f, 1f);
        private static readonly Vector2 BottomCentre = new Vector2(0.5f, 0f);
        private static readonly Vector2 MiddleLeft = new Vector2(0f, 0.5f);
        private static readonly Vector2 MiddleRight = new Vector2(1f, 0.5f);
        private static readonly Vector2 TopLeft = new Vector2(0f, 1f);
        private static readonly Vector2 TopRight = new Vector2(1f, 1f);
        private static readonly Vector2 BottomLeft = new Vector2(0f, 0f);

        private static Vector3 mapsBaseScale = Vector3.zero;
        private static Vector3 dungeonBaseScale = Vector3.zero;

        internal static void MarkDirty() { dirty = true; }

        /// <summary>
        /// The trader is null at the board, so the store's buy and sell effects play only at the
        /// trader.
        /// </summary>
        private static bool IsVisible
        {
            get { return root != null && trader != null; }
        }

        internal static void Show(StoreGui gui, Trader newTrader)
        {
            // The board is closed first, because Hide does nothing while the board is open.
            CloseBountyBoard();
            if (!IsTreasureTrader(newTrader))
            {
                Hide();
                return;
            }
            if (!Ensure(gui))
            {
                return;
            }
            // The trader is set only after Ensure succeeds, so IsVisible never reports a panel
            // that was not built.
            trader = newTrader;
            root.SetActive(true);
            root.transform.SetAsLastSibling();
            JatifyCompat.DrawOnTop(root, 0);
            if (bountyRoot != null)
            {
                bountyRoot.SetActive(false);
            }
            if (dungeonRoot != null)
            {
                dungeonRoot.SetActive(TreasureMapsPlugin.DungeonsEnabled.Value);
                dungeonRoot.transform.SetAsLastSibling();
                JatifyCompat.DrawOnTop(dungeonRoot, 0);
            }
            PositionNextToStore(gui);
            dirty = true;
            Refresh();
        }

        internal static void Hide()
        {
            // While the board is open, closing the store must not hide the bounty panel.
            if (boardOpen)
            {
                return;
            }
            HideTooltip(null);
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
            // Tick does nothing while the board is open, and BoardTick does nothing else, so each
            // one drives only one of the two modes.
            if (boardOpen || !IsVisible)
            {
                return;
            }
            FollowPointer();
            ExpireAbandonConfirm();
            if (gui == null
                || gui.m_rootPanel == null
                || !gui.m_rootPanel.activeSelf
                || Player.m_localPlayer == null)
            {
                Hide();
                return;
            }
            int coins = PlayerCoins();
            int period = TreasureHuntManager.CurrentPeriod();
            int bountyPeriod = TreasureHuntManager.CurrentBountyPeriod();
            // A change in coins or in either period forces a full Refresh. ListSignature then
            // decides whether the map and key lists are actually rebuilt.
            if (coins != lastCoins || period != lastPeriod || bountyPeriod != lastBountyPeriod)
            {
                dirty = true;
            }
            // Placement is checked before UpdateCountdown moves nextCountdown on. Without Jatify
            // the panels are then repositioned every quarter second, on the same frame as the
            // countdown. Under Jatify they are repositioned every frame.
            if (JatifyCompat.Loaded || Time.time >= nextCountdown)
            {
                PositionNextToStore(gui);
            }
            if (dirty)
            {
                Refresh();
            }
            else if (Time.time >= nextActiveRefresh)
            {
                UpdateAccess(Player.m_localPlayer);
                RefreshActive();
            }
            if (Time.time >= nextCountdown)
            {
                UpdateCountdown();
            }
        }

        // The maps panel shows once a map is unlocked or owned, the keys panel once a
        // key is on offer.
        private static void UpdateAccess(Player player)
        {
            if (boardOpen || trader == null || root == null || player == null)
            {
                return;
            }
            TreasureHuntManager manager = TreasureHuntManager.Instance;
            // Owning any hunt keeps the maps panel open even with no biome unlocked, so those
            // hunts can still be managed.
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
            if (!changed)
            {
                return;
            }
            // A hidden panel may own the tooltip, so the tooltip is dropped whenever either panel
            // is hidden.
            if (!showMaps || !showKeys)
            {
                HideTooltip(null);
            }
            PositionNextToStore(StoreGui.instance);
        }

        private static bool AnyMapsUnlocked(Player player)
        {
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
                // The key prefab must be registered in ObjectDB, otherwise the key could not be
                // created.
                if (DungeonKeys.Offers(def)
                    && BiomeCatalog.IsUnlocked(def, player)
                    && ObjectDB.instance != null
                    && ObjectDB.instance.GetItemPrefab("TM_DungeonKey_" + def.Key) != null)
                {
                    return true;
                }
            }
            return false;
        }

        internal static void OpenBountyBoard(Transform source)
        {
            // The board will not open while the store window is showing.
            if (source == null || StoreGui.IsVisible())
            {
                return;
            }
            if (!Ensure(StoreGui.instance))
            {
                return;
            }
            // The trader is cleared so that the store-only paths, such as effects and trader
            // reactions, stay off while the board is open.
            trader = null;
            board = source;
            boardOpen = true;
            root.SetActive(false);
            bountyRoot.SetActive(true);
            bountyRoot.transform.SetAsLastSibling();
            CenterBountyPanel();
            if (boardClose != null)
            {
                boardClose.gameObject.SetActive(true);
            }
            // Input is blocked only once. A flag tracks it, so reopening the board does not stack
            // blocks.
            if (!boardBlocksInput)
            {
                GUIManager.BlockInput(true);
                boardBlocksInput = true;
            }
            dirty = true;
            Refresh();
        }

        internal static void CloseBountyBoard()
        {
            if (!boardOpen)
            {
                return;
            }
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
            // Input stays blocked for one more frame, so the closing key press is not
            // handled by the game as well.
            unblockAfterFrame = Time.frameCount + 1;
        }

        private static void ReleaseInput()
        {
            // For a board closed on frame 100, input is released at the first BoardTick from frame
            // 102 on.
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
                ReleaseInput();
                return;
            }
            Player player = Player.m_localPlayer;
            bool walkedAway = player != null
                && board != null
                && Vector3.Distance(player.transform.position, board.position) > BoardRange;
            if (player == null
                || player.IsDead()
                || board == null
                || bountyRoot == null
                || !bountyRoot.activeSelf
                || walkedAway
                || ZInput.GetKeyDown(KeyCode.Escape, false))
            {
                CloseBountyBoard();
                return;
            }
            FollowPointer();
            ExpireAbandonConfirm();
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
            // After three seconds an unanswered confirmation lapses and its button's label
            // reverts.
            if (abandonPendingId == null || Time.time < abandonPendingUntil)
            {
                return;
            }
            abandonPendingId = null;
            if (abandonPendingLabel != null)
            {
                abandonPendingLabel.text = Localization.instance.Localize("$tm_abandon");
            }
            abandonPendingLabel = null;
        }

        private static void CenterBountyPanel()
        {
            RectTransform rt = (RectTransform)bountyRoot.transform;
            rt.anchorMin = Centre;
            rt.anchorMax = Centre;
            rt.pivot = Centre;
            rt.anchoredPosition = Vector2.zero;
        }

        internal static bool IsTreasureTrader(Trader candidate)
        {
            if (candidate == null)
            {
                return false;
            }
            // Unity adds "(Clone)" to instantiated objects, so it is removed before comparing.
            string objectName = candidate.gameObject.name.Replace("(Clone)", "").Trim();
            string token = candidate.m_name ?? "";
            string localized = Localization.instance.Localize(token);
            foreach (string name in BiomeCatalog.SplitList(TreasureMapsPlugin.TraderNames.Value))
            {
                if (string.Equals(objectName, name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                if (string.Equals(localized, name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                // The raw name token matches on a substring, while the object name and localized
                // name must match exactly. All comparisons ignore case.
                if (token.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        private static Transform PanelParent(StoreGui store)
        {
            Canvas canvas = store != null && store.m_rootPanel != null
                ? store.m_rootPanel.GetComponentInParent<Canvas>(true)
                : null;
            if (canvas != null)
            {
                // The panels go on the store's root canvas. Jotunn's front GUI layer is used only
                // when the store has no canvas.
                return canvas.rootCanvas.transform;
            }
            return GUIManager.CustomGUIFront != null ? GUIManager.CustomGUIFront.transform : null;
        }

        // The store's root panel when it is a window of its own; otherwise the largest
        // image inside it that is still narrower than the screen.
        private static RectTransform StorePanelRect(StoreGui store, RectTransform parent)
        {
            if (store == null || store.m_rootPanel == null || parent == null)
            {
                return null;
            }
            RectTransform rootRect = store.m_rootPanel.transform as RectTransform;
            // Any rect at least 85% as wide as the parent is taken to be full-screen and is not
            // used as the store window.
            float widest = parent.rect.width * LargestStoreShare;
            if (rootRect != null && rootRect.rect.width > 0f && rootRect.rect.width < widest)
            {
                return rootRect;
            }
            RectTransform best = null;
            float bestArea = 0f;
            foreach (Image image in store.m_rootPanel.GetComponentsInChildren<Image>(true))
            {
                RectTransform rt = image.rectTransform;
                float w = rt.rect.width;
                float h = rt.rect.height;
                // Candidates must be at least 200 on each side. The largest area wins, and if none
                // qualifies the result is null and the panels are centred.
                if (w < SmallestStoreSide || w > widest || h < SmallestStoreSide)
                {
                    continue;
                }
                if (w * h > bestArea)
                {
                    best = rt;
                    bestArea = w * h;
                }
            }
            return best;
        }

        // Both panels go right of the store if they fit, else maps right and keys left,
        // else both left; whichever needs the least shrinking wins.
        private static void PositionNextToStore(StoreGui store)
        {
            if (root == null)
            {
                return;
            }
            RectTransform maps = (RectTransform)root.transform;
            RectTransform parent = maps.parent as RectTransform;
            if (parent == null)
            {
                return;
            }
            // With centre anchors and a top-left pivot, anchoredPosition is the panel's top-left
            // corner in parent units, measured from the parent's centre. All the x and y sums
            // below use that frame.
            maps.anchorMin = Centre;
            maps.anchorMax = Centre;
            maps.pivot = TopLeft;
            // Read once, before this method ever rescales the panel. Vector3.zero marks "not read
            // yet", and Ensure resets it when the panel is rebuilt. A later read would pick up a
            // shrunk scale and shrink again.
            if (mapsBaseScale == Vector3.zero)
            {
                mapsBaseScale = maps.localScale;
            }
            RectTransform jatifyStore = JatifyCompat.StoreWindow();
            MatchHeight(maps, jatifyStore, parent);

            RectTransform keys = dungeonRoot != null && dungeonRoot.activeSelf
                ? (RectTransform)dungeonRoot.transform
                : null;
            if (keys != null)
            {
                keys.anchorMin = Centre;
                keys.anchorMax = Centre;
                keys.pivot = TopLeft;
                if (dungeonBaseScale == Vector3.zero)
                {
                    dungeonBaseScale = keys.localScale;
                }
                FitDungeonHeight(keys, maps);
            }

            float offset = TreasureMapsPlugin.TradersExtendedLoaded
                ? TreasureMapsPlugin.PanelOffsetXTradersExtended.Value
                : TreasureMapsPlugin.PanelOffsetX.Value;
            if (jatifyStore != null)
            {
                // When a Jatify store window exists, its offset replaces both other offsets.
                offset = TreasureMapsPlugin.PanelOffsetXJatify.Value;
            }
            RectTransform storeRect = jatifyStore != null ? jatifyStore : StorePanelRect(store, parent);

            float halfWidth = parent.rect.width / 2f;
            float halfHeight = parent.rect.height / 2f;
            float storeLeft = 0f;
            float storeRight = 0f;
            // Without a store window, the panels' top sits one margin below the parent's top edge.
            // Otherwise it follows the store's top edge, found below.
            float top = halfHeight - PanelMargin;
            if (storeRect != null)
            {
                Vector3[] corners = new Vector3[CornerCount];
                storeRect.GetWorldCorners(corners);
                storeLeft = parent.InverseTransformPoint(corners[CornerTopLeft]).x;
                storeRight = parent.InverseTransformPoint(corners[CornerTopRight]).x;
                top = parent.InverseTransformPoint(corners[CornerTopLeft]).y;
            }
            top += TreasureMapsPlugin.PanelOffsetY.Value;

            // Widths come from the base scale rather than the current one. Each placement is then
            // computed from the unshrunk size, and the previous shrink does not compound.
            float mapsWidth = maps.sizeDelta.x * mapsBaseScale.x;
            float mapsHeight = maps.sizeDelta.y * mapsBaseScale.y;
            float keysWidth = keys != null ? keys.sizeDelta.x * dungeonBaseScale.x : 0f;
            float keysGap = keys != null ? StoreGap : 0f;
            // A positive offset is reserved out of the room on the right. A negative offset
            // reserves nothing. For example, a half width of 960, a store right edge of 300 and an
            // offset of 50 give 960 − 300 − 8 − 50 = 602.
            float roomRight = Mathf.Max(0f, halfWidth - storeRight - StoreGap - Mathf.Max(0f, offset));
            // The distance from the parent's left edge to the store's left edge, less one gap. For
            // example, a half width of 960 with the store's left edge at −300 gives 652.
            float roomLeft = Mathf.Max(0f, storeLeft + halfWidth - StoreGap);

            // Each layout gets the scale at which its panels fit the free room. For example, with
            // 500 free on the right, a 400-wide maps panel, a 300-wide keys panel and an 8 gap,
            // the result is 500 / 708 ≈ 0.71. The Max(1) guards against a zero width.
            float rightScale = roomRight / Mathf.Max(1f, mapsWidth + keysGap + keysWidth);
            // Without a keys panel this is 0, so the split layout can never win, because it has to
            // score strictly higher than the right-side layout.
            float splitScale = keys != null
                ? Mathf.Min(roomRight / Mathf.Max(1f, mapsWidth), roomLeft / Mathf.Max(1f, keysWidth))
                : 0f;
            float leftScale = roomLeft / Mathf.Max(1f, mapsWidth + keysGap + keysWidth);

            int layout = LayoutBothRight;
            float scale = rightScale;
            // The split layout is tried only when both panels do not fit on the right. For
            // example, with 600 free on the left it scores min(500 / 400, 600 / 300) = 1.25 and
            // replaces the 0.71.
            if (rightScale < 1f && splitScale > scale)
            {
                layout = LayoutSplit;
                scale = splitScale;
            }
            // Both-left is tried only while the best scale still shrinks the panels. Ties keep the
            // earlier layout, so right beats split and split beats left.
            if (scale < 1f && leftScale > scale)
            {
                layout = LayoutBothLeft;
                scale = leftScale;
            }
            // The maps panel must also fit the parent's height less one margin. With a 1080-tall
            // parent and an 800-tall panel, that caps the scale at 1060 / 800 = 1.325, which does
            // not bind here.
            scale = Mathf.Min(scale, (2f * halfHeight - PanelMargin) / Mathf.Max(1f, mapsHeight));
            // Panels are never enlarged past their base scale, and never shrink below 0.45 even
            // when that makes them overflow the room or the screen.
            scale = Mathf.Clamp(scale, SmallestPanelScale, 1f);

            // The scale is always set from the base scale times the chosen factor, never
            // multiplied onto the current value.
            maps.localScale = mapsBaseScale * scale;
            if (keys != null)
            {
                keys.localScale = dungeonBaseScale * scale;
            }
            mapsWidth *= scale;
            keysWidth *= scale;
            float scaledHeight = mapsHeight * scale;
            // y is the panel's top edge. The lowest allowed top keeps the scaled bottom on screen,
            // and the highest keeps the top on screen.
            float mapsY = Mathf.Clamp(top, -halfHeight + scaledHeight, halfHeight);

            float mapsX;
            float keysX;
            if (layout == LayoutBothRight)
            {
                mapsX = storeRight + StoreGap
                    + Mathf.Max(0f, Mathf.Min(offset, roomRight - mapsWidth - keysGap - keysWidth));
                keysX = mapsX + mapsWidth + StoreGap;
            }
            else if (layout == LayoutSplit)
            {
                mapsX = storeRight + StoreGap + Mathf.Max(0f, Mathf.Min(offset, roomRight - mapsWidth));
                keysX = storeLeft - StoreGap - keysWidth;
            }
            else
            {
                mapsX = storeLeft - StoreGap - mapsWidth;
                keysX = mapsX - StoreGap - keysWidth;
            }
            // Without a known store window, the pair is centred as one block. For example, 400 + 8
            // + 300 gives mapsX = −354 and keysX = 54.
            if (storeRect == null)
            {
                mapsX = -(mapsWidth + keysGap + keysWidth) / 2f;
                keysX = mapsX + mapsWidth + StoreGap;
            }
            // With the maps panel hidden, the keys panel takes its place.
            if (!root.activeSelf && keys != null)
            {
                if (storeRect == null)
                {
                    keysX = -keysWidth / 2f;
                }
                else if (layout == LayoutBothLeft)
                {
                    keysX = storeLeft - StoreGap - keysWidth;
                }
                else
                {
                    keysX = mapsX;
                }
            }

            maps.anchoredPosition = new Vector2(
                Mathf.Clamp(mapsX, -halfWidth, Mathf.Max(-halfWidth, halfWidth - mapsWidth)),
                mapsY);
            if (keys != null)
            {
                float keysHeight = keys.sizeDelta.y * keys.localScale.y;
                keys.anchoredPosition = new Vector2(
                    Mathf.Clamp(keysX, -halfWidth, Mathf.Max(-halfWidth, halfWidth - keysWidth)),
                    Mathf.Clamp(top, -halfHeight + keysHeight, halfHeight));
            }
        }

        // The keys panel is only as tall as its rows need, and never taller than the maps panel.
        private static void FitDungeonHeight(RectTransform keys, RectTransform maps)
        {
            int rows = dungeonList != null ? dungeonList.childCount : 0;
            // At least one row's worth is kept, so an empty keys panel does not collapse. For
            // example, 3 rows give 3 × (48 + 4) + 12 = 168, and a panel of min(maps height, 100 +
            // 168 + 20) = 288.
            float listHeight = Mathf.Max(1, rows) * (RowHeight + RowSpacing) + ListPadding;
            float height = Mathf.Min(maps.sizeDelta.y, DungeonListTop + listHeight + ListBottomPadding);
            // Changes under SizeTolerance are ignored, so placement, which can run every frame,
            // does not rewrite a size that already matches.
            if (Mathf.Abs(keys.sizeDelta.y - height) < SizeTolerance)
            {
                return;
            }
            keys.sizeDelta = new Vector2(keys.sizeDelta.x, height);
            if (dungeonScroll != null)
            {
                GrowScroll(
                    dungeonScroll,
                    dungeonList,
                    Mathf.Max(RowHeight + SmallestScrollExtra, height - DungeonListTop - ListBottomPadding));
            }
        }

        // Under Jatify the maps panel takes the store window's height; the scroll area
        // grows or shrinks with it.
        private static void MatchHeight(RectTransform panel, RectTransform store, RectTransform parent)
        {
            // baseHeight stays 0 until Ensure has built the maps panel, so nothing is matched
            // before then.
            if (mapsScroll == null || baseHeight <= 0f)
            {
                return;
            }
            // With no Jatify store window, the panel goes back to the height it was built with.
            float height = baseHeight;
            if (store != null)
            {
                Vector3[] corners = new Vector3[CornerCount];
                store.GetWorldCorners(corners);
                float storeTop = parent.InverseTransformPoint(corners[CornerTopLeft]).y;
                float storeBottom = parent.InverseTransformPoint(corners[CornerBottomLeft]).y;
                // Divided by the panel's current scale so that the on-screen height equals the
                // store's. For example, a store 600 tall at scale 0.8 gives a sizeDelta of 750.
                // This runs before PositionNextToStore rescales, so the scale is the one set by
                // the previous placement. SmallestScale guards against division by zero.
                float matched = (storeTop - storeBottom) / Mathf.Max(SmallestScale, panel.localScale.y);
                if (matched > 0f)
                {
                    height = matched;
                }
            }
            if (Mathf.Abs(panel.sizeDelta.y - height) < SizeTolerance)
            {
                return;
            }
            panel.sizeDelta = new Vector2(panel.sizeDelta.x, height);
            // The scroll area changes by the same amount as the panel and is never less than 120.
            // For example, a base of 700 with a 374 scroll, matched to 800, gives a 474 scroll.
            float scrollHeight = Mathf.Max(SmallestScrollHeight, baseScrollHeight + height - baseHeight);
            GrowScroll(mapsScroll, listContent, scrollHeight);
        }

        // Resizes the scroll view and every part of it sized like it (viewport, scrollbar),
        // leaving the list content alone.
        private static void GrowScroll(RectTransform scroll, RectTransform content, float height)
        {
            float current = scroll.sizeDelta.y;
            float delta = height - current;
            if (Mathf.Abs(delta) < SizeTolerance)
            {
                return;
            }
            // GetComponentsInChildren includes the scroll view itself, so it is resized along with
            // its viewport and scrollbar.
            foreach (RectTransform rt in scroll.GetComponentsInChildren<RectTransform>(true))
            {
                // The list content is skipped because its ContentSizeFitter sets its height from
                // the rows.
                if (content != null && (rt == content || rt.IsChildOf(content)))
                {
                    continue;
                }
                // Rects that stretch vertically follow their parent on their own. Only
                // fixed-height rects are resized here.
                if (!Mathf.Approximately(rt.anchorMin.y, rt.anchorMax.y))
                {
                    continue;
                }
                float h = rt.sizeDelta.y;
                // A rect counts as sized like the scroll view when its height lies between 75% of
                // the current height and one unit above it. For a 300-tall view, that is 225 to
                // 301.
                if (h < current * ScrollMatchShare || h > current + ScrollMatchSlack)
                {
                    continue;
                }
                rt.sizeDelta = new Vector2(rt.sizeDelta.x, h + delta);
            }
        }

        // The scroll view a list lives in: its ancestor directly under the panel root.
        private static RectTransform ScrollOf(RectTransform list, Transform panelRoot)
        {
            Transform current = list;
            while (current != null && current.parent != panelRoot)
            {
                current = current.parent;
            }
            return current as RectTransform;
        }

        private static PanelParts BuildPanel(
            Transform parent,
            string name,
            string titleToken,
            string subtitleToken,
            float width,
            float height,
            float listBottom)
        {
            var gui = GUIManager.Instance;
            Vector2 middle = Centre;
            Vector2 top = TopCentre;
            PanelParts panel = new PanelParts();
            panel.Root = gui.CreateWoodpanel(
                parent,
                middle,
                middle,
                Vector2.zero,
                width,
                height,
                false);
            panel.Root.name = name;

            float contentWidth = width - PanelMargin * 2;
            MakeText(
                Localization.instance.Localize(titleToken),
                panel.Root.transform,
                top,
                new Vector2(0, -TitleTop),
                contentWidth,
                TitleHeight,
                TitleFontSize,
                gui.ValheimOrange,
                TextAnchor.MiddleCenter,
                gui.NorseBold);
            MakeText(
                Localization.instance.Localize(subtitleToken),
                panel.Root.transform,
                top,
                new Vector2(0, -SubtitleTop),
                contentWidth,
                SmallTextHeight,
                SmallFontSize,
                gui.ValheimBeige,
                TextAnchor.MiddleCenter,
                gui.AveriaSerif);
            panel.Countdown = MakeText(
                "",
                panel.Root.transform,
                top,
                new Vector2(0, -CountdownTop),
                contentWidth,
                SmallTextHeight,
                SmallFontSize,
                gui.ValheimYellow,
                TextAnchor.MiddleCenter,
                gui.AveriaSerif);

            // The bar is inset 60 on each side. For example, a 420-wide panel has a 300-wide bar.
            panel.BarWidth = width - BarSideMargin * 2;
            GameObject barGo = new GameObject(
                "CountdownBar",
                typeof(RectTransform),
                typeof(Image));
            barGo.transform.SetParent(panel.Root.transform, false);
            RectTransform barRt = (RectTransform)barGo.transform;
            barRt.anchorMin = top;
            barRt.anchorMax = top;
            barRt.sizeDelta = new Vector2(panel.BarWidth, BarHeight);
            barRt.anchoredPosition = new Vector2(0, -BarTop);
            Image barImg = barGo.GetComponent<Image>();
            barImg.color = BarBackColour;
            barImg.raycastTarget = false;

            GameObject fillGo = new GameObject(
                "Fill",
                typeof(RectTransform),
                typeof(Image));
            fillGo.transform.SetParent(barGo.transform, false);
            panel.Fill = (RectTransform)fillGo.transform;
            // The fill is pinned to the bar's left edge and stretches over its full height. Its
            // width is sizeDelta.x alone, so UpdateCountdown sets only that.
            panel.Fill.anchorMin = BottomLeft;
            panel.Fill.anchorMax = TopLeft;
            panel.Fill.pivot = MiddleLeft;
            panel.Fill.anchoredPosition = Vector2.zero;
            panel.Fill.sizeDelta = Vector2.zero;
            Image fillImg = fillGo.GetComponent<Image>();
            fillImg.color = gui.ValheimOrange;
            fillImg.raycastTarget = false;

            // The list fills the panel between its top at 126 and the given bottom margin, but it
            // is never shorter than 120, even if that overruns the panel. For example, a height of
            // 700 with a bottom margin of 242 gives 332.
            float listHeight = Mathf.Max(
                SmallestScrollHeight,
                height - PanelListTop - listBottom);
            panel.List = MakeScrollList(
                panel.Root.transform,
                top,
                new Vector2(0, -PanelListTop),
                contentWidth,
                listHeight,
                ListShade);
            panel.Root.SetActive(false);

            return panel;
        }

        private static RectTransform MakeScrollList(
            Transform parent,
            Vector2 anchor,
            Vector2 topCenter,
            float width,
            float height,
            float shade)
        {
            var gui = GUIManager.Instance;
            GameObject scroll = gui.CreateScrollView(
                parent,
                false,
                true,
                ScrollbarWidth,
                ScrollbarHandle,
                gui.ValheimScrollbarHandleColorBlock,
                new Color(0f, 0f, 0f, shade),
                width,
                height);
            RectTransform scrollRt = (RectTransform)scroll.transform;
            scrollRt.anchorMin = anchor;
            scrollRt.anchorMax = anchor;
            scrollRt.pivot = TopCentre;
            scrollRt.anchoredPosition = topCenter;

            RectTransform content = scroll.GetComponentInChildren<ScrollRect>().content;
            // The content is pinned to the top and stretched across the width. The
            // ContentSizeFitter then grows it downward to fit its rows.
            content.anchorMin = TopLeft;
            content.anchorMax = TopRight;
            content.pivot = TopCentre;
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = new Vector2(0f, content.sizeDelta.y);
            VerticalLayoutGroup layout = GetOrAdd<VerticalLayoutGroup>(content.gameObject);
            layout.childControlWidth = true;
            layout.childForceExpandWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandHeight = false;
            // FitDungeonHeight and PanelHeight size panels with the same RowSpacing.
            layout.spacing = RowSpacing;
            layout.padding = new RectOffset(ListPaddingLeft, ListPaddingRight, ListPaddingVertical, ListPaddingVertical);
            ContentSizeFitter fitter = GetOrAdd<ContentSizeFitter>(content.gameObject);
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            return content;
        }

        private static bool Ensure(StoreGui store)
        {
            Transform parent = PanelParent(store);
            // Jatify hosts the maps and keys panels when it is present.
            Transform host = JatifyCompat.Host() ?? parent;
            // Built before Jatify settled, or under a different host: make it again, since
            // the panel's parent is the one thing that cannot be changed afterwards. The
            // bounty and keys panels are rebuilt along with the maps panel, and so is the maps
            // panel when the bounty panel is gone or under another parent.
            if (root != null
                && (root.transform.parent != host || bountyRoot == null || bountyRoot.transform.parent != parent))
            {
                UnityEngine.Object.Destroy(root);
                root = null;
            }
            if (bountyRoot != null
                && (root == null || bountyRoot.transform.parent != parent))
            {
                UnityEngine.Object.Destroy(bountyRoot);
                bountyRoot = null;
            }
            if (dungeonRoot != null
                && (root == null || dungeonRoot.transform.parent != host))
            {
                UnityEngine.Object.Destroy(dungeonRoot);
                dungeonRoot = null;
            }
            if (root != null)
            {
                return true;
            }

            GUIManager gui = GUIManager.Instance;
            if (gui == null || parent == null)
            {
                return false;
            }

            float width = TreasureMapsPlugin.MapPanelWidth.Value;
            float bountyWidth = TreasureMapsPlugin.PanelWidth.Value;
            float height = PanelHeight(parent);
            Vector2 bottom = BottomCentre;

            PanelParts maps = BuildPanel(
                parent,
                "TreasureMaps_HildirPanel",
                "$tm_panel_title",
                "$tm_panel_subtitle",
                width,
                height,
                ActiveListTop + HuntsHeaderGap);
            root = maps.Root;
            // Cleared so the new, empty lists are always filled by the next Refresh.
            builtSignature = null;
            // New panels carry their own scale, so the base scales are read again at the next
            // placement.
            mapsBaseScale = Vector3.zero;
            dungeonBaseScale = Vector3.zero;
            // Only moved when Jatify supplies a different host. The check at the top of this
            // method compares the maps panel's parent with that host, so a panel left anywhere
            // else is rebuilt on the next call.
            if (host != parent)
            {
                JatifyCompat.MoveToJatify(root.transform, parent);
            }
            mapsScroll = ScrollOf(maps.List, root.transform);
            baseHeight = height;
            // The scroll height at build time is the reference that MatchHeight grows or shrinks
            // from.
            baseScrollHeight = mapsScroll != null ? mapsScroll.sizeDelta.y : 0f;
            restockText = maps.Countdown;
            restockFill = maps.Fill;
            restockBarWidth = maps.BarWidth;
            listContent = maps.List;

            GameObject spacer = new GameObject(
                "HuntsSpacer",
                typeof(RectTransform),
                typeof(Image));
            spacer.transform.SetParent(root.transform, false);
            RectTransform spacerRt = (RectTransform)spacer.transform;
            spacerRt.anchorMin = bottom;
            spacerRt.anchorMax = bottom;
            spacerRt.sizeDelta = new Vector2(width - PanelMargin * 2, SpacerHeight);
            // The spacer, hunts header and hunts list are anchored to the panel's bottom. The
            // list's top pivot sits 200 above the bottom, the header 216 above it and the spacer
            // 235 above it.
            spacerRt.anchoredPosition = new Vector2(0, ActiveListTop + SpacerOffset);
            Image spacerImg = spacer.GetComponent<Image>();
            spacerImg.color = SpacerColour;
            spacerImg.raycastTarget = false;

            activeHeader = MakeText(
                "",
                root.transform,
                bottom,
                new Vector2(0, ActiveListTop + ActiveHeaderOffset),
                width - PanelMargin * 2,
                ActiveHeaderHeight,
                ActiveHeaderFontSize,
                gui.ValheimOrange,
                TextAnchor.MiddleLeft,
                gui.AveriaSerifBold);
            activeRoot = MakeScrollList(
                root.transform,
                bottom,
                new Vector2(0, ActiveListTop),
                width - PanelMargin * 2,
                ActiveListHeight,
                ActiveListShade);

            PanelParts bounty = BuildPanel(
                parent,
                "TreasureMaps_BountyPanel",
                "$tm_bounty_title",
                "$tm_bounty_subtitle",
                bountyWidth,
                height,
                BountyListBottom);
            bountyRoot = bounty.Root;
            bountyCountdown = bounty.Countdown;
            bountyFill = bounty.Fill;
            bountyBarWidth = bounty.BarWidth;
            bountyList = bounty.List;

            // Keys never restock on a timer, so their panel drops the countdown and bar.
            PanelParts keys = BuildPanel(
                parent,
                "TreasureMaps_DungeonPanel",
                "$tm_dungeon_title",
                "$tm_dungeon_subtitle",
                TreasureMapsPlugin.DungeonPanelWidth.Value,
                height,
                DungeonListBottom);
            dungeonRoot = keys.Root;
            keys.Countdown.gameObject.SetActive(false);
            if (keys.Fill != null && keys.Fill.parent != null)
            {
                keys.Fill.parent.gameObject.SetActive(false);
            }
            dungeonList = keys.List;
            dungeonScroll = ScrollOf(keys.List, dungeonRoot.transform);
            if (dungeonScroll != null)
            {
                // With the countdown and bar hidden, the keys list starts 100 below the top
                // instead of 126. FitDungeonHeight uses the same 100.
                dungeonScroll.anchoredPosition = new Vector2(0f, -DungeonListTop);
            }
            if (host != parent)
            {
                JatifyCompat.MoveToJatify(dungeonRoot.transform, parent);
            }
            JatifyStyle.Skin(dungeonRoot, (RectTransform)dungeonRoot.transform);

            boardClose = MakeButton(
                "X",
                bountyRoot.transform,
                TopRight,
                new Vector2(-CloseButtonInset, -CloseButtonInset),
                CloseButtonSize,
                CloseButtonSize,
                CloseBountyBoard);
            // The close button exists only on the bounty panel, and only shows while the board is
            // open.
            boardClose.gameObject.SetActive(false);

            JatifyStyle.Skin(root, (RectTransform)root.transform);
            JatifyStyle.Skin(bountyRoot, (RectTransform)bountyRoot.transform);
            if (JatifyStyle.Available)
            {
                // The keys panel's fill is left out because its bar is hidden.
                RectTransform[] fills = new RectTransform[] { restockFill, bountyFill };
                foreach (RectTransform fill in fills)
                {
                    Image img = fill != null ? fill.GetComponent<Image>() : null;
                    if (img != null)
                    {
                        img.color = JatifyStyle.Colour("accent", img.color);
                    }
                }
            }
            return true;
        }

        // Rows are built in code rather than cloned from an element, so Jatify's theme
        // is applied to them here, and only when Jatify is present.
        private static void StyleRows(RectTransform container)
        {
            if (container == null || !JatifyStyle.Available)
            {
                return;
            }
            // Styling is chosen by row name. Map rows and "Map_Dungeon_" key rows share the "Map_"
            // prefix, biome headers use "Biome_", and every other row name gets the generic row
            // skin. Renaming a row changes its style.
            foreach (Transform child in container)
            {
                if (child.name.StartsWith("Map_"))
                {
                    JatifyStyle.SkinPlainRow(child.gameObject);
                }
                else if (child.name == "NoHunts")
                {
                    // The hint drops its background and takes the theme's dim colour.
                    Image bg = child.GetComponent<Image>();
                    if (bg != null)
                    {
                        bg.color = Color.clear;
                    }
                    foreach (Text text in child.GetComponentsInChildren<Text>(true))
                    {
                        text.color = JatifyStyle.Colour("dim", text.color);
                    }
                }
                else if (child.name.StartsWith("Biome_"))
                {
                    // A biome's header is set off from its maps as a heading.
                    JatifyStyle.SkinHeading(child.gameObject, 12f);
                }
                else
                {
                    JatifyStyle.SkinRow(child.gameObject);
                    JatifyStyle.Skin(child.gameObject, null);
                }
            }
        }

        // Tall enough for a row per biome that offers a bounty, capped by the screen.
        // A height set in TreasureMaps.cfg pins it.
        private static float PanelHeight(Transform parent)
        {
            float pinned = TreasureMapsPlugin.PanelHeight.Value;
            // Any positive configured height is used as it is, with no screen cap or floor.
            if (pinned > 0f)
            {
                return pinned;
            }
            int rows = 0;
            foreach (BiomeDef def in BiomeCatalog.All)
            {
                if (def.Enabled.Value && BiomeCatalog.Offers(def, HuntKind.Bounty))
                {
                    rows++;
                }
            }
            // One row per enabled biome that offers a bounty. For example, 5 rows give 126 + 24 +
            // 5 × 64 + 16 = 486, which is raised to the 520 floor.
            float needed = BountyListTop + BountyListBottom
                + rows * (BountyRowHeight + RowSpacing)
                + PanelBottomPadding;
            RectTransform rt = parent as RectTransform;
            if (rt != null && rt.rect.height > 0f)
            {
                needed = Mathf.Min(needed, rt.rect.height - ScreenMargin);
            }
            // The floor is applied after the screen cap, so a short screen still gets 520.
            return Mathf.Max(needed, SmallestPanelHeight);
        }

        private static T GetOrAdd<T>(GameObject go) where T : Component
        {
            T existing = go.GetComponent<T>();
            return existing != null ? existing : go.AddComponent<T>();
        }

        private static Text MakeText(
            string text,
            Transform parent,
            Vector2 anchor,
            Vector2 position,
            float width,
            float height,
            int size,
            Color color,
            TextAnchor alignment,
            Font font)
        {
            GameObject go = GUIManager.Instance.CreateText(
                text,
                parent,
                anchor,
                anchor,
                position,
                font,
                size,
                color,
                true,
                Color.black,
                width,
                height,
                false
            );
            Text label = go.GetComponent<Text>();
            label.alignment = alignment;
            label.raycastTarget = false;
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            return label;
        }

        private static Button MakeButton(
            string text,
            Transform parent,
            Vector2 anchor,
            Vector2 position,
            float width,
            float height,
            Action onClick)
        {
            GameObject go = GUIManager.Instance.CreateButton(
                text,
                parent,
                anchor,
                anchor,
                position,
                width,
                height);
            Button button = go.GetComponent<Button>();
            button.onClick.AddListener(() => onClick());
            // The store plays its own sounds; the button's would double them.
            ButtonSfx sfx = go.GetComponent<ButtonSfx>();
            if (sfx != null)
            {
                sfx.m_selectSfxPrefab = null;
                sfx.m_enterSfxPrefab = null;
            }
            return button;
        }

        // The game's own tooltip, taken from the store's list element or any other
        // tooltip that has one.
        private static GameObject TooltipPrefab()
        {
            if (tooltipPrefab != null)
            {
                return tooltipPrefab;
            }
            StoreGui store = StoreGui.instance;
            UITooltip storeTip = store != null && store.m_listElement != null
                ? store.m_listElement.GetComponent<UITooltip>()
                : null;
            if (storeTip != null && storeTip.m_tooltipPrefab != null)
            {
                return tooltipPrefab = storeTip.m_tooltipPrefab;
            }
            // Scans every loaded UITooltip, including inactive ones, when the store's list element
            // has none. The first prefab found is cached for good.
            foreach (UITooltip tip in Resources.FindObjectsOfTypeAll<UITooltip>())
            {
                if (tip != null && tip.m_tooltipPrefab != null)
                {
                    return tooltipPrefab = tip.m_tooltipPrefab;
                }
            }
            return null;
        }

        private static void AddTooltip(GameObject target, string topic, string text)
        {
            // Rows and labels are built with raycasts off. The trigger needs a raycast target to
            // receive pointer events.
            Graphic graphic = target.GetComponent<Graphic>();
            if (graphic != null)
            {
                graphic.raycastTarget = true;
            }
            MapTooltipTrigger trigger = target.AddComponent<MapTooltipTrigger>();
            trigger.Topic = topic;
            trigger.Text = text;
        }

        internal static void ShowTooltip(MapTooltipTrigger owner)
        {
            if (root == null || owner == null)
            {
                return;
            }
            tooltipOwner = owner;
            tooltipShowAt = Time.time + TooltipDelay;
            if (tooltip != null)
            {
                // FollowPointer writes the text only while the tooltip is inactive. Deactivating
                // it here makes the new owner's text appear after the 0.5 s delay.
                tooltip.SetActive(false);
            }
        }

        internal static void HideTooltip(MapTooltipTrigger owner)
        {
            // Leaving an old row after entering a new one must not hide the new row's tooltip, so
            // only the current owner, or a null owner, can hide it.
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

        private static bool CreateTooltip()
        {
            Transform parent = root != null ? root.transform.parent : null;
            GameObject prefab = TooltipPrefab();
            if (parent == null || prefab == null)
            {
                return false;
            }
            // Reused while it has the same parent. A rebuilt maps panel under another parent gets
            // a fresh tooltip.
            if (tooltip != null && tooltip.transform.parent == parent)
            {
                return true;
            }
            if (tooltip != null)
            {
                UnityEngine.Object.Destroy(tooltip);
            }
            tooltip = UnityEngine.Object.Instantiate(prefab, parent);
            tooltip.name = "TreasureMaps_Tooltip";
            // The tooltip takes the maps panel's scale at the moment it is created.
            tooltip.transform.localScale = root.transform.localScale;
            foreach (Canvas canvas in tooltip.GetComponentsInChildren<Canvas>(true))
            {
                // Nested canvases stop sorting on their own, so they draw with the tooltip's root
                // canvas.
                if (canvas.gameObject != tooltip)
                {
                    canvas.overrideSorting = false;
                }
            }
            JatifyStyle.SkinTooltip(tooltip);
            // The tooltip follows the pointer, so it must never catch it.
            CanvasGroup group = GetOrAdd<CanvasGroup>(tooltip);
            group.blocksRaycasts = false;
            group.interactable = false;
            foreach (Graphic graphic in tooltip.GetComponentsInChildren<Graphic>(true))
            {
                graphic.raycastTarget = false;
            }
            tooltip.SetActive(false);
            return true;
        }

        private static void SetTooltipText(string childName, string value)
        {
            // The prefab's labels are found by the names "Topic" and "Text". A missing label is
            // skipped.
            Transform child = Utils.FindChild(tooltip.transform, childName, Utils.IterativeSearchType.DepthFirst);
            TMP_Text label = child != null ? child.GetComponent<TMP_Text>() : null;
            if (label != null)
            {
                label.text = value ?? "";
            }
        }

        private static void FollowPointer()
        {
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
            PlaceTooltip();
        }

        // Above and left of the pointer, flipped where that would leave the screen.
        private static void PlaceTooltip()
        {
            Vector3 pointer = ZInput.pointerPosition;
            tooltip.transform.position = pointer;
            RectTransform box = tooltip.transform.childCount > 0
                ? tooltip.transform.GetChild(0) as RectTransform
                : null;
            if (box == null)
            {
                return;
            }
            Vector3[] corners = new Vector3[CornerCount];
            box.GetWorldCorners(corners);
            float width = corners[CornerTopRight].x - corners[CornerTopLeft].x;
            float height = corners[CornerTopLeft].y - corners[CornerBottomLeft].y;
            // Places the box's bottom-right corner 18 left of and 18 above the pointer. World
            // positions are compared with screen pixels here, as they coincide on a screen-space
            // overlay canvas.
            Vector3 shift = new Vector3(
                pointer.x - TooltipGap - corners[CornerBottomRight].x,
                pointer.y + TooltipGap - corners[CornerBottomRight].y,
                0f);
            // Flipped to the right when the box would pass the left screen edge. For example, a
            // pointer at x = 100 with a 300-wide box gives 100 − 18 − 300 < 0.
            if (pointer.x - TooltipGap - width < 0f)
            {
                shift.x = pointer.x + TooltipGap - corners[CornerBottomLeft].x;
            }
            // Flipped below the pointer when the box's top would pass the top of the screen.
            if (pointer.y + TooltipGap + height > Screen.height)
            {
                shift.y = pointer.y - TooltipGap - corners[CornerTopLeft].y;
            }
            tooltip.transform.position += shift;
        }

        private static string MapTooltip(BiomeDef def, HuntKind kind)
        {
            string text;
            if (kind == HuntKind.Fishing)
            {
                text = Localization.instance.Localize("$tm_tip_fishing", def.DisplayName);
            }
            else if (kind == HuntKind.Shipwreck)
            {
                text = Localization.instance.Localize("$tm_tip_shipwreck");
                BiomeDef loot = BiomeCatalog.Get(BiomeCatalog.LootBiome(def.Biome));
                // With no catalogue entry for the loot biome, only the base shipwreck text is
                // shown.
                if (loot != null)
                {
                    text = text + "\n\n" + Localization.instance.Localize("$tm_tip_shipwreck_loot", loot.DisplayName);
                }
            }
            else if (kind == HuntKind.Bounty)
            {
                // Bounties return early, so they never get the fishing lines appended below.
                return Localization.instance.Localize("$tm_tip_bounty");
            }
            else if (kind == HuntKind.Guardian)
            {
                // A swapped minimum and maximum still read correctly. For example, 3 and 1 give
                // "1-3", and equal values give a single number.
                int minStars = Mathf.Min(TreasureMapsPlugin.GuardianMinStars.Value, TreasureMapsPlugin.GuardianMaxStars.Value);
                int maxStars = Mathf.Max(TreasureMapsPlugin.GuardianMinStars.Value, TreasureMapsPlugin.GuardianMaxStars.Value);
                string stars = minStars == maxStars
                    ? minStars.ToString()
                    : minStars.ToString() + "-" + maxStars.ToString();
                text = Localization.instance.Localize("$tm_tip_guardian", stars, def.DisplayName);
            }
            else
            {
                text = Localization.instance.Localize("$tm_tip_chest", def.DisplayName);
            }
            if (kind == HuntKind.Fishing)
            {
                text = text + "\n\n" + Localization.instance.Localize("$tm_tip_fish_how")
                    + "\n\n" + Localization.instance.Localize("$tm_tip_bait");
            }
            return text;
        }

        private static void ClearChildren(Transform parent)
        {
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                GameObject child = parent.GetChild(i).gameObject;
                // Hidden first, since Destroy only takes effect at the end of the frame.
                child.SetActive(false);
                UnityEngine.Object.Destroy(child);
            }
        }

        private static void Refresh()
        {
            // Cleared before the work, so a MarkDirty raised while rebuilding still asks for
            // another pass.
            dirty = false;
            Player player = Player.m_localPlayer;
            if (root == null || player == null)
            {
                return;
            }
            GUIManager gui = GUIManager.Instance;
            // Read before the lists are built. ListSignature and the affordability checks use
            // these stored values, not fresh reads.
            lastCoins = PlayerCoins();
            lastPeriod = TreasureHuntManager.CurrentPeriod();
            lastBountyPeriod = TreasureHuntManager.CurrentBountyPeriod();
            UpdateCountdown();
            UpdateAccess(player);
            // Bounties are rebuilt on every Refresh, whatever the signature says.
            RefreshBounties(player, gui);

            // The map and key lists are only rebuilt when something they show has changed.
            string signature = ListSignature(player);
            // The lists are rebuilt when the signature differs or the price list is empty.
            if (signature != builtSignature || listContent.childCount == 0)
            {
                builtSignature = signature;
                ClearChildren(listContent);
                Sprite coinIcon = CoinIcon();
                foreach (BiomeDef def in BiomeCatalog.All)
                {
                    if (def.Enabled.Value && BiomeCatalog.IsUnlocked(def, player))
                    {
                        BuildBiome(def, player, coinIcon, gui);
                    }
                }
                // The locked hint always comes after the unlocked biomes' rows.
                if (BiomeCatalog.AnyLocked(player))
                {
                    BuildLockedHint(gui);
                }
                RefreshDungeons(player, coinIcon, gui);
                StyleRows(listContent);
                StyleRows(dungeonList);
            }
            StyleRows(bountyList);
            RefreshActive();
        }

        private static string ListSignature(Player player)
        {
            // Every value the map and key rows show must be appended here. Anything that is shown
            // but not appended will not update the rows until something else changes.
            StringBuilder sb = new StringBuilder();
            TreasureHuntManager manager = TreasureHuntManager.Instance;
            sb.Append(lastCoins)
                .Append('|').Append(lastPeriod)
                .Append('|').Append(player.NoCostCheat())
                .Append('|').Append(manager != null ? manager.OwnedCount() : -1)
                .Append('|').Append(manager != null && manager.BuyPending)
                .Append('|').Append(TreasureMapsPlugin.DungeonsEnabled.Value)
                .Append('|').Append(JatifyStyle.Available);
            foreach (BiomeDef def in BiomeCatalog.All)
            {
                // Only unlocked, enabled biomes are appended, so unlocking or disabling one
                // changes the signature.
                if (!def.Enabled.Value || !BiomeCatalog.IsUnlocked(def, player))
                {
                    continue;
                }
                sb.Append('#').Append(def.Key);
                foreach (HuntKind kind in def.Kinds)
                {
                    sb.Append(',').Append(TreasureHuntManager.Remaining(def, kind))
                        .Append(':').Append(BiomeCatalog.PriceOf(def, kind));
                }
                if (DungeonKeys.Offers(def))
                {
                    sb.Append(",k").Append(DungeonKeys.Price(def))
                        .Append(':').Append(TreasureHuntManager.KeysRemaining(def))
                        .Append(':').Append(DungeonKeys.Tier(def));
                }
            }
            return sb.ToString();
        }

        private static GameObject MakeRow(RectTransform parent, string name, float height, float shade)
        {
            GameObject row = new GameObject(
                name,
                typeof(RectTransform),
                typeof(LayoutElement),
                typeof(Image));
            row.transform.SetParent(parent, false);
            LayoutElement layout = row.GetComponent<LayoutElement>();
            layout.minHeight = height;
            // Equal minimum and preferred heights let the list's VerticalLayoutGroup, which
            // controls height without forcing expansion, give each row exactly this height.
            layout.preferredHeight = height;
            Image bg = row.GetComponent<Image>();
            bg.color = new Color(0f, 0f, 0f, shade);
            bg.raycastTarget = false;
            return row;
        }

        private static void BuildLockedHint(GUIManager gui)
        {
            GameObject row = MakeRow(listContent, "LockedHint", LockedHintHeight, LockedHintShade);
            MakeText(
                Localization.instance.Localize(
                    "$tm_locked_hint",
                    Mathf.Min(HildirChests.Returned(), HildirChests.Total).ToString(),
                    HildirChests.Total.ToString()),
                row.transform,
                Centre,
                Vector2.zero,
                TreasureMapsPlugin.MapPanelWidth.Value - LockedHintMargin,
                LockedHintTextHeight,
                SmallFontSize,
                gui.ValheimBeige,
                TextAnchor.MiddleCenter,
                gui.AveriaSerif);
        }

        private static void BuildBiome(BiomeDef def, Player player, Sprite coinIcon, GUIManager gui)
        {
            GameObject header = MakeRow(listContent, "Biome_" + def.Key, HeaderHeight, BiomeHeaderShade);
            MakeText(
                def.DisplayName,
                header.transform,
                MiddleLeft,
                new Vector2(BiomeHeaderLeft, 0f),
                BiomeHeaderWidth,
                BiomeHeaderTextHeight,
                BiomeHeaderFontSize,
                gui.ValheimOrange,
                TextAnchor.MiddleLeft,
                gui.AveriaSerifBold);
            foreach (HuntKind kind in def.Kinds)
            {
                // A kind with no configured stock gets no row at all. A kind that is merely sold
                // out still gets a row, with a disabled "sold out" button.
                if (BiomeCatalog.StockOf(def, kind) <= 0)
                {
                    continue;
                }
                // A guardian map needs a guardian to send.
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
            bool affordable = player.NoCostCheat() || lastCoins >= price;
            bool full = TreasureHuntManager.Instance != null
                && TreasureHuntManager.Instance.OwnedCount() >= TreasureMapsPlugin.MaxActiveMaps.Value;
            bool pending = TreasureHuntManager.Instance != null && TreasureHuntManager.Instance.BuyPending;

            float textWidth = Mathf.Max(NarrowestRowText, TreasureMapsPlugin.MapPanelWidth.Value - MapRowButtonSpace);
            // The x given is the left margin plus half the text width, which places the text's
            // centre. The price row and bounty rows follow the same sum.
            MakeText(
                Localization.instance.Localize(HuntKinds.TypeToken(kind)),
                row.transform,
                MiddleLeft,
                new Vector2(RowTextLeft + textWidth / 2f, RowTextLift),
                textWidth,
                SmallTextHeight,
                RowFontSize,
                gui.ValheimBeige,
                TextAnchor.MiddleLeft,
                gui.AveriaSerifBold);
            AddPrice(row, price, affordable, coinIcon, gui);
            AddTooltip(
                row,
                def.DisplayName + " - " + Localization.instance.Localize(HuntKinds.TypeToken(kind)),
                MapTooltip(def, kind));

            Button buy = MakeButton(
                Localization.instance.Localize(remaining > 0 ? "$tm_buy" : "$tm_soldout"),
                row.transform,
                MiddleRight,
                new Vector2(-BuyButtonOffset, 0f),
                BuyButtonWidth,
                RowButtonHeight,
                () => OnBuy(def, kind));
            // Buying needs stock left, enough coins (or the no-cost cheat), room under
            // MaxActiveMaps, and no purchase already pending.
            buy.interactable = remaining > 0 && affordable && !full && !pending;
        }

        private static void AddPrice(GameObject row, int price, bool affordable, Sprite coinIcon, GUIManager gui)
        {
            float left = RowTextLeft;
            if (coinIcon != null)
            {
                GameObject coin = new GameObject(
                    "Coin",
                    typeof(RectTransform),
                    typeof(Image));
                coin.transform.SetParent(row.transform, false);
                RectTransform coinRt = (RectTransform)coin.transform;
                coinRt.anchorMin = MiddleLeft;
                coinRt.anchorMax = MiddleLeft;
                coinRt.sizeDelta = new Vector2(CoinIconSize, CoinIconSize);
                coinRt.anchoredPosition = new Vector2(RowTextLeft + CoinIconSize / 2f, -PriceDrop);
                Image coinImg = coin.GetComponent<Image>();
                // Rows without a coin icon put the price 22 further left. With the icon, left = 16
                // + 18 + 4 = 38, and the price's x is 38 + 50 = 88 for a 100-wide text.
                coinImg.sprite = coinIcon;
                coinImg.preserveAspect = true;
                coinImg.raycastTarget = false;
                left += CoinIconSize + CoinIconGap;
            }
            MakeText(
                price.ToString(),
                row.transform,
                MiddleLeft,
                new Vector2(left + PriceOffset, -PriceDrop),
                PriceWidth,
                PriceHeight,
                SmallFontSize,
                affordable ? gui.ValheimYellow : Color.grey,
                TextAnchor.MiddleLeft,
                gui.AveriaSerifBold);
        }

        private static void RefreshDungeons(Player player, Sprite coinIcon, GUIManager gui)
        {
            if (dungeonList == null)
            {
                return;
            }
            ClearChildren(dungeonList);
            if (!TreasureMapsPlugin.DungeonsEnabled.Value)
            {
                return;
            }
            float textWidth = Mathf.Max(NarrowestKeyText, TreasureMapsPlugin.DungeonPanelWidth.Value - KeyRowButtonSpace);
            foreach (BiomeDef def in BiomeCatalog.All)
            {
                // The same filter as AnyKeysUnlocked. Keep the two in step so that the keys panel
                // shows exactly when it has rows.
                if (!DungeonKeys.Offers(def)
                    || !BiomeCatalog.IsUnlocked(def, player)
                    || ObjectDB.instance == null
                    || ObjectDB.instance.GetItemPrefab("TM_DungeonKey_" + def.Key) == null)
                {
                    continue;
                }
                int price = DungeonKeys.Price(def);
                bool affordable = player.NoCostCheat() || lastCoins >= price;
                int remaining = TreasureHuntManager.KeysRemaining(def);
                bool pending = TreasureHuntManager.Instance != null && TreasureHuntManager.Instance.BuyPending;
                GameObject row = MakeRow(dungeonList, "Map_Dungeon_" + def.Key, RowHeight, RowShade);
                int tier = DungeonKeys.Tier(def);
                MakeText(
                    def.DisplayName + " " + Localization.instance.Localize("$tm_dkey_tier_short", tier.ToString()),
                    row.transform,
                    MiddleLeft,
                    new Vector2(RowTextLeft + textWidth / 2f, RowTextLift),
                    textWidth,
                    SmallTextHeight,
                    RowFontSize,
                    gui.ValheimBeige,
                    TextAnchor.MiddleLeft,
                    gui.AveriaSerifBold);
                AddPrice(row, price, affordable, coinIcon, gui);
                AddTooltip(
                    row,
                    Localization.instance.Localize(DungeonKeys.NameToken(def)),
                    Localization.instance.Localize("$tm_tip_dungeon", def.DisplayName) + "\n\n" + DungeonKeys.TierText(tier));
                BiomeDef target = def;
                Button buy = MakeButton(
                    Localization.instance.Localize(remaining > 0 ? "$tm_buy" : "$tm_soldout"),
                    row.transform,
                    MiddleRight,
                    new Vector2(-BuyButtonOffset, 0f),
                    BuyButtonWidth,
                    RowButtonHeight,
                    () => OnBuyDungeon(target));
                // Keys are not counted against MaxActiveMaps. Only stock, coins and a pending
                // purchase gate them.
                buy.interactable = remaining > 0 && affordable && !pending;
            }
        }

        private static void OnBuyDungeon(BiomeDef def)
        {
            Player player = Player.m_localPlayer;
            GameObject prefab = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab("TM_DungeonKey_" + def.Key)
                : null;
            if (player == null || prefab == null)
            {
                return;
            }
            if (TreasureHuntManager.KeysRemaining(def) <= 0)
            {
                player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$tm_msg_soldout"), 0, null, false);
                return;
            }
            // Checked before requesting, so a sale that cannot complete is refused at once with a
            // message.
            string problem = CanTakeKey(player, def, prefab);
            if (problem != null)
            {
                player.Message(MessageHud.MessageType.Center, problem, 0, null, false);
                return;
            }
            TreasureHuntManager.RequestKey(def);
            Refresh();
        }

        private static string CanTakeKey(Player player, BiomeDef def, GameObject prefab)
        {
            if (!player.NoCostCheat() && PlayerCoins() < DungeonKeys.Price(def))
            {
                return Localization.instance.Localize("$tm_msg_poor");
            }
            ItemDrop.ItemData key = DungeonKeys.Create(def, DungeonKeys.Tier(def));
            if (key == null || !player.GetInventory().CanAddItem(key, -1))
            {
                return Localization.instance.Localize("$tm_dungeon_nospace");
            }
            return null;
        }

        // Hands over a key once the sale is granted; returns why it could not, or null.
        internal static string GiveKey(BiomeDef def)
        {
            Player player = Player.m_localPlayer;
            GameObject prefab = def != null && ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab("TM_DungeonKey_" + def.Key)
                : null;
            if (player == null || prefab == null)
            {
                return Localization.instance.Localize("$tm_msg_locked");
            }
            // Checked again when the grant arrives, since coins or inventory room can change after
            // the request. Coins are removed only after every check has passed.
            string problem = CanTakeKey(player, def, prefab);
            if (problem != null)
            {
                return problem;
            }
            Inventory inventory = player.GetInventory();
            ItemDrop.ItemData key = DungeonKeys.Create(def, DungeonKeys.Tier(def));
            if (!player.NoCostCheat())
            {
                inventory.RemoveItem(TreasureHuntManager.CoinName(), DungeonKeys.Price(def), -1, true);
            }
            // Coins are not removed under the no-cost cheat, but the key is still added.
            inventory.AddItem(key);
            OnPurchased();
            Refresh();
            return null;
        }

        private static void UpdateCountdown()
        {
            // Rescheduled before the null check, so a missing countdown text still waits a quarter
            // second between calls.
            nextCountdown = Time.time + CountdownRefreshSeconds;
            if (restockText == null)
            {
                return;
            }
            double days = TreasureHuntManager.PreciseDaysUntilRestock();
            int period = Mathf.Max(1, TreasureMapsPlugin.RestockDays.Value);
            restockText.text = CountdownText(days, "$tm_restock", "$tm_restock_hours", "$tm_restock_hour", "$tm_restock_soon");
            if (restockFill != null)
            {
                // The bar fills as the restock nears. With a 3-day period and 1.2 days left, it
                // fills to 1 − 0.4 = 0.6 of the bar width. A period configured below 1 is treated
                // as 1, so the division is always defined.
                float progress = Mathf.Clamp01(1f - (float)(days / period));
                restockFill.sizeDelta = new Vector2(restockBarWidth * progress, 0f);
            }
            if (bountyCountdown == null)
            {
                return;
            }
            double bountyDays = TreasureHuntManager.PreciseDaysUntilBountyRefresh();
            int bountyPeriod = Mathf.Max(1, TreasureMapsPlugin.BountyRefreshDays.Value);
            bountyCountdown.text = CountdownText(
                bountyDays,
                "$tm_bounty_refresh",
                "$tm_bounty_refresh_hours",
                "$tm_bounty_refresh_hour",
                "$tm_bounty_soon");
            if (bountyFill != null)
            {
                float progress = Mathf.Clamp01(1f - (float)(bountyDays / bountyPeriod));
                bountyFill.sizeDelta = new Vector2(bountyBarWidth * progress, 0f);
            }
        }

        private static string CountdownText(double days, string daysToken, string hoursToken, string hourToken, string soonToken)
        {
            // Values of a day or more show one decimal place. The invariant culture always prints
            // a point, whatever the player's locale.
            if (days >= 1d)
            {
                return Localization.instance.Localize(daysToken, days.ToString("0.0", CultureInfo.InvariantCulture));
            }
            // Below a day, hours are rounded. For example, 0.99 days shows as 24 hours, 0.05 days
            // (1.2 h) as the singular hour, and 0.02 days (0.48 h) as the "soon" text.
            int hours = Mathf.RoundToInt((float)(days * HoursPerDay));
            if (hours < 1)
            {
                return Localization.instance.Localize(soonToken);
            }
            if (hours == 1)
            {
                return Localization.instance.Localize(hourToken);
            }
            return Localization.instance.Localize(hoursToken, hours.ToString());
        }

        private static void RefreshBounties(Player player, GUIManager gui)
        {
            if (bountyList == null)
            {
                return;
            }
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
                float textWidth = Mathf.Max(NarrowestRowText, TreasureMapsPlugin.PanelWidth.Value - BountyRowButtonSpace);
                float textX = BountyTextLeft + textWidth / 2f;

                // A killed bounty waiting to be turned in wins over one still being hunted.
                Hunt killed = TreasureHuntManager.Instance != null
                    ? TreasureHuntManager.Instance.KilledBounty(def)
                    : null;
                Hunt active = killed == null && TreasureHuntManager.Instance != null
                    ? TreasureHuntManager.Instance.ActiveBounty(def)
                    : null;
                bool taken = active != null;
                bool mine = taken && active.Owner == TreasureHuntManager.LocalId;
                int remaining = TreasureHuntManager.Remaining(def, HuntKind.Bounty);
                bool completed = killed == null && !taken && remaining <= 0;
                bool twoLines = killed != null || taken;

                if (mine)
                {
                    TreasureHuntManager manager = TreasureHuntManager.Instance;
                    Hunt bounty = active;
                    // Confirmation is tracked by hunt id, not by button, because rows are rebuilt.
                    // A rebuilt row shows the confirm label again and takes over
                    // abandonPendingLabel.
                    bool confirming = abandonPendingId == bounty.Id && Time.time < abandonPendingUntil;
                    // Declared before it is assigned so that the click handler can refer to the
                    // button it belongs to.
                    Button abandon = null;
                    // The width and position given here are replaced once FitButton has measured
                    // the labels, because the position depends on that width.
                    abandon = MakeButton(
                        Localization.instance.Localize(confirming ? "$tm_abandon_confirm" : "$tm_abandon"),
                        row.transform,
                        MiddleRight,
                        Vector2.zero,
                        StartButtonWidth,
                        RowButtonHeight,
                        () => OnAbandon(bounty, abandon));
                    float abandonWidth = FitButton(abandon, "$tm_abandon", "$tm_abandon_confirm");
                    ((RectTransform)abandon.transform).anchoredPosition =
                        new Vector2(-BountyButtonEdge - abandonWidth / 2f, 0f);
                    abandon.interactable = !pending;
                    if (confirming)
                    {
                        abandonPendingLabel = abandon.GetComponentInChildren<Text>();
                    }

                    bool onMap = manager.OnMap(bounty);
                    Button addMap = MakeButton(
                        Localization.instance.Localize("$tm_addmap"),
                        row.transform,
                        MiddleRight,
                        Vector2.zero,
                        StartButtonWidth,
                        RowButtonHeight,
                        () =>
                        {
                            manager.SetOnMap(bounty, true);
                            Refresh();
                        });
                    float addMapWidth = FitButton(addMap, "$tm_addmap");
                    ((RectTransform)addMap.transform).anchoredPosition =
                        new Vector2(-BountyButtonEdge - abandonWidth - ButtonGap - addMapWidth / 2f, 0f);
                    addMap.interactable = !onMap;

                    float rowWidth = TreasureMapsPlugin.PanelWidth.Value - BountyRowEdge;
                    // The name gives way to both buttons. For example, with a PanelWidth of 500
                    // the text is 442 − 90 − 4 − 110 − 24 = 214 wide, but never narrower than 80.
                    textWidth = Mathf.Max(NarrowestKeyText, rowWidth - abandonWidth - ButtonGap - addMapWidth - BountyTextGap);
                    textX = BountyTextLeft + textWidth / 2f;
                }

                MakeText(
                    def.DisplayName,
                    row.transform,
                    MiddleLeft,
                    new Vector2(textX, twoLines ? BountyNameLift : 0f),
                    textWidth,
                    BountyNameHeight,
                    BountyNameFontSize,
                    gui.ValheimOrange,
                    TextAnchor.MiddleLeft,
                    gui.AveriaSerifBold);
                if (killed != null)
                {
                    MakeText(
                        Localization.instance.Localize("$tm_bounty_ready"),
                        row.transform,
                        MiddleLeft,
                        new Vector2(textX, -BountyStatusDrop),
                        textWidth,
                        BountyStatusHeight,
                        BountyStatusFontSize,
                        ReadyColour,
                        TextAnchor.MiddleLeft,
                        gui.AveriaSerif);
                }
                else if (mine)
                {
                    MakeText(
                        Localization.instance.Localize(active.Dungeon ? "$tm_bounty_hiding" : "$tm_bounty_yours"),
                        row.transform,
                        MiddleLeft,
                        new Vector2(textX, -BountyStatusDrop),
                        textWidth,
                        BountyStatusHeight,
                        BountyStatusFontSize,
                        gui.ValheimYellow,
                        TextAnchor.MiddleLeft,
                        gui.AveriaSerif);
                }
                else if (taken)
                {
                    MakeText(
                        Localization.instance.Localize("$tm_bounty_taken"),
                        row.transform,
                        MiddleLeft,
                        new Vector2(textX, -BountyStatusDrop),
                        textWidth,
                        BountyStatusHeight,
                        BountyStatusFontSize,
                        TakenColour,
                        TextAnchor.MiddleLeft,
                        gui.AveriaSerif);
                }
                AddTooltip(
                    row,
                    def.DisplayName + " - " + Localization.instance.Localize("$tm_type_bounty"),
                    MapTooltip(def, HuntKind.Bounty));

                BiomeDef captured = def;
                Vector2 buttonPos = new Vector2(-BountyButtonOffset, 0f);
                if (killed != null)
                {
                    Hunt turnIn = killed;
                    Button button = MakeButton(
                        Localization.instance.Localize("$tm_turnin"),
                        row.transform,
                        MiddleRight,
                        buttonPos,
                        BountyButtonWidth,
                        RowButtonHeight,
                        () => OnTurnIn(turnIn));
                    button.interactable = !pending;
                }
                else if (!mine && (taken || completed))
                {
                    Button button = MakeButton(
                        Localization.instance.Localize(taken ? "$tm_bounty_inprogress" : "$tm_bounty_completed"),
                        row.transform,
                        MiddleRight,
                        buttonPos,
                        BountyButtonWidth,
                        RowButtonHeight,
                        () => { });
                    button.interactable = false;
                }
                else if (!mine)
                {
                    Button button = MakeButton(
                        Localization.instance.Localize("$tm_accept"),
                        row.transform,
                        MiddleRight,
                        buttonPos,
                        BountyButtonWidth,
                        RowButtonHeight,
                        () => OnBuy(captured, HuntKind.Bounty));
                    button.interactable = !full && !pending;
                }
            }
        }

        // The player's own hunts first, then everyone else's.
        private static void RefreshActive()
        {
            nextActiveRefresh = Time.time + ActiveRefreshSeconds;
            TreasureHuntManager manager = TreasureHuntManager.Instance;
            if (activeRoot == null || manager == null)
            {
                return;
            }
            GUIManager gui = GUIManager.Instance;
            long localId = TreasureHuntManager.LocalId;
            activeHeader.text = Localization.instance.Localize(
                "$tm_active_header",
                manager.OwnedCount(false).ToString(),
                TreasureMapsPlugin.MaxActiveMaps.Value.ToString());

            List<Hunt> hunts = new List<Hunt>();
            foreach (Hunt hunt in manager.Hunts)
            {
                // Two passes keep the manager's order within each group: the player's own hunts
                // first, then everyone else's. Bounties never appear in this list.
                if (!hunt.Bounty && hunt.Owner == localId)
                {
                    hunts.Add(hunt);
                }
            }
            foreach (Hunt hunt in manager.Hunts)
            {
                if (!hunt.Bounty && hunt.Owner != localId)
                {
                    hunts.Add(hunt);
                }
            }

            // The rows are rebuilt only when a hunt, its state or its marker has changed, so a
            // click or a tooltip on them is not lost to the once-a-second check.
            string signature = string.Join("|", hunts.ConvertAll(hunt => hunt.Id + ":" + hunt.State + ":" + manager.OnMap(hunt)));
            if (signature == activeSignature && activeRoot.childCount > 0)
            {
                return;
            }
            activeSignature = signature;
            ClearChildren(activeRoot);
            if (hunts.Count == 0)
            {
                GameObject empty = MakeRow(activeRoot, "NoHunts", ActiveRowHeight, NoHuntsShade);
                Text none = MakeText(
                    Localization.instance.Localize("$tm_active_none"),
                    empty.transform,
                    Centre,
                    Vector2.zero,
                    StretchedTextSize,
                    StretchedTextSize,
                    SmallFontSize,
                    gui.ValheimBeige,
                    TextAnchor.MiddleLeft,
                    gui.AveriaSerif);
                Stretch(none.rectTransform, ActiveTextInset, 0f);
                StyleRows(activeRoot);
                return;
            }

            foreach (Hunt hunt in hunts)
            {
                bool mine = hunt.Owner == localId;
                bool onMap = manager.OnMap(hunt);
                bool open = hunt.State != HuntState.Killed;
                // Only the owner can abandon, and only before the quarry is killed. Adding to the
                // map needs an open hunt that is not on the map yet.
                bool canAbandon = mine && hunt.State != HuntState.Killed;
                BiomeDef def = BiomeCatalog.Get(hunt.Biome);
                string biomeName = def != null ? def.DisplayName : hunt.Biome.ToString();
                string kindName = Localization.instance.Localize(HuntKinds.TypeToken(hunt.Kind));
                string status;
                if (hunt.State == HuntState.Killed)
                {
                    status = Localization.instance.Localize("$tm_active_killed", biomeName, kindName);
                }
                else if (hunt.State == HuntState.Spawned)
                {
                    status = Localization.instance.Localize("$tm_active_found", biomeName, kindName);
                }
                else
                {
                    status = Localization.instance.Localize(
                        hunt.Dungeon ? "$tm_active_dungeon" : "$tm_active_entry",
                        biomeName,
                        kindName);
                }
                if (!mine && !string.IsNullOrEmpty(hunt.OwnerName))
                {
                    status = status + " " + Localization.instance.Localize("$tm_active_owner", hunt.OwnerName);
                }

                GameObject row = MakeRow(activeRoot, "Hunt_" + hunt.Id, ActiveRowHeight, RowShade);
                Hunt captured = hunt;
                // Same rule as the bounty rows: the pending confirmation follows the hunt id
                // across rebuilds.
                bool confirming = abandonPendingId == hunt.Id && Time.time < abandonPendingUntil;
                Button abandonButton = null;
                abandonButton = MakeButton(
                    Localization.instance.Localize(confirming ? "$tm_abandon_confirm" : "$tm_abandon"),
                    row.transform,
                    MiddleRight,
                    Vector2.zero,
                    StartButtonWidth,
                    ActiveButtonHeight,
                    () => OnAbandon(captured, abandonButton));
                float abandonWidth = FitButton(abandonButton, "$tm_abandon", "$tm_abandon_confirm");
                ((RectTransform)abandonButton.transform).anchoredPosition =
                    new Vector2(-ActiveButtonEdge - abandonWidth / 2f, 0f);
                abandonButton.interactable = canAbandon;
                if (confirming)
                {
                    abandonPendingLabel = abandonButton.GetComponentInChildren<Text>();
                }

                Button addMap = MakeButton(
                    Localization.instance.Localize("$tm_addmap"),
                    row.transform,
                    MiddleRight,
                    Vector2.zero,
                    StartButtonWidth,
                    ActiveButtonHeight,
                    () =>
                    {
                        manager.SetOnMap(captured, true);
                        Refresh();
                    });
                float addMapWidth = FitButton(addMap, "$tm_addmap");
                ((RectTransform)addMap.transform).anchoredPosition =
                    new Vector2(-ActiveButtonEdge - abandonWidth - ButtonGap - addMapWidth / 2f, 0f);
                addMap.interactable = open && !onMap;

                Text label = MakeText(
                    status,
                    row.transform,
                    Centre,
                    Vector2.zero,
                    StretchedTextSize,
                    StretchedTextSize,
                    SmallFontSize,
                    onMap || !open ? gui.ValheimBeige : UnmappedColour,
                    TextAnchor.MiddleLeft,
                    gui.AveriaSerif);
                // The label spans the row minus the buttons. For example, 4 + 90 + 4 + 110 + 8
                // gives a right inset of 216.
                float buttonsWidth = ActiveButtonEdge + abandonWidth + ButtonGap + addMapWidth + ActiveTextGap;
                Stretch(label.rectTransform, ActiveTextInset, buttonsWidth);

                string tip = hunt.Bounty ? Localization.instance.Localize("$tm_tip_bounty") : "";
                if (open)
                {
                    string mapTip = Localization.instance.Localize(onMap ? "$tm_tip_onmap" : "$tm_tip_addmap");
                    tip = tip.Length > 0 ? mapTip + "\n\n" + tip : mapTip;
                }
                AddTooltip(label.gameObject, biomeName + " - " + kindName, tip);
            }
            StyleRows(activeRoot);
        }

        private static void Stretch(RectTransform rect, float left, float right)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = Centre;
            rect.offsetMin = new Vector2(left, 0f);
            rect.offsetMax = new Vector2(-right, 0f);
        }

        // Widens a button to its longest label, so it does not change size when the
        // label switches.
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
                TextGenerationSettings settings = label.GetGenerationSettings(Vector2.zero);
                foreach (string token in tokens)
                {
                    float preferred = label.cachedTextGeneratorForLayout.GetPreferredWidth(
                        Localization.instance.Localize(token),
                        settings) / label.pixelsPerUnit;
                    width = Mathf.Max(width, preferred);
                }
            }
            // Every token is measured at the same fixed font size without wrapping, so the widest
            // label decides the size and the 28 padding is added once.
            width += ButtonPadding;
            ((RectTransform)button.transform).SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            if (label != null)
            {
                // The label is given the same width so that it is never clipped inside the button.
                label.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            }
            return width;
        }

        // The first click asks for confirmation; a second one within a few seconds abandons.
        private static void OnAbandon(Hunt hunt, Button button)
        {
            Text label = button != null ? button.GetComponentInChildren<Text>() : null;
            // A second click on the same hunt within three seconds abandons it. The button is
            // disabled at once, so a third click cannot send the request again.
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
            // Only one confirmation is pending at a time, so starting a new one puts the previous
            // button's label back.
            if (abandonPendingLabel != null && abandonPendingLabel != label)
            {
                abandonPendingLabel.text = Localization.instance.Localize("$tm_abandon");
            }
            abandonPendingId = hunt.Id;
            abandonPendingUntil = Time.time + AbandonConfirmSeconds;
            abandonPendingLabel = label;
            if (label != null)
            {
                label.text = Localization.instance.Localize("$tm_abandon_confirm");
            }
        }

        private static void OnTurnIn(Hunt hunt)
        {
            TreasureHuntManager.RequestTurnIn(hunt);
            Refresh();
        }

        internal static void OnTurnedIn()
        {
            StoreGui store = StoreGui.instance;
            if (store != null && IsVisible)
            {
                // Effects play only while the store panel is showing, and the trader reacts only
                // in a store session.
                store.m_sellEffects.Create(store.transform.position, Quaternion.identity, null, 1f, -1, default(ZDOID));
            }
            if (trader != null)
            {
                trader.OnSold();
            }
        }

        private static void OnBuy(BiomeDef def, HuntKind kind)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            string problem = TreasureHuntManager.RequestBuy(def, kind);
            if (!string.IsNullOrEmpty(problem))
            {
                player.Message(MessageHud.MessageType.Center, problem, 0, null, false);
            }
            // Refreshed even after a refusal, so a pending purchase disables the buttons straight
            // away.
            Refresh();
        }

        internal static void OnPurchased()
        {
            StoreGui store = StoreGui.instance;
            if (store != null && IsVisible)
            {
                store.m_buyEffects.Create(store.transform.position, Quaternion.identity, null, 1f, -1, default(ZDOID));
            }
            if (trader != null)
            {
                trader.OnBought(null);
            }
        }

        private static int PlayerCoins()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return 0;
            }
            // Returns 0 with no local player, which never matches the −1 start value, so the first
            // Tick marks the panel dirty.
            return player.GetInventory().CountItems(TreasureHuntManager.CoinName(), -1, true);
        }

        private static Sprite CoinIcon()
        {
            StoreGui store = StoreGui.instance;
            if (store == null || store.m_coinPrefab == null)
            {
                return null;
            }
            Sprite[] icons = store.m_coinPrefab.m_itemData.m_shared.m_icons;
            if (icons == null || icons.Length == 0)
            {
                return null;
            }
            // Only the first icon is used. With none, price rows are built without a coin image.
            return icons[0];
        }
    }
}
