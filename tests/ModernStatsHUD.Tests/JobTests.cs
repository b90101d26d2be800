/*
 * Drives the plug-in end to end through the Host helpers. Each test loads it or starts a match,
 * then changes player data, settings, cards or keys. It moves time on with Host.Poll, Engine.Step
 * or Host.Press, then reads back what the panel, tab overlay, settings page and saved config file
 * show. The expected strings fix the row formats, such as "Name | value" with a "(change)" badge
 * during a pick.
 */
using System.IO;
using BepInEx;
using ModernStatsHUD.Configuration;
using ModernStatsHUD.Integrations;
using ModernStatsHUD.UI;
using UnboundLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ModernStatsHUD.Tests
{
    /// <summary>One test a job of JOBS.md, each through the plug-in as the host loads it.</summary>
    public class JobTests
    {
        [Fact]
        public void Load_BindsTheSettingsRegistersTheMenuAndBuildsTheController()
        {
            // Loading is expected to bind the settings to the file ModId.cfg in the config folder.
            // It should also build one controller object that carries both the stat panel view and
            // the tab overlay.
            Host.Load();

            Assert.Equal(Path.Combine(Paths.ConfigPath, ModernStatsHUDPlugin.ModId + ".cfg"), ModConfig.Instance.ConfigFile.ConfigFilePath);
            Assert.Equal("ModernStatsHUD_Controller", ModernHudView.Instance.gameObject.name);
            Assert.Same(ModernHudView.Instance.gameObject, ModernTabOverlay.Instance.gameObject);
            Assert.Contains("MODERN STATS HUD", Host.Screen(Unbound.OpenMenu("Modern Stats HUD")));

            ModConfig.Instance.Width.Value = 400f;
            // The file is read only after TriggerChanged, which saves before it notifies (see
            // TriggerChanged_SavesBeforeItNotifies), so "Width = 400" is already on disk when
            // checked.
            ModConfig.TriggerChanged();
            Assert.Contains("Width = 400", Host.ConfigFileText);
        }

        [Fact]
        public void LivePanel_ShowsTheLocalPlayersStatsEachPollAndClosesWithNoPlayers()
        {
            Player local = Host.Match();
            local.data.maxHealth = 150f;
            local.data.health = 120f;
            local.data.weaponHandler.gun.damage = 2f;
            local.data.stats.movementSpeed = 1.5f;
            // Damage rows scale a base of 55 by the gun's multiplier, so 2.00x reads 110.0, and
            // movementSpeed 1.5 reads as 150%.
            Host.Poll();

            string text = Host.PanelText;
            Assert.True(Host.Panel.activeSelf);
            Assert.StartsWith("Local", text);
            Assert.Contains("Health | 120/150 HP", text);
            Assert.Contains("Damage | 110.0 (2.00x)", text);
            Assert.Contains("Move SPD | 150%", text);
            // Sections must appear in the order VITALITY, WEAPON, MOBILITY.
            Assert.True(text.IndexOf("VITALITY") < text.IndexOf("WEAPON") && text.IndexOf("WEAPON") < text.IndexOf("MOBILITY"));

            local.data.stats.movementSpeed = 1.75f;
            // A single 0.03 s step after the change still shows the old 150%, and only the second
            // step shows 175%, so the panel does not redraw on every frame.
            Engine.Step(0.03f);
            Assert.Contains("Move SPD | 150%", Host.PanelText);
            Engine.Step(0.03f);
            Assert.Contains("Move SPD | 175%", Host.PanelText);

            // With no players left, the poll is expected to hide the panel rather than keep stale
            // rows.
            PlayerManager.instance.players.Clear();
            Host.Poll();
            Assert.False(Host.Panel.activeSelf);
        }

        [Fact]
        public void ToggleKey_HidesAndShowsThePanelAndSavesTheChange()
        {
            Host.Match();
            Host.Poll();

            // Each O press flips the panel and writes EnableHUD to the file straight away, with no
            // TriggerChanged call in between.
            Host.Press(KeyCode.O);
            Assert.False(Host.Panel.activeSelf);
            Assert.Contains("EnableHUD = False", Host.ConfigFileText);

            Host.Press(KeyCode.O);
            Assert.True(Host.Panel.activeSelf);
            Assert.Contains("EnableHUD = True", Host.ConfigFileText);
        }

        [Fact]
        public void PanelSettings_LayOutThePanelAtOnce()
        {
            Host.Match();
            Host.Poll();
            float heightBefore = Host.PanelRect.sizeDelta.y;

            ModConfig cfg = ModConfig.Instance;
            cfg.Position.Value = ScreenPosition.TopRight;
            cfg.OffsetX.Value = 40f;
            cfg.OffsetY.Value = 60f;
            cfg.Scale.Value = 1.5f;
            cfg.Width.Value = 400f;
            cfg.FontSize.Value = 20f;
            cfg.Opacity.Value = 0.5f;
            cfg.AccentPreset.Value = AccentColorPreset.Ruby;
            cfg.ShowAccentGlow.Value = false;
            // For TopRight, the anchor and pivot move to (1, 1) and the offsets are negated, so 40
            // and 60 become (-40, -60) inward from that corner. TriggerChanged alone applies all
            // of these, with no poll.
            ModConfig.TriggerChanged();

            RectTransform rect = Host.PanelRect;
            Assert.Equal(new Vector2(1f, 1f), rect.anchorMin);
            Assert.Equal(new Vector2(1f, 1f), rect.pivot);
            Assert.Equal(new Vector2(-40f, -60f), rect.anchoredPosition);
            Assert.Equal(1.5f, rect.localScale.x);
            Assert.Equal(400f, rect.sizeDelta.x);
            Assert.True(rect.sizeDelta.y > heightBefore);
            Assert.Equal(20f, Host.Panel.GetComponentsInChildren<TMPro.TextMeshProUGUI>()[1].fontSize);
            // Opacity lands in the alpha of the panel's own Image, and turning ShowAccentGlow off
            // deactivates the panel's first child.
            Assert.Equal(0.5f, Host.Panel.GetComponent<Image>().color.a);
            Assert.False(Host.Panel.transform.GetChild(0).gameObject.activeSelf);
            // Ruby is (0.95, 0.25, 0.3). Times 255 that is 242.25, 63.75 and 76.5, written as F2,
            // 40 and 4C. Headers use that accent colour, bold, at 85% size.
            Assert.Contains("<color=#F2404C><b><size=85%>-- VITALITY --", Host.Panel.GetComponentsInChildren<TMPro.TextMeshProUGUI>()[1].text);
        }

        [Fact]
        public void CardPickPreview_BadgesTheHoveredCardsChangesOnThePickersRows()
        {
            Player local = Host.Match();
            // Card stat lines are (name, value) text pairs. The Gun, CharacterStatModifiers and
            // Block added to the card below supply the damage, health and block changes.
            CardInfo hovered = Host.Card("Glass Cannon", ("Lifesteal Aura", "+10%"), ("Bullet speed", "+50%"), ("Bullet slow", "+25%"), ("Health regen", "+5"));
            Gun cardGun = hovered.gameObject.AddComponent<Gun>();
            cardGun.damage = 2f;
            cardGun.unblockable = true;
            hovered.gameObject.AddComponent<CharacterStatModifiers>().health = 0.5f;
            hovered.gameObject.AddComponent<Block>().additionalBlocks = 1;
            hovered.gameObject.AddComponent<CardVisuals>().isHovered = true;
            CardChoice choice = Host.Pick(local, Host.Card("Plain"), hovered);
            Host.Poll();

            string text = Host.PanelText;
            Assert.Contains("Preview: Glass Cannon", text);
            // The card's health modifier 0.5 halves 100 max health, so the badge reads -50. Its
            // gun damage 2 doubles 55.0, so the badge reads +55.0.
            Assert.Contains("Health | 100/100 HP (-50)", text);
            Assert.Contains("55.0 (1.00x) (+55.0)", text);
            Assert.Contains("Blocks | 1 (+1)", text);
            Assert.Contains("Unblockable | - (+ON)", text);
            Assert.Contains("Lifesteal Aura | - (+10%)", text);
            // Card text names map onto panel rows: "Bullet speed" to Bullet SPD, "Bullet slow" to
            // Slow, and "Health regen" +5 to HP Regen +5.0/s. A row with no current value shows
            // "-" before the badge.
            Assert.Contains("Bullet SPD | 1.00x (+50%)", text);
            Assert.Contains("Slow | - (+25%)", text);
            Assert.Contains("HP Regen | 0.0/s (+5.0/s)", text);
            // A row the card does not change, such as Bullets, gets no badge.
            Assert.DoesNotContain("Bullets | 1 (", text);
            // The preview works the changes out without applying them, so the local player's gun,
            // health and block keep their values.
            Assert.Equal(1f, local.data.weaponHandler.gun.damage);
            Assert.False(local.data.weaponHandler.gun.unblockable);
            Assert.Equal(100f, local.data.maxHealth);
            Assert.Equal(0, local.data.block.additionalBlocks);

            // The panel follows the picker while ShowActivePickerInDraft is on.
            choice.pickrID = 1;
            Host.Poll();
            Assert.StartsWith("Rival\nPreview: Glass Cannon", Host.PanelText);
            // With this setting off, the panel returns to the local player and drops the preview
            // even though the rival is still picking.
            ModConfig.Instance.ShowActivePickerInDraft.Value = false;
            Host.Poll();
            Assert.StartsWith("Local\n", Host.PanelText);
            Assert.DoesNotContain("Preview", Host.PanelText);

            choice.pickrID = 0;
            // Turning ShowPickPreview off removes every "(+" badge as well as the preview line.
            ModConfig.Instance.ShowPickPreview.Value = false;
            Host.Poll();
            Assert.DoesNotContain("(+", Host.PanelText);
            Assert.DoesNotContain("Preview", Host.PanelText);
        }

        [Fact]
        public void ModdedStats_SumCustomCardStatsAndShowModdedGunAndBlockFields()
        {
            Player local = Host.Match();
            local.data.currentCards.Add(Host.Card("Venom", ("Poison", "+10%"), ("Damage", "+50%")));
            local.data.currentCards.Add(Host.Card("More Venom", ("poison ", "+5%")));
            Gun gun = local.data.weaponHandler.gun;
            gun.projectileSize = 0.25f;
            gun.useCharge = true;
            gun.chargeDamageMultiplier = 1.5f;
            gun.evenSpread = 10f;
            gun.unblockable = true;
            gun.ignoreWalls = true;
            gun.bulletPortal = 2;
            local.data.block.forceToAdd = 3f;
            local.data.block.forceToAddUp = 4f;
            local.gameObject.AddComponent<StatsWhenFullHP>();
            Host.Poll();

            string text = Host.PanelText;
            // Card stats whose names differ only in case and a trailing space are added together,
            // so 10% and 5% read +15%. projectileSize 0.25 on a base of 1 gives 1.25x. forceToAdd
            // 3 and forceToAddUp 4 combine as the length of (3, 4), which is 5.0. The
            // StatsWhenFullHP component alone turns Pristine Buff on.
            Assert.Contains("-- MODDED --\nPoison | +15%\nProj Size | 1.25x\nCharge Dmg | 1.5x\nEven Spread | 10.0 deg\nBlock Force | 5.0\n" +
                "Unblockable | ON\nWall Pierce | ON\nPortals | 2\nPristine Buff | ON", text);
            // The card's "Damage" +50% line appears nowhere in the panel.
            Assert.DoesNotContain("+50%", text);

            ModConfig.Instance.ShowModdedStats.Value = false;
            // The MODDED section drops on TriggerChanged alone, without a poll.
            ModConfig.TriggerChanged();
            Assert.DoesNotContain("MODDED", Host.PanelText);
        }

        [Fact]
        public void TabScoreboard_OpensWithTabShowsEveryPlayerAndClosesWithEscape()
        {
            Player local = Host.Match();
            local.data.currentCards.Add(Host.Card("Venom"));
            // Tab opens the overlay, which tags the local player [P1] with YOU and the rival [P2],
            // each with a card count.
            Host.Press(KeyCode.Tab);

            Assert.True(ModernTabOverlay.Instance.IsOpen);
            Assert.True(Host.Overlay.activeSelf);
            string text = Host.Screen(Host.Overlay);
            Assert.Contains("[P2] Rival\nCards: 0", text);
            Assert.Contains("[P1] Local (YOU)\nCards: 1", text);
            // One of the overlay texts carries the hex of skin colour 1 from PlayerSkinBank, as
            // written by UIHelpers.ColorToHex.
            Assert.Contains(UIHelpers.ColorToHex(PlayerSkinBank.GetPlayerSkinColors(1).color), Host.Overlay.GetComponentsInChildren<TMPro.TextMeshProUGUI>()[2].text);

            local.data.stats.movementSpeed = 2f;
            // As with the panel, the overlay shows the new 200% only after the second 0.1 s step.
            Engine.Step(0.1f);
            Assert.DoesNotContain("200%", Host.Screen(Host.Overlay));
            Engine.Step(0.1f);
            Assert.Contains("Move SPD | 200%", Host.Screen(Host.Overlay));

            Host.Press(KeyCode.Escape);
            Assert.False(Host.Overlay.activeSelf);
            // Outside hold mode Tab toggles, so two presses open the overlay and close it again.
            Host.Press(KeyCode.Tab);
            Host.Press(KeyCode.Tab);
            Assert.False(ModernTabOverlay.Instance.IsOpen);

            ModConfig.Instance.EnableTabOverlay.Value = false;
            // With EnableTabOverlay off, Tab is ignored.
            Host.Press(KeyCode.Tab);
            Assert.False(ModernTabOverlay.Instance.IsOpen);
        }

        [Fact]
        public void SettingsPage_SavesAppliesAndRedrawsEachChange()
        {
            Host.Match();
            Host.Poll();
            GameObject page = Unbound.OpenMenu("Modern Stats HUD");
            // The third text on the page is the status line that sums up the current settings.
            var status = page.GetComponentsInChildren<TMPro.TextMeshProUGUI>()[2];
            Assert.Contains("[OPTIONAL] TooMuchHUD", Host.Screen(page));

            // Each control is expected to do three things at once: save to the file, apply to the
            // panel, and redraw the page text and status line.
            Host.Control<Button>(page, "Top-Right").onClick.Invoke();
            Assert.Contains("Position = TopRight", Host.ConfigFileText);
            Assert.Equal(new Vector2(1f, 1f), Host.PanelRect.anchorMin);
            Assert.Contains("Position: TOPRIGHT", UIHelpers.StripTags(status.text));
            Assert.Contains("[ACTIVE]  Top-Right", UIHelpers.StripTags(Host.Control<Button>(page, "Top-Right").GetComponentInChildren<TMPro.TextMeshProUGUI>().text));

            Host.Control<Button>(page, "Ruby Crimson").onClick.Invoke();
            Assert.Contains("AccentPreset = Ruby", Host.ConfigFileText);
            Assert.Contains("Theme: RUBY", UIHelpers.StripTags(status.text));

            // Setting the slider runs its onValueChanged, which carries 420 to the file, the panel
            // width and the label.
            Host.SliderAfter(page, "Panel Width").value = 420f;
            Assert.Contains("Width = 420", Host.ConfigFileText);
            Assert.Equal(420f, Host.PanelRect.sizeDelta.x);
            Assert.Contains("Panel Width: 420 px", Host.Screen(page));

            Host.Control<Toggle>(page, "Enable Stats HUD").isOn = false;
            Assert.False(Host.Panel.activeSelf);
            Assert.Contains("HUD: DISABLED", UIHelpers.StripTags(status.text));

            Host.Control<Toggle>(page, "Hold Mode").isOn = true;
            Assert.Contains("TabOverlayHoldMode = True", Host.ConfigFileText);

            // Reset restores the defaults, including width 330, the HUD back on and Bottom-Left
            // marked active.
            Host.Control<Button>(page, "Reset All Settings").onClick.Invoke();
            Assert.Contains("Width = 330", Host.ConfigFileText);
            Assert.True(Host.Panel.activeSelf);
            Assert.Contains("Position: BOTTOMLEFT", UIHelpers.StripTags(status.text));
            Assert.Contains("[ACTIVE]  Bottom-Left (Default)", Host.Screen(page));
        }

        [Fact]
        public void OtherMods_AbsentLeaveTheirValuesOutAndNothingFails()
        {
            // The match has a card with no stat text, a pick whose one card has no CardVisuals and
            // the default scale of 1, and no TooMuchHUD plug-in. Each lookup must fall back
            // without failing.
            Player local = Host.Match();
            local.data.currentCards.Add(Host.Card("Statless Copy"));
            Host.Pick(local, Host.Card("Unhovered"));
            Host.Poll();

            Assert.False(ModIntegrations.IsTooMuchHudLoaded);
            Assert.Same(local, ModernStatsHUDPlugin.GetCurrentPicker());
            Assert.False(ModernStatsHUDPlugin.IsBot(local));
            // A scale of 1 is not above the 1.04 threshold, so no card counts as hovered.
            Assert.Null(ModernStatsHUDPlugin.GetCurrentlyHoveredCard());
            string text = Host.PanelText;
            Assert.Contains("Health | 100/100 HP", text);
            Assert.DoesNotContain("MODDED", text);
        }
    }
}
