/*
 * Builds a screen-space canvas with a rounded panel, an accent bar, a header and two text columns,
 * then fills them from the player's stat entries. UpdateStatsDisplay decides visibility from the
 * config and the battle and pick flags. It formats rows with optional category headers and preview
 * delta badges, splits them across the columns and sizes the panel by estimate. SetHoveredCard
 * caches deltas that the next UpdateStatsDisplay reads, so a preview appears only after both have
 * been called for the same player. The last display arguments are kept so that OnConfigChanged can
 * re-apply settings and redraw without a new request.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using ModernStatsHUD.Configuration;
using ModernStatsHUD.Stats;

namespace ModernStatsHUD.UI
{
    /// <summary>
    /// The live stats panel, on a screen-space canvas that ModernTabOverlay also builds under.
    /// The plugin drives it every poll; the canvas and the panel are built once in Awake and
    /// reused, and settings are re-applied whenever the config changes.
    /// </summary>
    public class ModernHudView : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this view, so
        /// destroying an older view leaves a newer view's registration in place.
        /// </summary>
        public static ModernHudView Instance { get; private set; }
        /// <summary>
        /// Parented under this object and destroyed explicitly in OnDestroy, which removes the
        /// panel and every text object built under it.
        /// </summary>
        public Canvas Canvas { get; private set; }

        private GameObject _panel;
        private RectTransform _panelRect;
        private Image _background;
        private Image _glowBar;
        private TextMeshProUGUI _headerText;
        private TextMeshProUGUI _leftColumn;
        private TextMeshProUGUI _rightColumn;

        // Preview state: the deltas are only recalculated when the player or the card changes,
        // because the calculation applies the card to the live player and then restores it.
        private Player _previewPlayer;
        private CardInfo _previewCard;
        /// <summary>
        /// Keyed by stat key; each calculation replaces the whole dictionary, while turning the
        /// preview off clears it in place.
        /// </summary>
        private Dictionary<string, float> _deltas = new Dictionary<string, float>();

        // The last display request, so a config change can redraw at once.
        private Player _shownPlayer;
        private bool _shownPickLayout;
        private bool _shownBattle;

        private void Awake()
        {
            Instance = this;
            BuildUI();
            // Unsubscribed in OnDestroy so a destroyed view is not left on the static event.
            ModConfig.OnConfigChanged += OnConfigChanged;
        }

        private void OnDestroy()
        {
            ModConfig.OnConfigChanged -= OnConfigChanged;
            if (Instance == this) Instance = null;
            if (Canvas != null)
                Destroy(Canvas.gameObject);
        }

        private void BuildUI()
        {
            // Made with a RectTransform so the canvas and everything under it use UI layout
            // values.
            GameObject canvasObj = new GameObject("ModernStatsHUD_Canvas", typeof(RectTransform), typeof(Canvas));
            canvasObj.transform.SetParent(transform, false);
            Canvas = canvasObj.GetComponent<Canvas>();
            Canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Drawn above the game's own UI.
            Canvas.sortingOrder = 500;

            _panel = new GameObject("ModernStatsHUD_Panel", typeof(RectTransform), typeof(Image));
            _panel.transform.SetParent(canvasObj.transform, false);
            _panelRect = _panel.GetComponent<RectTransform>();

            _background = _panel.GetComponent<Image>();
            _background.sprite = UIHelpers.GetRoundedSprite();
            _background.type = Image.Type.Sliced;
            // None of the panel's graphics are raycast targets, so the panel does not catch
            // pointer events meant for the UI beneath it.
            _background.raycastTarget = false;

            GameObject glowObj = new GameObject("AccentGlow", typeof(RectTransform), typeof(Image));
            glowObj.transform.SetParent(_panel.transform, false);
            RectTransform glowRect = glowObj.GetComponent<RectTransform>();
            glowRect.anchorMin = new Vector2(0.0f, 1.0f);
            glowRect.anchorMax = new Vector2(1.0f, 1.0f);
            glowRect.pivot = new Vector2(0.5f, 1.0f);
            glowRect.anchoredPosition = Vector2.zero;
            // Stretched along the panel's top edge and hanging down from it: a width delta of -12
            // insets it 6 units on each side, and it is 3 units tall.
            glowRect.sizeDelta = new Vector2(-12f, 3f);
            _glowBar = glowObj.GetComponent<Image>();
            _glowBar.raycastTarget = false;

            // The header and the left column start at full width; in two-column mode
            // UpdateStatsDisplay narrows the left column's anchorMax to 0.5, and the right column
            // always covers the right half.
            _headerText = CreateText("Header", new Vector2(0f, 1f), new Vector2(1f, 1f));
            _leftColumn = CreateText("StatsLeft", new Vector2(0f, 0f), new Vector2(1f, 1f));
            _rightColumn = CreateText("StatsRight", new Vector2(0.5f, 0f), new Vector2(1f, 1f));

            ApplyConfiguration();
            SetVisible(false);
        }

        private TextMeshProUGUI CreateText(string name, Vector2 anchorMin, Vector2 anchorMax)
        {
            GameObject obj = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            obj.transform.SetParent(_panel.transform, false);
            RectTransform rect = obj.GetComponent<RectTransform>();
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.pivot = new Vector2(0f, 1f);
            // Pads 12 units left and right and 10 units top and bottom inside the anchored area.
            // UpdateStatsDisplay later overrides the columns' top offset so they sit below the
            // header.
            rect.offsetMin = new Vector2(12f, 10f);
            rect.offsetMax = new Vector2(-12f, -10f);

            TextMeshProUGUI txt = obj.GetComponent<TextMeshProUGUI>();
            TMP_FontAsset font = UIHelpers.GetDefaultTMPFont();
            if (font != null) txt.font = font;
            txt.richText = true;
            txt.alignment = TextAlignmentOptions.TopLeft;
            txt.raycastTarget = false;
            // Wrapping is off, so a row stays on as many lines as its own newlines give, which the
            // height estimate relies on.
            txt.enableWordWrapping = false;
            return txt;
        }

        /// <summary>
        /// Places and colours the panel from the settings: the corner and offsets, scale, width,
        /// font size, background opacity and the accent glow bar.
        /// </summary>
        public void ApplyConfiguration()
        {
            var cfg = ModConfig.Instance;
            // Does nothing when no config is loaded or before BuildUI has created the rects;
            // BuildUI calls this itself once they exist.
            if (cfg == null || _panelRect == null) return;

            ScreenPosition pos = cfg.Position.Value;
            // Anchor, pivot and position share one corner. BottomLeft gives corner (0,0) and
            // position (OffsetX, OffsetY); TopRight gives (1,1) and (-OffsetX, -OffsetY).
            float x = (pos == ScreenPosition.BottomRight || pos == ScreenPosition.TopRight) ? 1f : 0f;
            float y = (pos == ScreenPosition.TopLeft || pos == ScreenPosition.TopRight) ? 1f : 0f;
            Vector2 corner = new Vector2(x, y);
            _panelRect.anchorMin = corner;
            _panelRect.anchorMax = corner;
            _panelRect.pivot = corner;
            // Offsets always point inwards from the chosen corner.
            _panelRect.anchoredPosition = new Vector2(x == 0f ? cfg.OffsetX.Value : -cfg.OffsetX.Value, y == 0f ? cfg.OffsetY.Value : -cfg.OffsetY.Value);
            float scale = cfg.Scale.Value;
            _panelRect.localScale = new Vector3(scale, scale, 1f);

            // Only the alpha comes from the config; the dark base colour is fixed.
            _background.color = new Color(0.04f, 0.06f, 0.09f, cfg.Opacity.Value);
            _glowBar.color = cfg.GetAccentColor();
            _glowBar.gameObject.SetActive(cfg.ShowAccentGlow.Value);

            float fontSize = cfg.FontSize.Value;
            // The header is 2 points larger than the rows, and the height estimate in
            // UpdateStatsDisplay uses the same +2.
            _headerText.fontSize = fontSize + 2f;
            _leftColumn.fontSize = fontSize;
            _rightColumn.fontSize = fontSize;
        }

        private void OnConfigChanged()
        {
            ApplyConfiguration();
            // Redraws only after at least one display request has recorded a player.
            if (_shownPlayer != null)
                UpdateStatsDisplay(_shownPlayer, _shownPickLayout, _shownBattle);
        }

        /// <summary>Shows or hides the stats panel only; the canvas stays for the Tab overlay.</summary>
        public void SetVisible(bool visible)
        {
            // Compares with activeSelf first, so repeated polls with the same answer do not call
            // SetActive each time.
            if (_panel != null && _panel.activeSelf != visible)
                _panel.SetActive(visible);
        }

        public void SetHoveredCard(Player player, CardInfo card)
        {
            var cfg = ModConfig.Instance;
            // A missing input or a disabled preview clears the cache, so hovering the same card
            // again later triggers a fresh calculation.
            if (card == null || player == null || cfg == null || !cfg.ShowPickPreview.Value)
            {
                _previewPlayer = null;
                _previewCard = null;
                _deltas.Clear();
                return;
            }
            if (player == _previewPlayer && card == _previewCard) return;

            _previewPlayer = player;
            _previewCard = card;
            _deltas = CardPreviewCalculator.CalculateDeltas(player, card);
        }

        public void UpdateStatsDisplay(Player player, bool pickLayout, bool battleActive)
        {
            _shownPlayer = player;
            _shownPickLayout = pickLayout;
            _shownBattle = battleActive;

            var cfg = ModConfig.Instance;
            // Hidden when the HUD is off, the player or its data is missing, or the current phase
            // is one the config hides; battle and pick hiding are independent.
            bool show = cfg != null && player != null && player.data != null && cfg.EnableHUD.Value
                && !(battleActive && cfg.HideInBattle.Value)
                && !(pickLayout && cfg.HideInPickPhase.Value);
            SetVisible(show);
            if (!show) return;

            // A preview cached for a different player is ignored rather than shown.
            bool previewing = cfg.ShowPickPreview.Value && _previewCard != null && _previewPlayer == player;
            string accHex = UIHelpers.ColorToHex(cfg.GetAccentColor());
            float width = cfg.Width.Value;
            bool twoColumns = cfg.CompactTwoColumn.Value;
            // Each row is formatted for its column's width: half the panel width in two-column
            // mode.
            float columnWidth = twoColumns ? width / 2f : width;

            _headerText.text = BuildHeader(player, previewing ? _previewCard : null, accHex);

            // Deltas for stats the player does not have yet get rows of their own under Modded.
            List<StatEntry> entries = PlayerStatsReader.ReadAllStats(player);
            if (previewing)
            {
                var known = new HashSet<string>();
                foreach (var e in entries) known.Add(e.Key);
                foreach (var kvp in _deltas)
                {
                    if (!known.Contains(kvp.Key))
                        entries.Add(new StatEntry(StatCategory.Modded, kvp.Key, CardPreviewCalculator.GetCustomStatLabel(kvp.Key), "", "-", 0f, 0f, false, true));
                }
            }

            var lines = new List<string>();
            StatCategory? lastCategory = null;
            foreach (var entry in entries)
            {
                // Modded rows are skipped before any badge is looked up.
                if (entry.IsModded && !cfg.ShowModdedStats.Value) continue;

                string badge = "";
                if (previewing && _deltas.TryGetValue(entry.Key, out float delta))
                    badge = CardPreviewCalculator.FormatDeltaBadge(entry.Key, delta, entry.LowerIsBetter);
                // In changed-only mode a row stays if the stat is modified or has a preview badge;
                // an empty badge counts as no preview change.
                if (cfg.OnlyShowChangedStats.Value && !entry.IsModified && badge.Length == 0) continue;

                // Rewrites the entry's value text before the row is formatted, so the reload
                // progress shows in this row.
                if (entry.Key == "Ammo" && battleActive)
                    ShowReload(entry, player);

                // A header is added whenever the category differs from the previous row's, so a
                // category that reappears after another one gets a second header.
                if (cfg.ShowCategoryHeaders.Value && lastCategory != entry.Category)
                    lines.Add("<color=" + accHex + "><b><size=85%>-- " + entry.Category.ToString().ToUpperInvariant() + " --</size></b></color>");
                lastCategory = entry.Category;
                lines.Add(UIHelpers.FormatStatRow(entry, badge, columnWidth, cfg.FontSize.Value));
            }
            if (lines.Count == 0)
                lines.Add("<color=#64748B><i>No active stats</i></color>");

            // Two columns split the rows in half, each taking half the panel's width.
            int split = twoColumns ? (lines.Count + 1) / 2 : lines.Count;
            _leftColumn.text = Join(lines, 0, split, out int leftLines);
            _rightColumn.text = Join(lines, split, lines.Count, out int rightLines);
            _rightColumn.gameObject.SetActive(twoColumns);
            _leftColumn.GetComponent<RectTransform>().anchorMax = new Vector2(twoColumns ? 0.5f : 1f, 1f);

            // Nothing lays text out, so the height is estimated from the line count and font size.
            float fontSize = cfg.FontSize.Value;
            // The header height is doubled while previewing because the header then has a second
            // line. At font size 14 this gives 16×1.3×2+16 = 57.6 with a preview and 36.8 without.
            float headerHeight = (fontSize + 2f) * 1.3f * (previewing ? 2f : 1f) + 16f;
            _leftColumn.GetComponent<RectTransform>().offsetMax = new Vector2(-12f, -headerHeight);
            _rightColumn.GetComponent<RectTransform>().offsetMax = new Vector2(-12f, -headerHeight);
            // Height follows the taller column. For example, 10 left and 9 right lines at font
            // size 14 add 10×14×1.25 = 175, plus 12 below, on top of the header height.
            _panelRect.sizeDelta = new Vector2(width, headerHeight + Mathf.Max(leftLines, rightLines) * fontSize * 1.25f + 12f);
        }

        /// <summary>
        /// Names the player as the Tab overlay does (nickname, else PLAYER n) in their skin
        /// colour, with the previewed card's name under it.
        /// </summary>
        private static string BuildHeader(Player player, CardInfo previewCard, string accHex)
        {
            string header = $"<b><color={UIHelpers.ColorToHex(UIHelpers.GetPlayerColor(player))}>{UIHelpers.GetPlayerName(player)}</color></b>";
            if (previewCard != null)
                header += $"\n<size=80%><color=#94A3B8>Preview:</color> <color={accHex}><b>{previewCard.cardName}</b></color></size>";
            return header;
        }

        // During a reload the Ammo row shows its progress beside the live count.
        private static void ShowReload(StatEntry entry, Player player)
        {
            // A missing weapon handler passes a null gun on; ResolveAmmo also receives the player.
            Gun gun = player.data.weaponHandler != null ? player.data.weaponHandler.gun : null;
            GunAmmo ammo = PlayerStatsReader.ResolveAmmo(gun, player);
            float reload = PlayerStatsReader.GetReloadCounter(ammo);
            // With no ammo component or no running reload, the row keeps the value the reader gave
            // it.
            if (ammo == null || reload <= 0f) return;
            int current = PlayerStatsReader.GetCurrentAmmo(ammo, 0);
            // The counter is clamped to 0..1 before scaling and printed with no decimals, so 0.4
            // shows as 40%.
            entry.ValueString = string.Format("{0}/{1} (reload {2:F0}%)", current, ammo.maxAmmo, Mathf.Clamp01(reload) * 100f);
        }

        private static string Join(List<string> lines, int from, int to, out int lineCount)
        {
            var sb = new StringBuilder();
            lineCount = 0;
            for (int i = from; i < to; i++)
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(lines[i]);
                // Counts embedded newlines too, so a row containing one newline adds 2 to the line
                // count and to the height estimate.
                lineCount += lines[i].Split('\n').Length;
            }
            return sb.ToString();
        }
    }
}
