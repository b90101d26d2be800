/*
 * Full-screen scoreboard with one card per player showing name, card count and grouped stats.
 * Awake registers the component as the static instance, builds the UI under the canvas held by
 * ModernHudView and subscribes to config changes; OnDestroy reverses both. Each frame Update opens
 * or closes the overlay from the configured key, held or toggled, or Escape, and while it is open
 * calls Refresh every 0.15 seconds of unscaled time. Refresh rebuilds every card's text from
 * PlayerStatsReader, creating cards on demand and hiding the ones not needed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using ModernStatsHUD.Configuration;
using ModernStatsHUD.Stats;

namespace ModernStatsHUD.UI
{
    public class ModernTabOverlay : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake; a later instance replaces an earlier one.
        /// </summary>
        private static ModernTabOverlay _instance;
        public static ModernTabOverlay Instance => _instance;

        private GameObject _overlayRoot;
        private RectTransform _rootRect;
        private Image _bgImage;
        private TextMeshProUGUI _titleText;
        private TextMeshProUGUI _subtitleText;
        private GameObject _cardsContainer;
        private HorizontalLayoutGroup _horizontalLayout;

        /// <summary>
        /// Card views reused across refreshes by index; the list only grows, and cards past the
        /// current player count are hidden, not destroyed.
        /// </summary>
        private readonly List<PlayerCardUI> _playerCards = new List<PlayerCardUI>();
        private float _refreshTimer;
        public bool IsOpen { get; private set; }

        private class PlayerCardUI
        {
            public GameObject Root;
            public RectTransform Rect;
            public Image Background;
            public Image AccentBar;
            public TextMeshProUGUI HeaderText;
            public TextMeshProUGUI StatsText;
        }

        /// <summary>
        /// If the HUD canvas does not exist yet, BuildUI builds nothing, and since it is not called
        /// again the overlay stays empty for this component's lifetime.
        /// </summary>
        private void Awake()
        {
            _instance = this;
            BuildUI();
            ModConfig.OnConfigChanged += OnConfigChanged;
        }

        /// <summary>
        /// The overlay root is parented to the HUD canvas, not to this object, so without the
        /// explicit Destroy it would outlive this component; unsubscribing keeps the static event
        /// from calling into a destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            ModConfig.OnConfigChanged -= OnConfigChanged;
            if (_overlayRoot != null)
                Destroy(_overlayRoot);
        }

        private void BuildUI()
        {
            Canvas mainCanvas = ModernHudView.Instance?.Canvas;
            if (mainCanvas == null) return;

            _overlayRoot = new GameObject("ModernTabOverlay_Root", typeof(RectTransform), typeof(Image));
            _overlayRoot.transform.SetParent(mainCanvas.transform, false);
            _rootRect = _overlayRoot.GetComponent<RectTransform>();
            _rootRect.anchorMin = Vector2.zero;
            _rootRect.anchorMax = Vector2.one;
            _rootRect.offsetMin = Vector2.zero;
            _rootRect.offsetMax = Vector2.zero;

            _bgImage = _overlayRoot.GetComponent<Image>();
            _bgImage.color = new Color(0.02f, 0.03f, 0.05f, 0.85f);
            // Raycasting is off on this and every other overlay graphic, so the overlay never
            // intercepts pointer input.
            _bgImage.raycastTarget = false;

            var font = UIHelpers.GetDefaultTMPFont();

            // Title
            GameObject titleObj = new GameObject("TabTitle", typeof(RectTransform), typeof(TextMeshProUGUI));
            titleObj.transform.SetParent(_overlayRoot.transform, false);
            RectTransform titleRect = titleObj.GetComponent<RectTransform>();
            titleRect.anchorMin = new Vector2(0.0f, 1.0f);
            titleRect.anchorMax = new Vector2(1.0f, 1.0f);
            titleRect.pivot = new Vector2(0.5f, 1.0f);
            // Anchored to the top edge: the title sits 25 below the top and is 36 tall; the
            // subtitle follows at 65.
            titleRect.anchoredPosition = new Vector2(0, -25);
            titleRect.sizeDelta = new Vector2(0, 36);

            _titleText = titleObj.GetComponent<TextMeshProUGUI>();
            if (font != null) _titleText.font = font;
            _titleText.fontSize = 26f;
            _titleText.alignment = TextAlignmentOptions.Center;
            _titleText.richText = true;
            _titleText.raycastTarget = false;

            // Subtitle
            GameObject subObj = new GameObject("TabSubtitle", typeof(RectTransform), typeof(TextMeshProUGUI));
            subObj.transform.SetParent(_overlayRoot.transform, false);
            RectTransform subRect = subObj.GetComponent<RectTransform>();
            subRect.anchorMin = new Vector2(0.0f, 1.0f);
            subRect.anchorMax = new Vector2(1.0f, 1.0f);
            subRect.pivot = new Vector2(0.5f, 1.0f);
            subRect.anchoredPosition = new Vector2(0, -65);
            subRect.sizeDelta = new Vector2(0, 22);

            _subtitleText = subObj.GetComponent<TextMeshProUGUI>();
            if (font != null) _subtitleText.font = font;
            _subtitleText.fontSize = 13f;
            _subtitleText.color = new Color(0.6f, 0.65f, 0.72f);
            _subtitleText.alignment = TextAlignmentOptions.Center;
            _subtitleText.richText = true;
            _subtitleText.raycastTarget = false;

            // Cards Container
            _cardsContainer = new GameObject("CardsContainer", typeof(RectTransform), typeof(HorizontalLayoutGroup));
            _cardsContainer.transform.SetParent(_overlayRoot.transform, false);
            RectTransform contRect = _cardsContainer.GetComponent<RectTransform>();
            contRect.anchorMin = new Vector2(0.5f, 0.5f);
            contRect.anchorMax = new Vector2(0.5f, 0.5f);
            contRect.pivot = new Vector2(0.5f, 0.5f);
            contRect.anchoredPosition = new Vector2(0, -20);
            // A fixed 1800 by 700 area centred slightly below the middle; Refresh sizes the cards
            // so they fit within this width.
            contRect.sizeDelta = new Vector2(1800, 700);

            _horizontalLayout = _cardsContainer.GetComponent<HorizontalLayoutGroup>();
            _horizontalLayout.spacing = 16f;
            _horizontalLayout.childAlignment = TextAnchor.MiddleCenter;
            // The layout group only positions the cards; their sizes come from the sizeDelta that
            // Refresh sets.
            _horizontalLayout.childControlWidth = false;
            _horizontalLayout.childControlHeight = false;
            _horizontalLayout.childForceExpandWidth = false;
            _horizontalLayout.childForceExpandHeight = false;

            ApplyConfiguration();
            SetOpen(false);
        }

        /// <summary>
        /// Creates a card under the container and appends it to _playerCards; Refresh calls this
        /// only when the index equals the list count, so list position and card index stay equal.
        /// Refresh fills in the text and the accent colour.
        /// </summary>
        private PlayerCardUI CreatePlayerCard(int index)
        {
            var font = UIHelpers.GetDefaultTMPFont();
            var cardObj = new GameObject($"PlayerCard_{index}", typeof(RectTransform), typeof(Image));
            cardObj.transform.SetParent(_cardsContainer.transform, false);
            RectTransform cardRect = cardObj.GetComponent<RectTransform>();
            cardRect.sizeDelta = new Vector2(290f, 620f);

            Image bg = cardObj.GetComponent<Image>();
            bg.sprite = UIHelpers.GetRoundedSprite();
            bg.type = Image.Type.Sliced;
            bg.color = new Color(0.04f, 0.06f, 0.09f, 0.94f);
            bg.raycastTarget = false;

            var accentObj = new GameObject("CardAccent", typeof(RectTransform), typeof(Image));
            accentObj.transform.SetParent(cardObj.transform, false);
            RectTransform accRect = accentObj.GetComponent<RectTransform>();
            accRect.anchorMin = new Vector2(0.0f, 1.0f);
            accRect.anchorMax = new Vector2(1.0f, 1.0f);
            accRect.pivot = new Vector2(0.5f, 1.0f);
            accRect.anchoredPosition = new Vector2(0, 0);
            // With the horizontal anchors stretched, a width delta of -12 makes the bar 12
            // narrower than the card, 6 on each side, and 3 tall.
            accRect.sizeDelta = new Vector2(-12f, 3f);
            
            Image accentBar = accentObj.GetComponent<Image>();
            accentBar.raycastTarget = false;

            var headerObj = new GameObject("CardHeader", typeof(RectTransform), typeof(TextMeshProUGUI));
            headerObj.transform.SetParent(cardObj.transform, false);
            RectTransform headerRect = headerObj.GetComponent<RectTransform>();
            headerRect.anchorMin = new Vector2(0.0f, 1.0f);
            headerRect.anchorMax = new Vector2(1.0f, 1.0f);
            headerRect.pivot = new Vector2(0.0f, 1.0f);
            headerRect.anchoredPosition = new Vector2(14f, -10f);
            // A left pivot at x 14 plus a width delta of -28 leaves a margin of 14 on both sides.
            headerRect.sizeDelta = new Vector2(-28f, 42f);

            TextMeshProUGUI headerTxt = headerObj.GetComponent<TextMeshProUGUI>();
            if (font != null) headerTxt.font = font;
            headerTxt.fontSize = 16f;
            headerTxt.richText = true;
            headerTxt.raycastTarget = false;

            var statsObj = new GameObject("CardStats", typeof(RectTransform), typeof(TextMeshProUGUI));
            statsObj.transform.SetParent(cardObj.transform, false);
            RectTransform statsRect = statsObj.GetComponent<RectTransform>();
            statsRect.anchorMin = Vector2.zero;
            statsRect.anchorMax = Vector2.one;
            statsRect.offsetMin = new Vector2(14f, 12f);
            // Fills the card except 14 at the sides, 12 at the bottom and 56 at the top, where the
            // accent bar and header sit.
            statsRect.offsetMax = new Vector2(-14f, -56f);

            TextMeshProUGUI statsTxt = statsObj.GetComponent<TextMeshProUGUI>();
            if (font != null) statsTxt.font = font;
            statsTxt.fontSize = 13.5f;
            statsTxt.richText = true;
            statsTxt.alignment = TextAlignmentOptions.TopLeft;
            statsTxt.raycastTarget = false;
            statsTxt.enableWordWrapping = true;

            var c = new PlayerCardUI
            {
                Root = cardObj,
                Rect = cardRect,
                Background = bg,
                AccentBar = accentBar,
                HeaderText = headerTxt,
                StatsText = statsTxt
            };
            _playerCards.Add(c);
            return c;
        }

        /// <summary>
        /// Rewrites only the title and subtitle, and does nothing without a config instance; the
        /// subtitle names the configured key, so the config-change handler reruns this.
        /// </summary>
        public void ApplyConfiguration()
        {
            var cfg = ModConfig.Instance;
            if (cfg == null) return;

            string accHex = UIHelpers.ColorToHex(cfg.GetAccentColor());
            if (_titleText != null)
                _titleText.text = "<color=" + accHex + "><b>PLAYERS MATCH SCOREBOARD</b></color>";
            if (_subtitleText != null)
                _subtitleText.text = $"Press <b>[{cfg.TabOverlayKey.Value}]</b> or <b>[ESC]</b> to close  |  Live match comparison";
        }

        private void OnConfigChanged()
        {
            ApplyConfiguration();
        }

        public void Toggle()
        {
            SetOpen(!IsOpen);
        }

        /// <summary>
        /// Opening triggers an immediate Refresh, so content is current without waiting for the
        /// timer; without a built root only IsOpen changes.
        /// </summary>
        public void SetOpen(bool open)
        {
            IsOpen = open;
            if (_overlayRoot != null)
                _overlayRoot.SetActive(open);

            if (open)
                Refresh();
        }

        private void Update()
        {
            var cfg = ModConfig.Instance;
            // Disabling the overlay in config closes it and skips all key handling.
            if (cfg == null || !cfg.EnableTabOverlay.Value)
            {
                if (IsOpen) SetOpen(false);
                return;
            }

            // Hold mode keeps the overlay open exactly while the key is down; otherwise each key
            // press flips the state.
            if (cfg.TabOverlayHoldMode.Value)
            {
                bool keyHeld = Input.GetKey(cfg.TabOverlayKey.Value);
                if (keyHeld != IsOpen)
                    SetOpen(keyHeld);
            }
            else
            {
                if (Input.GetKeyDown(cfg.TabOverlayKey.Value))
                    Toggle();
            }

            // Always allow pressing ESC to force-close the overlay in toggle mode
            if (IsOpen && Input.GetKeyDown(KeyCode.Escape))
            {
                // The return skips the periodic refresh for the now hidden overlay.
                SetOpen(false);
                return;
            }

            if (IsOpen)
            {
                // Unscaled time keeps refreshes running when the game's time scale is lowered or
                // zero; resetting to zero rather than subtracting 0.15 drops any overshoot.
                _refreshTimer += Time.unscaledDeltaTime;
                if (_refreshTimer >= 0.15f)
                {
                    _refreshTimer = 0f;
                    Refresh();
                }
            }
        }

        /// <summary>
        /// Returns at once without config or a built container. Players without data are left out,
        /// and when none remain every card is hidden.
        /// </summary>
        public void Refresh()
        {
            var cfg = ModConfig.Instance;
            if (cfg == null || _cardsContainer == null) return;

            var players = new List<Player>();
            if (PlayerManager.instance != null && PlayerManager.instance.players != null)
            {
                foreach (var p in PlayerManager.instance.players)
                {
                    if (p != null && p.data != null)
                        players.Add(p);
                }
            }

            if (players.Count == 0)
            {
                foreach (var card in _playerCards) card.Root.SetActive(false);
                return;
            }

            Player localPlayer = ModernStatsHUDPlugin.GetLocalPlayer();
            string accHex = UIHelpers.ColorToHex(cfg.GetAccentColor());
            int count = players.Count;

            // Fixed widths serve up to four players. Beyond that, 1700 minus 16 per card is split
            // evenly and clamped: 5 players give (1700 - 80) / 5 = 324, clamped to 260; 8 give
            // 196.5, clamped to 200, so the cards plus gaps take 1712 of the 1800 container.
            float width = count switch
            {
                1 => 340f,
                2 => 320f,
                3 => 300f,
                4 => 275f,
                _ => Mathf.Clamp((1700f - count * 16f) / count, 200f, 260f),
            };
            float height = 620f;

            for (int i = 0; i < count; i++)
            {
                Player player = players[i];
                PlayerCardUI card = (i < _playerCards.Count) ? _playerCards[i] : CreatePlayerCard(i);

                card.Root.SetActive(true);
                card.Rect.sizeDelta = new Vector2(width, height);

                Color pColor = UIHelpers.GetPlayerColor(player);

                string pColorHex = UIHelpers.ColorToHex(pColor);
                card.AccentBar.color = pColor;

                string name = UIHelpers.GetPlayerName(player);

                // The local player is matched by playerID; with no local player, no card gets the
                // tag.
                string selfTag = (localPlayer != null && player.playerID == localPlayer.playerID) ? " <color=#38BDF8>(YOU)</color>" : "";
                int cardsCount = player.data.currentCards != null ? player.data.currentCards.Count : 0;

                // playerID is zero-based, so ID 0 shows as P1.
                card.HeaderText.text = $"<b><color={pColorHex}>[P{player.playerID + 1}]</color> {name}{selfTag}</b>\n<size=80%><color=#94A3B8>Cards: {cardsCount}</color></size>";

                // Read stats
                var activeStats = PlayerStatsReader.ReadAllStats(player);
                var sb = new StringBuilder();
                bool showModded = cfg.ShowModdedStats.Value;
                // A heading is written whenever an entry's category differs from the previous one,
                // so the stats are expected grouped; a category that reappears after another gets
                // a second heading.
                StatCategory? lastCategory = null;

                foreach (var s in activeStats)
                {
                    // Hidden modded entries are skipped before the heading check, so their
                    // category gets no heading either.
                    if (s.IsModded && !showModded) continue;

                    if (lastCategory == null || lastCategory != s.Category)
                    {
                        lastCategory = s.Category;
                        string catName = s.Category switch
                        {
                            StatCategory.Vitality => "VITALITY",
                            StatCategory.Weapon => "WEAPON",
                            StatCategory.Mobility => "MOBILITY",
                            StatCategory.Modded => "MODDED",
                            _ => s.Category.ToString().ToUpper()
                        };

                        // A blank line separates each new heading from the previous group, but not
                        // the first heading from the top.
                        if (sb.Length > 0) sb.AppendLine();
                        sb.AppendLine("<color=" + accHex + "><b><size=85%>-- " + catName + " --</size></b></color>");
                    }

                    // With an empty badge, FormatStatRow picks its layout from label and value
                    // length alone.
                    string deltaBadge = "";
                    string row = UIHelpers.FormatStatRow(s, deltaBadge, width, 13.5f);
                    sb.AppendLine(row);
                }

                // Empty when the reader returned nothing or every entry was a hidden modded one.
                if (sb.Length == 0)
                {
                    sb.AppendLine("<color=#64748B><i>No active stats</i></color>");
                }

                card.StatsText.text = sb.ToString();
            }

            // Hide extra cards
            for (int i = count; i < _playerCards.Count; i++)
            {
                // Extra cards are kept for reuse when more players appear.
                _playerCards[i].Root.SetActive(false);
            }
        }
    }
}
