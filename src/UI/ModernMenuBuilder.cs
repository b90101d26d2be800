/*
 * Builds the mod's settings page inside a given menu object from UnboundLib MenuHandler widgets,
 * tying each control to a ModConfig entry. Every slider and toggle callback writes its config
 * value and then calls ModConfig.TriggerChanged; some also refresh the status card at the top. The
 * position and accent preset buttons go into dictionaries so that local functions can relabel them
 * with an [ACTIVE] marker after a click or a reset. These local functions capture cfg, the
 * dictionaries and the status card text, so callbacks that fire after BuildMenu has returned still
 * reach them. Widgets appear in the order they are created.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnboundLib.Utils.UI;
using ModernStatsHUD.Configuration;
using ModernStatsHUD.Integrations;

namespace ModernStatsHUD.UI
{
    public static class ModernMenuBuilder
    {
        /// <summary>
        /// Adds every widget to the given menu object in one pass; returns early without adding
        /// anything when the menu or the config instance is null.
        /// </summary>
        public static void BuildMenu(GameObject menu)
        {
            // Called before ModConfig.Instance is read; the null-conditional skips the call when
            // no plugin instance exists, and the null check that follows then stops the build.
            ModernStatsHUDPlugin.Instance?.EnsureInitialized();
            var cfg = ModConfig.Instance;
            if (cfg == null || menu == null) return;

            AddHeader("MODERN STATS HUD", 46, new Color(0.00f, 0.90f, 1.00f), menu);
            AddSubtitle("Real-time player stats, modded attribute tracking & draft previews.", menu);

            // The text component returned here is captured by UpdateStatusCard, which later
            // rewrites it in place from GetStatusCard. It is created before any button whose
            // callback reaches that function.
            MenuHandler.CreateText(GetStatusCard(cfg), menu, out TextMeshProUGUI statusCardText, 20, false, new Color(0.95f, 0.95f, 1.00f), null, null, TextAlignmentOptions.Center);

            AddSpacer(menu);

            // HUD Position on Screen
            AddSectionTitle("HUD POSITION ON SCREEN", menu);
            // Maps each position preset to the label component of its button. It is filled once
            // below and read by UpdatePosButtons on every click.
            var posButtons = new Dictionary<ScreenPosition, TextMeshProUGUI>();
            
            // A click stores the preset and then relabels all four buttons. The plain caption
            // passed here is replaced at once by the UpdatePosButtons call after the buttons.
            var btnBL = AddButton("Bottom-Left", menu, () => { cfg.SetPositionPreset(ScreenPosition.BottomLeft); UpdatePosButtons(cfg); });
            // Takes the first TextMeshProUGUI in the button's hierarchy. A null result is stored
            // as is, and UpdatePosButtons skips it.
            posButtons[ScreenPosition.BottomLeft] = btnBL.GetComponentInChildren<TextMeshProUGUI>();
            
            var btnTL = AddButton("Top-Left", menu, () => { cfg.SetPositionPreset(ScreenPosition.TopLeft); UpdatePosButtons(cfg); });
            posButtons[ScreenPosition.TopLeft] = btnTL.GetComponentInChildren<TextMeshProUGUI>();
            
            var btnBR = AddButton("Bottom-Right", menu, () => { cfg.SetPositionPreset(ScreenPosition.BottomRight); UpdatePosButtons(cfg); });
            posButtons[ScreenPosition.BottomRight] = btnBR.GetComponentInChildren<TextMeshProUGUI>();
            
            var btnTR = AddButton("Top-Right", menu, () => { cfg.SetPositionPreset(ScreenPosition.TopRight); UpdatePosButtons(cfg); });
            posButtons[ScreenPosition.TopRight] = btnTR.GetComponentInChildren<TextMeshProUGUI>();
            
            // The first call marks the saved preset as active. It runs only after all four
            // dictionary entries exist.
            UpdatePosButtons(cfg);

            AddSpacer(menu);

            // F0 rounds to a whole number, so an offset of 123.6 shows as "124 px".
            MenuHandler.CreateText($"Horizontal Offset (X): {cfg.OffsetX.Value:F0} px", menu, out TextMeshProUGUI posXLabel, 20, false, new Color(0.70f, 0.80f, 0.90f));
            // Range 0 to 600 with whole numbers. The callback writes the config, updates the
            // label, notifies listeners, then refreshes the card, which shows X and Y.
            AddSlider(0f, 600f, cfg.OffsetX.Value, true, menu, val => { 
                cfg.OffsetX.Value = val; 
                posXLabel.text = $"Horizontal Offset (X): {val:F0} px"; 
                ModConfig.TriggerChanged(); 
                UpdateStatusCard();
            });
            
            MenuHandler.CreateText($"Vertical Offset (Y): {cfg.OffsetY.Value:F0} px", menu, out TextMeshProUGUI posYLabel, 20, false, new Color(0.70f, 0.80f, 0.90f));
            AddSlider(0f, 600f, cfg.OffsetY.Value, true, menu, val => { 
                cfg.OffsetY.Value = val; 
                posYLabel.text = $"Vertical Offset (Y): {val:F0} px"; 
                ModConfig.TriggerChanged(); 
                UpdateStatusCard();
            });

            AddSpacer(menu);

            // HUD Sizing & Dimensions
            AddSectionTitle("HUD SIZING & DIMENSIONS", menu);

            // Scale is stored as a factor and shown as a percentage, so 1.25 shows as "125%". The
            // whole flag is false here so that fractional steps between 0.5 and 2.0 are possible.
            MenuHandler.CreateText($"Overall Scale: {cfg.Scale.Value * 100f:F0}%", menu, out TextMeshProUGUI scaleLabel, 20, false, new Color(0.70f, 0.80f, 0.90f));
            AddSlider(0.5f, 2.0f, cfg.Scale.Value, false, menu, val => { 
                cfg.Scale.Value = val; 
                scaleLabel.text = $"Overall Scale: {val * 100f:F0}%"; 
                ModConfig.TriggerChanged(); 
                UpdateStatusCard();
            });

            // Width accepts whole values from 240 to 520.
            MenuHandler.CreateText($"Panel Width: {cfg.Width.Value:F0} px", menu, out TextMeshProUGUI widthLabel, 20, false, new Color(0.70f, 0.80f, 0.90f));
            AddSlider(240f, 520f, cfg.Width.Value, true, menu, val => { 
                cfg.Width.Value = val; 
                widthLabel.text = $"Panel Width: {val:F0} px"; 
                ModConfig.TriggerChanged(); 
                UpdateStatusCard();
            });

            // Font size accepts whole values from 11 to 24.
            MenuHandler.CreateText($"Font Size: {cfg.FontSize.Value:F0} pt", menu, out TextMeshProUGUI fontLabel, 20, false, new Color(0.70f, 0.80f, 0.90f));
            AddSlider(11f, 24f, cfg.FontSize.Value, true, menu, val => { 
                cfg.FontSize.Value = val; 
                fontLabel.text = $"Font Size: {val:F0} pt"; 
                ModConfig.TriggerChanged(); 
                UpdateStatusCard();
            });

            AddSpacer(menu);

            // Theme & Accent Colors
            AddSectionTitle("THEME & ACCENT COLORS", menu);
            // Same pattern as the position buttons, keyed by accent preset and read by
            // UpdateThemeButtons.
            var themeButtons = new Dictionary<AccentColorPreset, TextMeshProUGUI>();
            
            // A click stores the accent preset and relabels all five theme buttons, which also
            // refreshes the status card.
            var btnCyan = AddButton("Neon Cyan", menu, () => { cfg.SetAccentPreset(AccentColorPreset.Cyan); UpdateThemeButtons(cfg); });
            themeButtons[AccentColorPreset.Cyan] = btnCyan.GetComponentInChildren<TextMeshProUGUI>();
            
            var btnViolet = AddButton("Neon Violet", menu, () => { cfg.SetAccentPreset(AccentColorPreset.Violet); UpdateThemeButtons(cfg); });
            themeButtons[AccentColorPreset.Violet] = btnViolet.GetComponentInChildren<TextMeshProUGUI>();
            
            var btnEmerald = AddButton("Emerald Green", menu, () => { cfg.SetAccentPreset(AccentColorPreset.Emerald); UpdateThemeButtons(cfg); });
            themeButtons[AccentColorPreset.Emerald] = btnEmerald.GetComponentInChildren<TextMeshProUGUI>();
            
            var btnGold = AddButton("Amber Gold", menu, () => { cfg.SetAccentPreset(AccentColorPreset.Gold); UpdateThemeButtons(cfg); });
            themeButtons[AccentColorPreset.Gold] = btnGold.GetComponentInChildren<TextMeshProUGUI>();

            var btnRuby = AddButton("Ruby Crimson", menu, () => { cfg.SetAccentPreset(AccentColorPreset.Ruby); UpdateThemeButtons(cfg); });
            themeButtons[AccentColorPreset.Ruby] = btnRuby.GetComponentInChildren<TextMeshProUGUI>();

            // Marks the saved accent preset once all five entries are registered.
            UpdateThemeButtons(cfg);

            AddSpacer(menu);

            // Opacity is a fraction from 0.1 to 1.0 shown as a percentage, so 0.35 shows as "35%".
            MenuHandler.CreateText($"Background Opacity: {cfg.Opacity.Value * 100f:F0}%", menu, out TextMeshProUGUI opacityLabel, 20, false, new Color(0.70f, 0.80f, 0.90f));
            AddSlider(0.1f, 1.0f, cfg.Opacity.Value, false, menu, val => { 
                cfg.Opacity.Value = val; 
                opacityLabel.text = $"Background Opacity: {val * 100f:F0}%"; 
                ModConfig.TriggerChanged(); 
                UpdateStatusCard();
            });

            // Neither glow nor dividers appear on the status card, so these toggles only notify
            // listeners.
            AddToggle("Show Accent Glow Bar at Top", cfg.ShowAccentGlow.Value, menu, val => { 
                cfg.ShowAccentGlow.Value = val; 
                ModConfig.TriggerChanged(); 
            });

            AddToggle("Show Category Dividers (Vitality, Weapon, etc.)", cfg.ShowCategoryHeaders.Value, menu, val => { 
                cfg.ShowCategoryHeaders.Value = val; 
                ModConfig.TriggerChanged(); 
            });

            AddSpacer(menu);

            // Display Behavior & Previews
            AddSectionTitle("DISPLAY BEHAVIOR & PREVIEWS", menu);

            // Refreshes the card because it prints ENABLED or DISABLED from this value.
            AddToggle("Enable Stats HUD", cfg.EnableHUD.Value, menu, val => {
                cfg.EnableHUD.Value = val;
                ModConfig.TriggerChanged();
                UpdateStatusCard();
            });

            // The toggles in this section, apart from Enable Stats HUD, only write their value and
            // notify listeners.
            AddToggle("Only Show Modified / Changed Stats", cfg.OnlyShowChangedStats.Value, menu, val => {
                cfg.OnlyShowChangedStats.Value = val;
                ModConfig.TriggerChanged();
            });

            AddToggle("Show Modded Parameters (when acquired)", cfg.ShowModdedStats.Value, menu, val => {
                cfg.ShowModdedStats.Value = val;
                ModConfig.TriggerChanged();
            });

            AddToggle("Show Card Pick Hover Deltas (+X / -X)", cfg.ShowPickPreview.Value, menu, val => {
                cfg.ShowPickPreview.Value = val;
                ModConfig.TriggerChanged();
            });

            AddToggle("Show Active Picker in Draft (stats & preview)", cfg.ShowActivePickerInDraft.Value, menu, val => {
                cfg.ShowActivePickerInDraft.Value = val;
                ModConfig.TriggerChanged();
            });

            AddToggle("Hide HUD During Battle Phase", cfg.HideInBattle.Value, menu, val => { 
                cfg.HideInBattle.Value = val; 
                ModConfig.TriggerChanged(); 
            });

            AddToggle("Hide HUD During Card Draft Phase", cfg.HideInPickPhase.Value, menu, val => { 
                cfg.HideInPickPhase.Value = val; 
                ModConfig.TriggerChanged(); 
            });

            AddSpacer(menu);

            // Tab Overlay Scoreboard
            AddSectionTitle("TAB OVERLAY (OTHER PLAYERS SCOREBOARD)", menu);
            
            // The tab overlay settings are not shown on the status card, so none of these
            // callbacks refresh it.
            AddToggle("Enable Tab Overlay Scoreboard", cfg.EnableTabOverlay.Value, menu, val => { 
                cfg.EnableTabOverlay.Value = val; 
                ModConfig.TriggerChanged(); 
            });
            
            AddToggle("Hold Mode (Hold Tab instead of Toggle)", cfg.TabOverlayHoldMode.Value, menu, val => { 
                cfg.TabOverlayHoldMode.Value = val; 
                ModConfig.TriggerChanged(); 
            });

            MenuHandler.CreateText($"Tab Overlay Width: {cfg.TabPanelWidth.Value:F0} px", menu, out TextMeshProUGUI tabWidthLabel, 20, false, new Color(0.70f, 0.80f, 0.90f));
            // Whole values from 520 to 1100 px.
            AddSlider(520f, 1100f, cfg.TabPanelWidth.Value, true, menu, val => { 
                cfg.TabPanelWidth.Value = val; 
                tabWidthLabel.text = $"Tab Overlay Width: {val:F0} px"; 
                ModConfig.TriggerChanged(); 
            });

            MenuHandler.CreateText($"Tab Overlay Opacity: {cfg.TabPanelOpacity.Value * 100f:F0}%", menu, out TextMeshProUGUI tabOpacityLabel, 20, false, new Color(0.70f, 0.80f, 0.90f));
            // Fraction from 0.3 to 1.0, shown as a percentage.
            AddSlider(0.3f, 1.0f, cfg.TabPanelOpacity.Value, false, menu, val => { 
                cfg.TabPanelOpacity.Value = val; 
                tabOpacityLabel.text = $"Tab Overlay Opacity: {val * 100f:F0}%"; 
                ModConfig.TriggerChanged(); 
            });

            AddSpacer(menu);

            // Integrations
            AddSectionTitle("INTEGRATIONS & COMPATIBILITY", menu);

            // The loaded flag is read once, when the menu is built. Nothing in this builder
            // rewrites this text afterward.
            bool tmLoaded = ModIntegrations.IsTooMuchHudLoaded;
            MenuHandler.CreateText(
                tmLoaded 
                    ? "<color=#10B981><b>[ACTIVE] TooMuchHUD Connected</b></color> - Combat floating text & overhead HP numbers handled seamlessly." 
                    : "<color=#94A3B8>[OPTIONAL] TooMuchHUD</color> - Install TooMuchHUD for floating damage/heal numbers & overhead HP bars.",
                menu, out _, 20, false, Color.white, null, null, TextAlignmentOptions.Left
            );

            // Same read-once pattern for the second integration.
            bool srMod = ModIntegrations.IsStatRevealModLoaded;
            MenuHandler.CreateText(
                srMod 
                    ? "<color=#10B981><b>[ACTIVE] StatRevealMod Connected</b></color> - Precise mathematical stats and percentages revealed on card faces." 
                    : "<color=#94A3B8>[OPTIONAL] StatRevealMod</color> - Install StatRevealMod to reveal exact card stats on card faces.",
                menu, out _, 20, false, Color.white, null, null, TextAlignmentOptions.Left
            );

            AddSpacer(menu);

            // Reset Actions
            AddSectionTitle("ACTIONS", menu);

            // Only the preset button labels and the status card are rewritten after the reset.
            // Sliders, toggles and their value labels are not touched by this callback.
            AddButton("Reset All Settings to Default", menu, () => {
                cfg.ResetToDefaults();
                UpdatePosButtons(cfg);
                UpdateThemeButtons(cfg);
                UpdateStatusCard();
            });

            // Local function that closes over statusCardText and cfg. The null check covers a text
            // component that has been destroyed or was never assigned.
            void UpdateStatusCard()
            {
                if (statusCardText != null)
                    statusCardText.text = GetStatusCard(cfg);
            }

            // Takes the config as a parameter but reads the same object as cfg in every call
            // shown. It rewrites every registered label so that at most one shows [ACTIVE], then
            // refreshes the card, which prints the position.
            void UpdatePosButtons(ModConfig config)
            {
                foreach (var entry in posButtons)
                {
                    // Skips buttons that had no TextMeshProUGUI child when they were registered.
                    if (entry.Value == null) continue;

                    bool active = config.Position.Value == entry.Key;
                    string label;
                    switch (entry.Key)
                    {
                        case ScreenPosition.BottomLeft: label = "Bottom-Left (Default)"; break;
                        case ScreenPosition.TopLeft: label = "Top-Left"; break;
                        case ScreenPosition.BottomRight: label = "Bottom-Right"; break;
                        case ScreenPosition.TopRight: label = "Top-Right"; break;
                        // Any enum value without a case falls back to its enum name.
                        default: label = entry.Key.ToString(); break;
                    }

                    // The active entry gets a cyan bold [ACTIVE] prefix. The others are gray, and
                    // their bracket holds spaces so that the captions line up roughly.
                    entry.Value.text = active
                        ? "<color=#00E5FF><b>[ACTIVE]  " + label + "</b></color>"
                        : "<color=#94A3B8>[      ]  " + label + "</color>";
                }
                UpdateStatusCard();
            }

            // Works like UpdatePosButtons, but the active label is drawn in its own preset color
            // rather than one fixed cyan.
            void UpdateThemeButtons(ModConfig config)
            {
                foreach (var entry in themeButtons)
                {
                    if (entry.Value == null) continue;

                    bool active = config.AccentPreset.Value == entry.Key;
                    string label;
                    switch (entry.Key)
                    {
                        case AccentColorPreset.Cyan: label = "Neon Cyan (Default)"; break;
                        case AccentColorPreset.Violet: label = "Neon Violet"; break;
                        case AccentColorPreset.Emerald: label = "Emerald Green"; break;
                        case AccentColorPreset.Gold: label = "Amber Gold"; break;
                        case AccentColorPreset.Ruby: label = "Ruby Crimson"; break;
                        default: label = entry.Key.ToString(); break;
                    }

                    // Picks the color for the active label; a preset with no case here is drawn in
                    // white.
                    string hex;
                    switch (entry.Key)
                    {
                        case AccentColorPreset.Cyan: hex = "#00E5FF"; break;
                        case AccentColorPreset.Violet: hex = "#A855F7"; break;
                        case AccentColorPreset.Emerald: hex = "#10B981"; break;
                        case AccentColorPreset.Gold: hex = "#F59E0B"; break;
                        case AccentColorPreset.Ruby: hex = "#F43F5E"; break;
                        default: hex = "#FFFFFF"; break;
                    }

                    entry.Value.text = active
                        ? "<color=" + hex + "><b>[ACTIVE]  Theme: " + label + "</b></color>"
                        : "<color=#94A3B8>[      ]  Theme: " + label + "</color>";
                }
                // Refreshes the card because it shows the theme name in the accent color.
                UpdateStatusCard();
            }
        }

        /// <summary>
        /// Builds a four-line rich-text block: a divider, the HUD state with both key bindings, the
        /// position with offsets plus the theme and integration state, and a closing divider. For
        /// example, TopLeft with offsets 40 and 20.4 gives "Position: TOPLEFT (X:40, Y:20)",
        /// colored with the hex from GetAccentColor.
        /// </summary>
        private static string GetStatusCard(ModConfig cfg)
        {
            string accentHex = UIHelpers.ColorToHex(cfg.GetAccentColor());
            string hudStatus = cfg.EnableHUD.Value ? "<color=#10B981>ENABLED</color>" : "<color=#EF4444>DISABLED</color>";
            // Upper-cases the enum name, so BottomLeft becomes "BOTTOMLEFT".
            string pos = cfg.Position.Value.ToString().ToUpper();
            string theme = cfg.AccentPreset.Value.ToString().ToUpper();
            // Reads the integration flag each time the card is rebuilt, unlike the integration
            // lines in BuildMenu.
            string integration = ModIntegrations.IsTooMuchHudLoaded ? "<color=#10B981>TooMuchHUD: Active</color>" : "<color=#94A3B8>TooMuchHUD: Standalone</color>";

            return $"<color=#64748B>====================================================</color>\n" +
                   $"HUD: {hudStatus}  |  Toggle Key: <b>[{cfg.ToggleKey.Value}]</b>  |  Tab Overlay: <b>[{cfg.TabOverlayKey.Value}]</b>\n" +
                   $"Position: <color={accentHex}><b>{pos}</b></color> (X:{cfg.OffsetX.Value:F0}, Y:{cfg.OffsetY.Value:F0})  |  Theme: <color={accentHex}><b>{theme}</b></color>  |  {integration}\n" +
                   $"<color=#64748B>====================================================</color>";
        }

        /// <summary>
        /// Thin wrappers over MenuHandler.CreateText that fix size, boldness, color and alignment
        /// for each kind of text. The header is the only one of them whose size and color the
        /// caller chooses.
        /// </summary>
        private static void AddHeader(string text, int size, Color color, GameObject parent)
        {
            MenuHandler.CreateText(text, parent, out _, size, true, color, null, null, TextAlignmentOptions.Center);
        }

        private static void AddSubtitle(string text, GameObject parent)
        {
            MenuHandler.CreateText(text, parent, out _, 20, false, new Color(0.60f, 0.65f, 0.72f), null, null, TextAlignmentOptions.Center);
        }

        private static void AddSpacer(GameObject parent)
        {
            // Vertical gap made from a single-space text at size 12.
            MenuHandler.CreateText(" ", parent, out _, 12);
        }

        private static void AddSectionTitle(string text, GameObject parent)
        {
            // Wraps the title in dashes and draws it bold and left-aligned at size 24.
            MenuHandler.CreateText($"--- {text} ---", parent, out _, 24, true, new Color(0.90f, 0.95f, 1.00f), null, null, TextAlignmentOptions.Left);
        }

        private static void AddToggle(string text, bool value, GameObject parent, System.Action<bool> onChange)
        {
            // Wraps the Action in a UnityAction because MenuHandler.CreateToggle takes the Unity
            // delegate type.
            MenuHandler.CreateToggle(value, text, parent, new UnityEngine.Events.UnityAction<bool>(onChange));
        }

        private static void AddSlider(float min, float max, float current, bool whole, GameObject parent, System.Action<float> onChange)
        {
            // Passes an empty label because each caller creates its own text line above the
            // slider. The whole flag is forwarded to MenuHandler, and the created slider is
            // discarded.
            MenuHandler.CreateSlider("", parent, 20, min, max, current, new UnityEngine.Events.UnityAction<float>(onChange), out _, whole); 
        }

        private static GameObject AddButton(string text, GameObject parent, System.Action onClick)
        {
            // Returns the button object so that callers can look up its label component for
            // relabeling.
            return MenuHandler.CreateButton(text, parent, new UnityEngine.Events.UnityAction(onClick), 22, false); 
        }
    }
}
