/*
 * Checks the plug-in's rules one at a time. Accent colours, position presets, reset and save order
 * are tested on ModConfig instances of their own. Picker, hover and local player resolution are
 * tested over players and cards built with the Host helpers. The panel filters, hiding rules and
 * the tab overlay's modes come last. The constructor runs Host.Reset, and xUnit builds a new
 * instance for each test, so each test begins with a reset.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using ModernStatsHUD.Configuration;
using ModernStatsHUD.UI;
using UnityEngine;
using Xunit;

namespace ModernStatsHUD.Tests
{
    // A bot as RoundsWithBots marks one: found by its component's name.
    public class PlayerAIBase : MonoBehaviour { }

    /// <summary>The rules of the settings, the picker and hover resolution, and the panel and
    /// overlay the plug-in drives.</summary>
    public class PluginRulesTests
    {
        public PluginRulesTests() => Host.Reset();

        /// <summary>
        /// Each call binds a new ModConfig to test.cfg in the config folder. The false passed as
        /// saveOnInit keeps the ConfigFile from writing when it is created.
        /// </summary>
        private static ModConfig FreshConfig() => new ModConfig(new ConfigFile(Path.Combine(Paths.ConfigPath, "test.cfg"), false));

        [Fact]
        public void GetAccentColor_GivesEachPresetAndClampsCustomChannels()
        {
            ModConfig cfg = FreshConfig();
            var expected = new Dictionary<AccentColorPreset, Color>
            {
                [AccentColorPreset.Cyan] = new Color(0.0f, 0.9f, 1.0f),
                [AccentColorPreset.Violet] = new Color(0.66f, 0.33f, 1.0f),
                [AccentColorPreset.Emerald] = new Color(0.06f, 0.78f, 0.45f),
                [AccentColorPreset.Gold] = new Color(0.98f, 0.65f, 0.05f),
                [AccentColorPreset.Ruby] = new Color(0.95f, 0.25f, 0.3f),
            };
            // AccentR is set out of range first, so each preset is shown to ignore the custom
            // channels.
            cfg.AccentR.Value = 2f;
            foreach (var kvp in expected)
            {
                cfg.AccentPreset.Value = kvp.Key;
                Assert.Equal(kvp.Value, cfg.GetAccentColor());
            }

            // Custom clamps each channel to 0..1, so (2, -1, 0.5) becomes (1, 0, 0.5).
            cfg.AccentPreset.Value = AccentColorPreset.Custom;
            cfg.AccentG.Value = -1f;
            cfg.AccentB.Value = 0.5f;
            Assert.Equal(new Color(1f, 0f, 0.5f), cfg.GetAccentColor());
        }

        [Fact]
        public void SetPositionPreset_ResetsTheOffsetsAndSaves()
        {
            ModConfig cfg = FreshConfig();
            cfg.OffsetX.Value = 100f;
            cfg.OffsetY.Value = 200f;

            // Choosing a preset also resets both offsets to 25, and the file is written without a
            // TriggerChanged call.
            cfg.SetPositionPreset(ScreenPosition.TopLeft);

            Assert.Equal(25f, cfg.OffsetX.Value);
            Assert.Equal(25f, cfg.OffsetY.Value);
            Assert.Contains("Position = TopLeft", File.ReadAllText(cfg.ConfigFile.ConfigFilePath));
        }

        [Fact]
        public void ResetToDefaults_MatchesAFreshConfig()
        {
            // Fingerprints a config as name=serialized value for every generic property, the
            // ConfigEntry<T> settings, joined with ';'.
            string Values(ModConfig c) => string.Join(";", typeof(ModConfig).GetProperties()
                .Where(p => p.PropertyType.IsGenericType).Select(p => p.Name + "=" + ((ConfigEntryBase)p.GetValue(c)).Serialize()));
            string fresh = Values(FreshConfig());

            ModConfig cfg = FreshConfig();
            // Flips every bool setting with XOR. With the enum, key and float changes below, the
            // reset must undo several kinds of setting.
            foreach (var p in typeof(ModConfig).GetProperties().Where(p => p.PropertyType == typeof(ConfigEntry<bool>)))
                ((ConfigEntry<bool>)p.GetValue(cfg)).Value ^= true;
            cfg.SetAccentPreset(AccentColorPreset.Gold);
            cfg.ToggleKey.Value = KeyCode.P;
            cfg.Width.Value = 500f;
            cfg.TabPanelOpacity.Value = 0.5f;
            // Ensures the changes show in the fingerprint, so the equality after the reset cannot
            // pass vacuously.
            Assert.NotEqual(fresh, Values(cfg));

            cfg.ResetToDefaults();
            Assert.Equal(fresh, Values(cfg));
        }

        [Fact]
        public void TriggerChanged_SavesBeforeItNotifies()
        {
            ModConfig cfg = FreshConfig();
            string seen = null;
            // The listener copies the file at notify time, so finding FontSize = 21 there shows
            // that the save ran first.
            void Listener() => seen = File.ReadAllText(cfg.ConfigFile.ConfigFilePath);
            ModConfig.OnConfigChanged += Listener;
            try
            {
                cfg.FontSize.Value = 21f;
                ModConfig.TriggerChanged();
            }
            finally { ModConfig.OnConfigChanged -= Listener; }
            Assert.Contains("FontSize = 21", seen);
        }

        [Fact]
        public void SettingsPage_ShowsAnIntegrationListedUnderItsDeclaredGuid()
        {
            Host.Load();
            // The entry is added after Host.Load, yet the page opened next shows TooMuchHUD as
            // active, so the plug-in list is read no earlier than the page opening.
            BepInEx.Bootstrap.Chainloader.PluginInfos["com.examplemodder.TooMuchHUD"] = new PluginInfo();
            string page = Host.Screen(UnboundLib.Unbound.OpenMenu("Modern Stats HUD"));
            Assert.Contains("TooMuchHUD: Active", page);
            Assert.Contains("[ACTIVE] TooMuchHUD Connected", page);
        }

        [Fact]
        public void GetCurrentPicker_ResolvesPlayerAndTeamPicks()
        {
            // The arguments are player ID, team ID and whether the view is owned (see view.IsMine
            // below), and the first pick is a player pick by the rival.
            Player rival = Host.AddPlayer(1, 1, false);
            Player teammate = Host.AddPlayer(2, 0, false);
            Player local = Host.AddPlayer(0, 0, true);
            CardChoice choice = Host.Pick(rival);
            Assert.Same(rival, ModernStatsHUDPlugin.GetCurrentPicker());
            Assert.True(ModernStatsHUDPlugin.IsPlayerPicking(rival));
            Assert.False(ModernStatsHUDPlugin.IsPlayerPicking(local));

            // For a team pick, pickrID is a team. Team 0 resolves to the local player rather than
            // the teammate added before it, and IsPlayerPicking is true for any member of that
            // team.
            choice.pickerType = PickerType.Team;
            choice.pickrID = 0;
            Assert.Same(local, ModernStatsHUDPlugin.GetCurrentPicker());
            Assert.True(ModernStatsHUDPlugin.IsPlayerPicking(teammate));
            Assert.False(ModernStatsHUDPlugin.IsPlayerPicking(rival));

            // Team 1 holds only the rival.
            choice.pickrID = 1;
            Assert.Same(rival, ModernStatsHUDPlugin.GetCurrentPicker());
        }

        [Fact]
        public void IsPlayerPicking_IsTrueForASinglePlayerWithNoPickState()
        {
            Player only = Host.AddPlayer(0, 0, true);
            // With one player and no pick in progress, that player counts as picking, and adding a
            // second player ends that.
            Assert.True(ModernStatsHUDPlugin.IsPlayerPicking(only));
            Host.AddPlayer(1, 1, false);
            Assert.False(ModernStatsHUDPlugin.IsPlayerPicking(only));
        }

        [Fact]
        public void GetCurrentlyHoveredCard_ReadsTheHoverFlagThenTheSelectedIndex()
        {
            CardInfo first = Host.Card("First");
            CardInfo second = Host.Card("Second");
            first.gameObject.AddComponent<CardVisuals>();
            second.gameObject.AddComponent<CardVisuals>().isHovered = true;
            CardChoice choice = Host.Pick(Host.AddPlayer(0, 0, true), first, second);
            // With no index set, the card whose CardVisuals is hovered wins.
            Assert.Same(second, ModernStatsHUDPlugin.GetCurrentlyHoveredCard());

            // Index 0 then gives the first card even though the second's flag is still on, and
            // index 2, past both cards, yields the second.
            choice.currentlySelectedCard = 0;
            Assert.Same(first, ModernStatsHUDPlugin.GetCurrentlyHoveredCard());
            choice.currentlySelectedCard = 2;
            Assert.Same(second, ModernStatsHUDPlugin.GetCurrentlyHoveredCard());
        }

        [Fact]
        public void GetCurrentlyHoveredCard_FallsBackToTheLargestCardOver104Percent()
        {
            CardInfo[] cards = { Host.Card("A"), Host.Card("B"), Host.Card("C") };
            float[] scales = { 1.02f, 1.10f, 1.07f };
            for (int i = 0; i < 3; i++) cards[i].transform.localScale = new Vector3(scales[i], scales[i], 1f);
            Host.Pick(Host.AddPlayer(0, 0, true), cards);
            // With no flags or index, the largest scale above 1.04 wins: 1.10 beats 1.07, and 1.02
            // is too small.
            Assert.Same(cards[1], ModernStatsHUDPlugin.GetCurrentlyHoveredCard());

            foreach (CardInfo card in cards) card.transform.localScale = new Vector3(1.04f, 1.04f, 1f);
            // A scale of exactly 1.04 is not enough, so the bound is strict.
            Assert.Null(ModernStatsHUDPlugin.GetCurrentlyHoveredCard());
        }

        [Fact]
        public void GetCurrentlyHoveredCard_SceneSearchSkipsInactiveCards()
        {
            CardInfo stale = Host.Card("Stale");
            stale.gameObject.AddComponent<CardVisuals>().isHovered = true;
            stale.gameObject.SetActive(false);
            CardInfo live = Host.Card("Live");
            live.gameObject.AddComponent<CardVisuals>();
            live.transform.localScale = new Vector3(1.2f, 1.2f, 1f);

            // No pick is set up, so the scene is searched. The stale card is flagged hovered but
            // inactive and is skipped, and the live one is found by its 1.2 scale.
            Assert.Same(live, ModernStatsHUDPlugin.GetCurrentlyHoveredCard());
        }

        [Fact]
        public void GetLocalPlayer_IsTheOwnedViewButNeverABot()
        {
            Player bot = Host.AddPlayer(0, 0, true);
            bot.gameObject.AddComponent<PlayerAIBase>();
            Player other = Host.AddPlayer(1, 1, false);
            Player human = Host.AddPlayer(2, 0, true);

            // A bot is recognised by a component named PlayerAIBase, the class above, and is left
            // out even though its view is owned.
            Assert.True(ModernStatsHUDPlugin.IsBot(bot));
            Assert.Same(human, ModernStatsHUDPlugin.GetLocalPlayer());
            human.data.view.IsMine = false;
            // With no owned human left, the other, non-bot player is returned instead.
            Assert.Same(other, ModernStatsHUDPlugin.GetLocalPlayer());
        }

        [Fact]
        public void Panel_FiltersRowsAndSplitsColumnsBySetting()
        {
            Player local = Host.Match();
            local.data.stats.movementSpeed = 1.5f;
            local.data.currentCards.Add(Host.Card("Venom", ("Poison", "+10%")));
            Host.Poll();
            ModConfig cfg = ModConfig.Instance;

            // The filter keeps rows off their defaults, 150% and the card's Poison, and drops
            // unchanged ones such as Jump Force.
            cfg.OnlyShowChangedStats.Value = true;
            ModConfig.TriggerChanged();
            string text = Host.PanelText;
            Assert.Contains("Move SPD | 150%", text);
            Assert.Contains("Poison | +10%", text);
            Assert.DoesNotContain("Jump Force", text);

            cfg.ShowCategoryHeaders.Value = false;
            ModConfig.TriggerChanged();
            Assert.DoesNotContain("MOBILITY", Host.PanelText);

            cfg.OnlyShowChangedStats.Value = false;
            cfg.CompactTwoColumn.Value = true;
            ModConfig.TriggerChanged();
            var columns = Host.Panel.GetComponentsInChildren<TMPro.TextMeshProUGUI>();
            // Compact mode splits the rows into two texts after the title, and the left one ends
            // at half width (anchorMax.x 0.5). After StripTags, name and value run together, as in
            // Poison+10% closing the right column.
            Assert.Equal(3, columns.Length);
            Assert.StartsWith("Health", UIHelpers.StripTags(columns[1].text));
            Assert.EndsWith("Poison+10%", UIHelpers.StripTags(columns[2].text));
            Assert.Equal(0.5f, columns[1].GetComponent<RectTransform>().anchorMax.x);
        }

        [Fact]
        public void Panel_HidesInBattleOrPickWhenAskedAndShowsTheReload()
        {
            Player local = Host.Match();
            GunAmmo ammo = local.GetComponent<GunAmmo>();
            ammo.currentAmmo = 1;
            ammo.reloadCounter = 0.4f;
            GameManager.instance.battleOngoing = true;
            Host.Poll();
            // During battle the ammo row adds the reload progress, so reloadCounter 0.4 shows as
            // 40%.
            Assert.Contains("Ammo | 1/3 (reload 40%)", Host.PanelText);

            ModConfig.Instance.HideInBattle.Value = true;
            Host.Poll();
            Assert.False(Host.Panel.activeSelf);

            GameManager.instance.battleOngoing = false;
            Host.Poll();
            // Out of battle the same row stops at 1/3.
            Assert.Contains("Ammo | 1/3\n", Host.PanelText);

            ModConfig.Instance.HideInPickPhase.Value = true;
            Host.Pick(local);
            Host.Poll();
            // HideInPickPhase hides the panel as soon as a pick is running.
            Assert.False(Host.Panel.activeSelf);
        }

        [Fact]
        public void TabOverlay_InHoldModeShowsWhileTheKeyIsHeld()
        {
            Host.Match();
            ModConfig.Instance.TabOverlayHoldMode.Value = true;

            // In hold mode the overlay is open while the key stays down across steps and closes on
            // the first step after release.
            Input.Press(KeyCode.Tab);
            Engine.Step(0.016f);
            Engine.Step(0.016f);
            Assert.True(ModernTabOverlay.Instance.IsOpen);
            Input.Release(KeyCode.Tab);
            Engine.Step(0.016f);
            Assert.False(ModernTabOverlay.Instance.IsOpen);
        }

        [Fact]
        public void TabOverlay_OpensWhileThePanelIsOff()
        {
            Host.Match();
            Host.Poll();
            Assert.True(Host.Panel.activeSelf);
            Host.Press(KeyCode.O);
            Host.Press(KeyCode.Tab);
            // Turning the panel off with O does not stop Tab from opening the overlay.
            Assert.False(Host.Panel.activeSelf);
            Assert.True(Host.Overlay.activeSelf);
        }
    }
}
