/*
 * Unit tests that pin the number rules behind the stats panel, the card preview badges and the
 * modded-stat rows. Each test builds players and cards through Host, sets public fields on Gun,
 * CharacterStatModifiers, Block and related components, and then checks the output of
 * CustomStatAccumulator, CardPreviewCalculator, PlayerStatsReader or UIHelpers. The preview tests
 * also take a reflection snapshot of the player before and after CalculateDeltas to show that the
 * preview changes nothing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ModernStatsHUD.Integrations;
using ModernStatsHUD.Stats;
using ModernStatsHUD.UI;
using UnityEngine;
using Xunit;

namespace ModernStatsHUD.Tests
{
    /// <summary>The stat rules the panel, the preview and the scoreboard rest on.</summary>
    public class StatsRulesTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so Host.Reset runs before each one and
        /// Host's state starts fresh every time.
        /// </summary>
        public StatsRulesTests() => Host.Reset();

        /// <summary>
        /// The suffix keeps its leading space (" deg", " bullets") and drops the sign. A leading
        /// "x", as in "x3", is also returned as the suffix "x".
        /// </summary>
        [Theory]
        [InlineData("+15%", 15f, "%")]
        [InlineData("2.5/s", 2.5f, "/s")]
        [InlineData("30 deg", 30f, " deg")]
        [InlineData("1.5s", 1.5f, "s")]
        [InlineData("2x", 2f, "x")]
        [InlineData("x3", 3f, "x")]
        [InlineData("3 bullets", 3f, " bullets")]
        public void TryParseAmount_ReadsEachSuffixInOrder(string text, float value, string suffix)
        {
            Assert.True(CustomStatAccumulator.TryParseAmount(text, out float parsed, out string found));
            Assert.Equal(value, parsed);
            Assert.Equal(suffix, found);
        }

        [Fact]
        public void TryParseAmount_RejectsTextWithoutANumber()
        {
            // Text with no digits fails, and so does the empty string.
            Assert.False(CustomStatAccumulator.TryParseAmount("Shield", out _, out _));
            Assert.False(CustomStatAccumulator.TryParseAmount("", out _, out _));
        }

        [Fact]
        public void FormatDisplay_KeepsOneValueSumsNumbersAndCountsTheRest()
        {
            // A single value is only trimmed. Several numeric values are summed and get a sign:
            // 0.5s + 0.25s gives "+0.75s". Values with no number are counted instead: two "Shield"
            // entries give "Shield (x2)".
            var one = new CustomStatAccumulator("Poison");
            one.Add(" +15% ", true);
            Assert.Equal("+15%", one.FormatDisplay());

            var summed = new CustomStatAccumulator("Burn");
            summed.Add("0.5s", true);
            summed.Add("0.25s", true);
            Assert.Equal("+0.75s", summed.FormatDisplay());

            var counted = new CustomStatAccumulator("Shield");
            counted.Add("Shield", true);
            counted.Add("Shield", true);
            Assert.Equal("Shield (x2)", counted.FormatDisplay());
        }

        [Fact]
        public void CalculateDeltas_ReadsTheCardsGunStatModifiersAndBlock()
        {
            Player player = Host.AddPlayer(0, 0, true);
            CardInfo card = Host.Card("Everything");
            Gun gun = card.gameObject.AddComponent<Gun>();
            gun.damage = 2f;
            gun.attackSpeed = 0.5f;
            gun.numberOfProjectiles = 2;
            gun.reflects = 1;
            gun.ammo = 2;
            gun.reloadTime = 0.5f;
            gun.projectileSize = 0.5f;
            CharacterStatModifiers stats = card.gameObject.AddComponent<CharacterStatModifiers>();
            stats.health = 2f;
            stats.movementSpeed = 1.25f;
            stats.numberOfJumps = 1;
            stats.regen = 5f;
            Block block = card.gameObject.AddComponent<Block>();
            block.additionalBlocks = 1;
            block.cdMultiplier = 0.5f;
            block.forceToAdd = 3f;
            block.forceToAddUp = 4f;

            // Multipliers become deltas against the player's current stats. Damage 2 doubles a
            // base of 55 for +55, health 2 adds 100, move speed 1.25 adds 0.25, and reload 0.5
            // gives -0.75. Whole-number fields such as projectiles, bounces and jumps pass through
            // as they are.
            Dictionary<string, float> d = CardPreviewCalculator.CalculateDeltas(player, card);

            Assert.Equal(55f, d["Damage"], 3);
            Assert.Equal(-0.15f, d["AttackSPD"], 3);
            Assert.Equal(2f, d["Projectiles"]);
            Assert.Equal(1f, d["Bounces"]);
            Assert.Equal(2f, d["Ammo"]);
            Assert.Equal(-0.75f, d["Reload"], 3);
            Assert.Equal(0.5f, d["ProjectileSize"]);
            Assert.Equal(100f, d["Health"], 3);
            Assert.Equal(0.25f, d["MoveSPD"], 3);
            Assert.Equal(1f, d["Jumps"]);
            Assert.Equal(5f, d["Regen"], 3);
            Assert.Equal(1f, d["BlockCount"]);
            Assert.Equal(-2f, d["BlockCD"], 3);
            Assert.Equal(5f, d["BlockForce"], 3);
            // stats.jump is never set here, so no JumpForce key appears. A stat that does not
            // change gets no entry.
            Assert.False(d.ContainsKey("JumpForce"));
        }

        [Fact]
        public void CalculateDeltas_ClampsAmmoToOneThroughNinety()
        {
            Player player = Host.AddPlayer(0, 0, true);
            GunAmmo ammo = player.GetComponent<GunAmmo>();
            CardInfo card = Host.Card("Magazine");
            Gun gun = card.gameObject.AddComponent<Gun>();

            // Ammo is clamped to 1..90 before the delta is taken. With 88 + 5 = 93, the clamp to
            // 90 gives +2. With 2 - 5 = -3, the clamp to 1 gives -1.
            ammo.maxAmmo = 88;
            gun.ammo = 5;
            Assert.Equal(2f, CardPreviewCalculator.CalculateDeltas(player, card)["Ammo"]);

            ammo.maxAmmo = 2;
            gun.ammo = -5;
            Assert.Equal(-1f, CardPreviewCalculator.CalculateDeltas(player, card)["Ammo"]);
        }

        [Fact]
        public void CalculateDeltas_VanillaNamedStatsFillOnlyWhatTheComponentsLeftEmpty()
        {
            Player player = Host.AddPlayer(0, 0, true);
            // With no components on the card, the text stats are used. "+50%" on damage adds half
            // of 55 (27.5), "+15%" move speed adds 0.15, "+3" ammo adds 3, and the two reductions
            // come out as negative deltas.
            CardInfo textOnly = Host.Card("Text", ("Block cooldown", "-25%"), ("Damage", "+50%"), ("Attack speed", "+20%"), ("Move speed", "+15%"), ("Ammo", "+3"));
            Dictionary<string, float> d = CardPreviewCalculator.CalculateDeltas(player, textOnly);
            Assert.Equal(-1f, d["BlockCD"], 3);
            Assert.Equal(27.5f, d["Damage"], 3);
            Assert.Equal(-0.06f, d["AttackSPD"], 3);
            Assert.Equal(0.15f, d["MoveSPD"], 3);
            Assert.Equal(3f, d["Ammo"]);

            // When a Gun component sets damage, the text "+50%" is ignored. The delta stays 55 and
            // does not rise to 82.5.
            CardInfo measured = Host.Card("Measured", ("Damage", "+50%"));
            measured.gameObject.AddComponent<Gun>().damage = 2f;
            Assert.Equal(55f, CardPreviewCalculator.CalculateDeltas(player, measured)["Damage"], 3);
        }

        [Fact]
        public void CalculateDeltas_CachesTheCustomBadgeAndLabel()
        {
            Player player = Host.AddPlayer(0, 0, true);
            // Stats with unknown names get the key prefix "Custom_". A number is used as it is,
            // and an empty value counts as 1.
            Dictionary<string, float> d = CardPreviewCalculator.CalculateDeltas(player, Host.Card("Odd", ("Burn", "3"), ("Slowness", "-2"), ("Aura", "")));

            Assert.Equal(3f, d["Custom_Burn"]);
            Assert.Equal(1f, d["Custom_Aura"]);
            // The badge for a custom key comes from the value cached by CalculateDeltas: Burn
            // shows (+3) even though 0 is passed. A negative custom value is shown red.
            Assert.Equal(" <color=#22C55E><b>(+3)</b></color>", CardPreviewCalculator.FormatDeltaBadge("Custom_Burn", 0f, true));
            Assert.Equal(" <color=#EF4444><b>(-2)</b></color>", CardPreviewCalculator.FormatDeltaBadge("Custom_Slowness", -2f, false));
            Assert.Equal("Burn", CardPreviewCalculator.GetCustomStatLabel("Custom_Burn"));
            // The label is the key with "Custom_" removed, even for a key that was never cached. A
            // key without the prefix is returned unchanged.
            Assert.Equal("Frost", CardPreviewCalculator.GetCustomStatLabel("Custom_Frost"));
            Assert.Equal("Unblockable", CardPreviewCalculator.GetCustomStatLabel("Unblockable"));
        }

        [Fact]
        public void CalculateDeltas_LeavesThePlayerAsItWas()
        {
            Player player = Host.AddPlayer(0, 0, true);
            var bullet = new GameObject("Bullet");
            // The bullet is kept so the test can check afterwards that the same object reference,
            // not just an equal value, is still in the player's projectile list.
            player.data.weaponHandler.gun.projectiles = new[] { new ProjectilesToSpawn { objectToSpawn = bullet } };
            player.data.health = 80f;
            string before = State(player);

            CardInfo card = Host.Card("Everything", ("Burn", "+2"));
            Gun gun = card.gameObject.AddComponent<Gun>();
            gun.damage = 3f;
            gun.ammo = 4;
            gun.reloadTime = 0.5f;
            gun.reloadTimeAdd = 1f;
            gun.unblockable = true;
            gun.projectiles = new[] { new ProjectilesToSpawn { objectToSpawn = new GameObject("Card Bullet") } };
            CharacterStatModifiers stats = card.gameObject.AddComponent<CharacterStatModifiers>();
            stats.health = 2f;
            stats.sizeMultiplier = 1.5f;
            stats.jump = 1.5f;
            stats.lifeSteal = 0.5f;
            stats.respawns = 1;
            stats.regen = 3f;
            stats.numberOfJumps = 2;
            Block block = card.gameObject.AddComponent<Block>();
            block.cdAdd = 1f;
            block.forceToAdd = 2f;

            // The card touches many fields at once: damage, ammo, reload, projectiles, size,
            // jumps, life steal, respawns, regen and block. Every field snapshotted by State must
            // still match after the preview.
            Assert.NotEmpty(CardPreviewCalculator.CalculateDeltas(player, card));
            Assert.Equal(before, State(player));
            Assert.Same(bullet, player.data.weaponHandler.gun.projectiles[0].objectToSpawn);
        }

        [Fact]
        public void CalculateDeltas_RestoresThePlayerWhenTheCardFailsHalfway()
        {
            Player player = Host.AddPlayer(0, 0, true);
            player.data.weaponHandler.gun.projectiles = new[] { new ProjectilesToSpawn { objectToSpawn = new GameObject("Bullet") } };
            string before = State(player);
            CardInfo card = Host.Card("Broken");
            Gun gun = card.gameObject.AddComponent<Gun>();
            gun.damage = 3f;
            // The null projectile entry makes the card fail partway through. The call still
            // returns to the test, and every snapshotted field must be restored.
            gun.projectiles = new ProjectilesToSpawn[] { null };

            CardPreviewCalculator.CalculateDeltas(player, card);

            Assert.Equal(before, State(player));
        }

        /// <summary>
        /// The snapshot is a text form of health, maxHealth and jumps plus every public instance
        /// field of the gun, ammo, block, stats and health handler. Properties and non-public
        /// fields are not compared, and references are compared through their ToString text.
        /// </summary>
        private static string State(Player p)
        {
            var parts = new List<string> { $"{p.data.health}/{p.data.maxHealth}/{p.data.jumps}" };
            foreach (object o in new object[] { p.data.weaponHandler.gun, p.GetComponent<GunAmmo>(), p.data.block, p.data.stats, p.data.healthHandler })
                parts.AddRange(o.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance).Select(f => f.Name + "=" + f.GetValue(o)));
            return string.Join(";", parts);
        }

        [Fact]
        public void FormatDeltaBadge_ColoursByDirectionAndLowerIsBetter()
        {
            // Cooldown and reload are better when lower, so -0.5 is green and +0.5 is red. Both
            // are shown in seconds with two decimals. Damage uses one decimal, and MoveSPD is
            // shown as a percent (0.25 becomes +25%).
            Assert.Equal(" <color=#22C55E><b>(-0.50s)</b></color>", CardPreviewCalculator.FormatDeltaBadge("BlockCD", -0.5f, true));
            Assert.Equal(" <color=#EF4444><b>(+0.50s)</b></color>", CardPreviewCalculator.FormatDeltaBadge("Reload", 0.5f, true));
            Assert.Equal(" <color=#EF4444><b>(-5.0)</b></color>", CardPreviewCalculator.FormatDeltaBadge("Damage", -5f, false));
            Assert.Equal(" <color=#22C55E><b>(+25%)</b></color>", CardPreviewCalculator.FormatDeltaBadge("MoveSPD", 0.25f, false));
            // A change as small as 0.0005 gives an empty badge.
            Assert.Equal("", CardPreviewCalculator.FormatDeltaBadge("Damage", 0.0005f, false));
        }

        [Fact]
        public void ReadAllStats_AddsConditionalRowsOnlyPastTheirThresholds()
        {
            Player player = Host.AddPlayer(0, 0, true);
            string[] conditional = { "Respawns", "DmgBuffer", "Bursts", "Knockback", "Slow", "Gravity" };
            Gun gun = player.data.weaponHandler.gun;
            player.data.stats.secondsToTakeDamageOver = 0.05f;
            gun.knockback = 1.04f;
            gun.slow = 0.01f;
            player.data.stats.gravity = 0.96f;
            // Each value set here sits on the wrong side of its threshold, so none of the six
            // conditional rows appear.
            Assert.Empty(PlayerStatsReader.ReadAllStats(player).Select(e => e.Key).Intersect(conditional));

            player.data.stats.respawns = 1;
            player.data.stats.secondsToTakeDamageOver = 0.06f;
            gun.bursts = 1;
            gun.knockback = 0.9f;
            gun.slow = 0.02f;
            player.data.stats.gravity = 1.1f;
            // Each value now crosses its threshold: damage-over-time 0.06, knockback 0.9, slow
            // 0.02 and gravity 1.1. Intersect keeps the order of ReadAllStats, so the rows must
            // also appear in the order of the conditional array.
            Assert.Equal(conditional, PlayerStatsReader.ReadAllStats(player).Select(e => e.Key).Intersect(conditional));
        }

        [Fact]
        public void ComputeDamage_UsesTheProjectilesHitDamageOr55()
        {
            Gun gun = new GameObject("Gun").AddComponent<Gun>();
            gun.damage = 1.5f;
            gun.bulletDamageMultiplier = 2f;
            // With no projectiles, the base hit damage is 55, so 1.5 × 2 × 55 = 165.
            Assert.Equal(165f, PlayerStatsReader.ComputeDamage(gun), 3);

            var bullet = new GameObject("Bullet");
            bullet.AddComponent<ProjectileHit>().damage = 40f;
            gun.projectiles = new[] { new ProjectilesToSpawn { objectToSpawn = bullet } };
            // A ProjectileHit on the first projectile replaces 55: 1.5 × 2 × 40 = 120.
            Assert.Equal(120f, PlayerStatsReader.ComputeDamage(gun), 3);
        }

        [Fact]
        public void ModdedRows_ComeFromTheCardBarOnlyWhenItShowsMoreCards()
        {
            Player player = Host.AddPlayer(0, 0, true);
            player.data.currentCards.Add(Host.Card("Venom", ("Poison", "+10%")));
            var bars = new GameObject("CardBars");
            GameObject bar = new GameObject("Bar0", typeof(CardBar));
            bar.transform.SetParent(bars.transform, false);
            CardBarButton AddButton(string title)
            {
                GameObject button = new GameObject(title, typeof(CardBarButton));
                button.transform.SetParent(bar.transform, false);
                CardBarButton b = button.GetComponent<CardBarButton>();
                b.card = Host.Card(title, ("Frost", "+1"));
                return b;
            }
            AddButton("Ice");
            bars.AddComponent<CardBarHandler>();
            // The bar shows one card, the same as currentCards, so the custom rows come from the
            // player's own cards (Poison).
            Assert.Equal(new[] { "Custom_Poison" }, CustomKeys(player));

            AddButton("More Ice");
            // The handler was added before this button, yet the button still counts, so the bar is
            // read on every call. With two bar cards against one owned card, the rows come only
            // from the bar. Poison drops out, and the two "+1" Frost values add up to "+2".
            Assert.Equal(new[] { "Custom_Frost" }, CustomKeys(player));
            Assert.Equal("+2", PlayerStatsReader.ReadAllStats(player).Single(e => e.Key == "Custom_Frost").ValueString);
        }

        private static string[] CustomKeys(Player p) =>
            PlayerStatsReader.ReadAllStats(p).Where(e => e.Key.StartsWith("Custom_")).Select(e => e.Key).ToArray();

        [Fact]
        public void FormatStatRow_PicksOneOfThreeLayoutsByLength()
        {
            // Only the label and the value change between rows. Category, key and the numbers stay
            // fixed.
            StatEntry Entry(string label, string value) => new StatEntry(StatCategory.Weapon, "K", label, "", value, 1f, 1f);

            // A short label puts the value at 52%, and a long label moves it to 65%.
            Assert.Contains("<pos=52%>", UIHelpers.FormatStatRow(Entry("Damage", "55.0"), "", 330f, 15f));
            Assert.Contains("<pos=65%>", UIHelpers.FormatStatRow(Entry("Projectile Size Bonus", "55.0"), "", 330f, 15f));
            // If the value and badge do not fit, the badge wraps onto a second line marked by a
            // cyan ">". Raising the third argument from 330 to 520 keeps the same row on one line
            // at 52%.
            string twoRows = UIHelpers.FormatStatRow(Entry("Damage", "55.0 (1.00x)"), " <color=#22C55E><b>(+55.0)</b></color>", 330f, 15f);
            Assert.Contains("</color>\n  <color=#38BDF8>></color>", twoRows);
            Assert.Contains("<pos=52%>", UIHelpers.FormatStatRow(Entry("Damage", "55.0 (1.00x)"), " <color=#22C55E><b>(+55.0)</b></color>", 520f, 15f));
        }
    }
}
