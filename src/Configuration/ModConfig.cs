/*
 * Binds every HUD and tab-overlay setting to a BepInEx ConfigFile and exposes the entries through
 * a static Instance that the constructor sets, so the rest of the mod reads one shared object.
 * SetAccentPreset, SetPositionPreset and ResetToDefaults write entry values and then call
 * TriggerChanged. TriggerChanged saves the file and raises OnConfigChanged for listeners.
 * GetAccentColor turns the chosen preset, or the three custom channels, into an opaque Color. The
 * constructor must run first: until it does, Instance is null and TriggerChanged has no file to
 * save.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace ModernStatsHUD.Configuration
{
    /// <summary>
    /// Anchor corner stored in Position; BottomLeft is the bound default and the value
    /// ResetToDefaults restores.
    /// </summary>
    public enum ScreenPosition
    {
        BottomLeft,
        TopLeft,
        BottomRight,
        TopRight
    }

    /// <summary>
    /// Custom makes GetAccentColor read AccentR/G/B; every other member maps to a fixed color, and
    /// GetAccentColor and SetAccentPreset use the same numbers for it.
    /// </summary>
    public enum AccentColorPreset
    {
        Cyan,
        Violet,
        Emerald,
        Gold,
        Ruby,
        Custom
    }

    public class ModConfig
    {
        /// <summary>
        /// Each constructor call reassigns this, so the most recently constructed config wins; it
        /// stays null until one is built.
        /// </summary>
        public static ModConfig Instance { get; private set; }

        // General behavior
        public ConfigEntry<bool> EnableHUD { get; private set; }
        public ConfigEntry<bool> HideInBattle { get; private set; }
        public ConfigEntry<bool> HideInPickPhase { get; private set; }
        public ConfigEntry<KeyCode> ToggleKey { get; private set; }

        // Display filters & behaviors
        public ConfigEntry<bool> OnlyShowChangedStats { get; private set; }
        public ConfigEntry<bool> ShowModdedStats { get; private set; }
        public ConfigEntry<bool> ShowPickPreview { get; private set; }
        public ConfigEntry<bool> ShowActivePickerInDraft { get; private set; }
        public ConfigEntry<bool> CompactTwoColumn { get; private set; }
        public ConfigEntry<bool> ShowCategoryHeaders { get; private set; }

        // Placement & Layout
        public ConfigEntry<ScreenPosition> Position { get; private set; }
        public ConfigEntry<float> OffsetX { get; private set; }
        public ConfigEntry<float> OffsetY { get; private set; }
        public ConfigEntry<float> Scale { get; private set; }
        public ConfigEntry<float> Width { get; private set; }
        public ConfigEntry<float> FontSize { get; private set; }

        // Theme Colors
        public ConfigEntry<float> Opacity { get; private set; }
        public ConfigEntry<AccentColorPreset> AccentPreset { get; private set; }
        /// <summary>
        /// Read for the displayed color only under Custom (or an unrecognized preset value), yet
        /// SetAccentPreset overwrites all three for every named preset.
        /// </summary>
        public ConfigEntry<float> AccentR { get; private set; }
        public ConfigEntry<float> AccentG { get; private set; }
        public ConfigEntry<float> AccentB { get; private set; }
        public ConfigEntry<bool> ShowAccentGlow { get; private set; }

        // Tab Overlay
        public ConfigEntry<bool> EnableTabOverlay { get; private set; }
        public ConfigEntry<KeyCode> TabOverlayKey { get; private set; }
        public ConfigEntry<bool> TabOverlayHoldMode { get; private set; }
        public ConfigEntry<float> TabPanelWidth { get; private set; }
        public ConfigEntry<float> TabPanelOpacity { get; private set; }

        // Config file reference
        public ConfigFile ConfigFile { get; private set; }

        /// <summary>
        /// Bind returns the entry for each section/key pair, taking the value already stored in the
        /// file when there is one and the default given here otherwise, so renaming a section or
        /// key string starts that setting over at its default.
        /// </summary>
        public ModConfig(ConfigFile config)
        {
            Instance = this;
            ConfigFile = config;

            // --- Bind General ---
            EnableHUD = config.Bind("General", "EnableHUD", true, "Enable or disable the stats HUD overlay.");
            HideInBattle = config.Bind("General", "HideInBattle", false, "Hide HUD while actively fighting in battle phase.");
            HideInPickPhase = config.Bind("General", "HideInPickPhase", false, "Hide HUD during the card pick draft phase.");
            ToggleKey = config.Bind("General", "ToggleKey", KeyCode.O, "Key to toggle HUD visibility on/off.");

            // --- Bind Display ---
            OnlyShowChangedStats = config.Bind("Display", "OnlyShowChangedStats", false, "Only display stats that differ from base character values.");
            ShowModdedStats = config.Bind("Display", "ShowModdedStats", true, "Detect and display modded parameters when acquired.");
            ShowPickPreview = config.Bind("Display", "ShowPickPreview", true, "Show stat deltas when hovering cards during draft.");
            ShowActivePickerInDraft = config.Bind("Display", "ShowActivePickerInDraft", true, "Show active picker stats and card preview during draft phase instead of locking to local player.");
            CompactTwoColumn = config.Bind("Display", "CompactTwoColumn", false, "Display stats in a 2-column wide layout.");
            ShowCategoryHeaders = config.Bind("Display", "ShowCategoryHeaders", true, "Show category header badges (Vitality, Weapon, Mobility, Modded).");

            // --- Bind Placement ---
            Position = config.Bind("Placement", "Position", ScreenPosition.BottomLeft, "HUD screen anchor corner (Default: Bottom-Left).");
            OffsetX = config.Bind("Placement", "OffsetX", 25.0f, "Horizontal offset in pixels from the anchor corner.");
            OffsetY = config.Bind("Placement", "OffsetY", 25.0f, "Vertical offset in pixels from the anchor corner.");

            // --- Bind Sizing ---
            Scale = config.Bind("Sizing", "Scale", 1.0f, "Overall HUD scale multiplier (0.5 to 2.0).");
            Width = config.Bind("Sizing", "Width", 330.0f, "HUD panel width in pixels (240 to 520).");
            FontSize = config.Bind("Sizing", "FontSize", 15.0f, "Base font size for stat entries (11 to 24).");

            // --- Bind Theme ---
            Opacity = config.Bind("Theme", "Opacity", 0.85f, "Background opacity (0.1 to 1.0).");
            AccentPreset = config.Bind("Theme", "AccentPreset", AccentColorPreset.Cyan, "Color theme preset for accents and glowing highlights.");
            AccentR = config.Bind("Theme", "AccentR", 0.0f, "Custom accent Red channel (0.0 to 1.0).");
            AccentG = config.Bind("Theme", "AccentG", 0.9f, "Custom accent Green channel (0.0 to 1.0).");
            AccentB = config.Bind("Theme", "AccentB", 1.0f, "Custom accent Blue channel (0.0 to 1.0).");
            ShowAccentGlow = config.Bind("Theme", "ShowAccentGlow", true, "Show sleek glowing accent bar at top of the HUD.");

            // --- Bind TabOverlay ---
            EnableTabOverlay = config.Bind("TabOverlay", "EnableTabOverlay", true, "Enable full scoreboard tab overlay when pressing Tab.");
            TabOverlayKey = config.Bind("TabOverlay", "TabOverlayKey", KeyCode.Tab, "Key to open other players scoreboard overlay.");
            TabOverlayHoldMode = config.Bind("TabOverlay", "TabOverlayHoldMode", false, "Hold Tab to view (true) or press Tab to toggle (false).");
            TabPanelWidth = config.Bind("TabOverlay", "TabPanelWidth", 720.0f, "Width of the Tab overlay scoreboard panel in pixels.");
            TabPanelOpacity = config.Bind("TabOverlay", "TabPanelOpacity", 0.92f, "Opacity of the Tab overlay scoreboard panel.");
        }

        // Raised after settings change
        public static event Action OnConfigChanged;

        /// <summary>
        /// Central commit point the setter methods call after writing their values, so a batch of
        /// changes produces one save and one notification.
        /// </summary>
        public static void TriggerChanged()
        {
            try
            {
                // When no config has been constructed, Instance is null and the save is skipped,
                // but OnConfigChanged is still raised on the next line.
                Instance?.ConfigFile?.Save();
                OnConfigChanged?.Invoke();
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed; because a multicast delegate stops at the first
                // throwing handler, subscribers after it miss that notification.
                UnityEngine.Debug.LogError($"[ModernStatsHUD] Error invoking OnConfigChanged: {ex}");
            }
        }

        // Resolves active accent color from preset or custom channels
        public Color GetAccentColor()
        {
            // Named presets return hard-coded colors and ignore the stored channels, e.g. Violet
            // yields (0.66, 0.33, 1.0) whatever AccentR/G/B hold.
            switch (AccentPreset.Value)
            {
                case AccentColorPreset.Cyan: return new Color(0.0f, 0.9f, 1.0f, 1.0f);
                case AccentColorPreset.Violet: return new Color(0.66f, 0.33f, 1.0f, 1.0f);
                case AccentColorPreset.Emerald: return new Color(0.06f, 0.78f, 0.45f, 1.0f);
                case AccentColorPreset.Gold: return new Color(0.98f, 0.65f, 0.05f, 1.0f);
                case AccentColorPreset.Ruby: return new Color(0.95f, 0.25f, 0.3f, 1.0f);
                // Custom shares the default branch, so an enum value outside the declared members
                // also resolves to the custom channels.
                case AccentColorPreset.Custom:
                // Each channel is clamped to 0..1, e.g. a hand-edited AccentR of 1.4 renders as
                // 1.0; alpha is always 1.
                default: return new Color(Mathf.Clamp01(AccentR.Value), Mathf.Clamp01(AccentG.Value), Mathf.Clamp01(AccentB.Value), 1.0f);
            }
        }

        // Applies an accent preset and its color channels
        public void SetAccentPreset(AccentColorPreset preset)
        {
            // The preset is stored before the channels so the single TriggerChanged below reports
            // both together.
            AccentPreset.Value = preset;
            // Copying the preset color into the channels means a later switch to Custom starts
            // from it, e.g. Gold then Custom still shows (0.98, 0.65, 0.05).
            switch (preset)
            {
                case AccentColorPreset.Cyan:
                    AccentR.Value = 0.0f; AccentG.Value = 0.9f; AccentB.Value = 1.0f;
                    break;
                case AccentColorPreset.Violet:
                    AccentR.Value = 0.66f; AccentG.Value = 0.33f; AccentB.Value = 1.0f;
                    break;
                case AccentColorPreset.Emerald:
                    AccentR.Value = 0.06f; AccentG.Value = 0.78f; AccentB.Value = 0.45f;
                    break;
                case AccentColorPreset.Gold:
                    AccentR.Value = 0.98f; AccentG.Value = 0.65f; AccentB.Value = 0.05f;
                    break;
                case AccentColorPreset.Ruby:
                    AccentR.Value = 0.95f; AccentG.Value = 0.25f; AccentB.Value = 0.3f;
                    break;
                // Custom lands here and leaves the existing channels as they are, so the previous
                // custom color is kept.
                default:
                    break;
            }
            TriggerChanged();
        }

        // Moves the HUD to an anchor corner and resets its offsets
        public void SetPositionPreset(ScreenPosition pos)
        {
            // Changing corner also resets both offsets to 25 px, so the HUD sits 25 px in from the
            // new corner rather than carrying offsets tuned for the old one.
            Position.Value = pos;
            OffsetX.Value = 25.0f;
            OffsetY.Value = 25.0f;
            TriggerChanged();
        }

        // Restores factory default values across all settings sections
        public void ResetToDefaults()
        {
            // These literals repeat the defaults given to Bind in the constructor; a default
            // changed there has to be changed here too or a reset will restore a different value.
            EnableHUD.Value = true;
            HideInBattle.Value = false;
            HideInPickPhase.Value = false;
            ToggleKey.Value = KeyCode.O;

            OnlyShowChangedStats.Value = false;
            ShowModdedStats.Value = true;
            ShowPickPreview.Value = true;
            ShowActivePickerInDraft.Value = true;
            CompactTwoColumn.Value = false;
            ShowCategoryHeaders.Value = true;

            Position.Value = ScreenPosition.BottomLeft;
            OffsetX.Value = 25.0f;
            OffsetY.Value = 25.0f;
            Scale.Value = 1.0f;
            Width.Value = 330.0f;
            FontSize.Value = 15.0f;

            Opacity.Value = 0.85f;
            // The channels are set to Cyan's numbers alongside the preset, matching what
            // SetAccentPreset(Cyan) would store.
            AccentPreset.Value = AccentColorPreset.Cyan;
            AccentR.Value = 0.0f;
            AccentG.Value = 0.9f;
            AccentB.Value = 1.0f;
            ShowAccentGlow.Value = true;

            EnableTabOverlay.Value = true;
            TabOverlayKey.Value = KeyCode.Tab;
            TabOverlayHoldMode.Value = false;
            TabPanelWidth.Value = 720.0f;
            TabPanelOpacity.Value = 0.92f;

            // One save and notification after every entry is restored, rather than one per
            // setting.
            TriggerChanged();
        }
    }
}
