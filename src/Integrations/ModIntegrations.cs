/*
 * Gathers extra, non-vanilla stats for a player from card data and from optional plugins that may
 * or may not be loaded. Initialize looks up those plugins' types and members by assembly-qualified
 * name once and caches them, so each later lookup that fails simply leaves its cached value null.
 * CollectModdedStats is the entry point. It resolves the player's cards through
 * ResolvePlayerCards, which uses ResolveEffectiveCard and FindRegisteredCard to find a card
 * carrying stats. It sums stat lines whose names are not in the vanilla set, then probes gun,
 * block and extension values, appending one StatEntry to the caller's list per stat found. Each
 * reflective step is wrapped so a missing or changed plugin drops only that stat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using ModernStatsHUD.Stats;
using UnityEngine;

namespace ModernStatsHUD.Integrations
{
    public static class ModIntegrations
    {
        /// <summary>
        /// Set before any lookup runs, so Initialize performs its reflection at most once even when
        /// every lookup fails.
        /// </summary>
        private static bool _initialized = false;
        
        // Cached reflection field for CardBarButton
        private static readonly FieldInfo CardBarButtonCardField = typeof(CardBarButton).GetField("card", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        // Checks if TooMuchHUD mod is active
        public static bool IsTooMuchHudLoaded
        {
            get
            {
                // Presence check by plugin GUID in the Chainloader registry; any exception while
                // reading the registry reports false.
                try { return Chainloader.PluginInfos.ContainsKey("com.examplemodder.TooMuchHUD"); }
                catch { return false; }
            }
        }

        // Checks if StatRevealMod is loaded
        public static bool IsStatRevealModLoaded
        {
            get
            {
                try { return Chainloader.PluginInfos.ContainsKey("com.yourname.rounds.statreveal"); }
                catch { return false; }
            }
        }

        // Cached reflection references for other mods
        private static MethodInfo _getNullsMethod;
        private static MethodInfo _getNullCountMethod;
        private static MethodInfo _getTimeScaleMethod;
        private static MethodInfo _getGunChargeDataMethod;
        private static FieldInfo _chargeTimeField;
        private static FieldInfo _maxChargeField;

        // Initializes reflection caches for NullManager, PlayerTimeScale, GunChargePatch
        public static void Initialize()
        {
            if (_initialized) return;
            _initialized = true;

            // NullManager reflection
            try
            {
                // Type.GetType with an assembly-qualified name returns null rather than throwing
                // when that assembly is not loaded, which is what the null checks rely on.
                Type nullmanagerOps = Type.GetType("Nullmanager.CharacterStatModifiersExtension, NullManager");
                if (nullmanagerOps != null)
                {
                    _getNullsMethod = nullmanagerOps.GetMethod("GetNulls", BindingFlags.Public | BindingFlags.Static);
                }

                Type nullmanagerPlayerOps = Type.GetType("Nullmanager.PlayerExtensions, NullManager");
                if (nullmanagerPlayerOps != null)
                {
                    _getNullCountMethod = nullmanagerPlayerOps.GetMethod("GetNullCount", BindingFlags.Public | BindingFlags.Static);
                }
            }
            catch { /* fail silently if Nullmanager types not found */ }

            // PlayerTimeScale reflection
            try
            {
                Type timeScaleExt = Type.GetType("PlayerTimeScale.PlayerExtension, PlayerTimeScale");
                if (timeScaleExt != null)
                {
                    _getTimeScaleMethod = timeScaleExt.GetMethod("GetTimeScale", BindingFlags.Public | BindingFlags.Static);
                }
            }
            catch { /* fail silently if PlayerTimeScale not found */ }

            // GunChargePatch reflection
            try
            {
                // Two separate types are needed: the extension method produces the per-gun data
                // object, and the two fields are read from that object.
                Type gunExtType = Type.GetType("GunChargePatch.Extensions.GunExtensions, GunChargePatch");
                if (gunExtType != null)
                {
                    _getGunChargeDataMethod = gunExtType.GetMethod("GetAdditionalData", BindingFlags.Public | BindingFlags.Static);
                }

                Type gunDataType = Type.GetType("GunChargePatch.Extensions.GunAdditionalData, GunChargePatch");
                if (gunDataType != null)
                {
                    _chargeTimeField = gunDataType.GetField("chargeTime", BindingFlags.Instance | BindingFlags.Public);
                    _maxChargeField = gunDataType.GetField("maxCharge", BindingFlags.Instance | BindingFlags.Public);
                }
            }
            catch { /* fail silently if GunChargePatch not found */ }
        }

        /// <summary>
        /// Case-insensitive set of display names treated as base-game stats; a card stat line whose
        /// name is in here is not reported as a modded stat.
        /// </summary>
        private static readonly HashSet<string> VanillaStatNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "health", "max hp", "damage", "atkspd", "reload", "bullet", "blocks", "bounce", "bursts", "hp", "max health", "bullet dmg", "jump force", "bullet spd", "attack spd", "move speed", "proj speed", "life steal", "extra life", "life", "ammo", "jump", "size", "slow", "bullet damage", "dmg", "attack speed", "reload speed", "extra blocks", "bullet speed", "health regen", "regeneration", "attack rate", "attackspeed", "reload time", "jump height", "extra jumps", "block count", "projectiles", "player size", "hitbox size", "target slow", "bullet slow", "fire rate", "atk speed", "movespeed", "shield cd", "lifesteal", "knockback", "atk spd", "shields", "bullets", "bounces", "respawn", "max ammo", "ammo reg", "move spd", "movement", "block cd", "reflects", "respawns", "hp regen", "movement speed", "movement-speed", "block cooldown", "block recharge", "speed", "jumps", "block", "burst", "regen", "additional jumps", "projectile speed", "shield cooldown", "additional blocks", "number of projectiles"
        };

        public static bool IsVanillaStatName(string raw)
        {
            // Null or empty counts as vanilla, so CollectModdedStats skips nameless stat lines
            // instead of grouping them under an empty key.
            if (string.IsNullOrEmpty(raw)) return true;
            // Trimming matters because set lookups are exact apart from case, e.g. " Damage "
            // normalizes to "damage" and matches.
            string normalized = raw.Trim().ToLowerInvariant();
            return VanillaStatNames.Contains(normalized);
        }

        // Resolves effective character card to find cardStats if missing or empty
        public static CardInfo ResolveEffectiveCard(CardInfo card)
        {
            if (card == null) return null;
            if (card.cardStats != null && card.cardStats.Length > 0) return card;

            // The sourceCard != card test avoids treating a self-referencing source as a different
            // card.
            if (card.sourceCard != null && card.sourceCard != card && card.sourceCard.cardStats != null && card.sourceCard.cardStats.Length > 0)
            {
                return card.sourceCard;
            }

            // Instantiated copies carry a "(Clone)" suffix on their GameObject name, e.g.
            // "Fireball(Clone)" becomes "Fireball", so the name can match registered prefabs.
            string goName = card.gameObject != null ? card.gameObject.name.Replace("(Clone)", "").Trim() : "";
            string cardTitle = card.cardName ?? "";

            CardInfo matched = FindRegisteredCard(goName, cardTitle);
            // A registry match without stats is ignored, so the original card is preferred over an
            // equally empty match.
            if (matched != null && matched.cardStats != null && matched.cardStats.Length > 0)
            {
                return matched;
            }

            return card;
        }

        /// <summary>
        /// Searches three registries in order and returns the first hit; each has its own try
        /// block, so an exception in one moves on to the next. Returns null when nothing matches.
        /// </summary>
        private static CardInfo FindRegisteredCard(string goName, string cardTitle)
        {
            // 1. Check vanilla CardChoice registry
            try
            {
                if (CardChoice.instance != null && CardChoice.instance.cards != null)
                {
                    // Within each card the GameObject or asset name is tested before the title,
                    // and the first card in list order that matches either wins.
                    foreach (CardInfo c in CardChoice.instance.cards)
                    {
                        if (c == null) continue;
                        if (!string.IsNullOrEmpty(goName))
                        {
                            if ((c.gameObject != null && c.gameObject.name == goName) || c.name == goName)
                                return c;
                        }
                        if (!string.IsNullOrEmpty(cardTitle) && string.Equals(c.cardName, cardTitle, StringComparison.OrdinalIgnoreCase))
                            return c;
                    }
                }
            }
            catch { /* fail silently */ }

            // 2. Check UnboundLib CardManager
            try
            {
                // Two namespaces are tried for CardManager; ?? takes the second only when the
                // first type is not found.
                Type cmType = Type.GetType("UnboundLib.Cards.CardManager, UnboundLib") ?? Type.GetType("UnboundLib.Utils.CardManager, UnboundLib");
                if (cmType != null)
                {
                    MethodInfo getByName = cmType.GetMethod("GetCardInfoWithName", BindingFlags.Public | BindingFlags.Static);
                    if (getByName != null)
                    {
                        // The lookup method is invoked with the object name first and the title
                        // second; a result that is not a CardInfo counts as no match.
                        if (!string.IsNullOrEmpty(goName))
                        {
                            CardInfo ci = getByName.Invoke(null, new object[] { goName }) as CardInfo;
                            if (ci != null) return ci;
                        }
                        if (!string.IsNullOrEmpty(cardTitle))
                        {
                            CardInfo ci = getByName.Invoke(null, new object[] { cardTitle }) as CardInfo;
                            if (ci != null) return ci;
                        }
                    }

                    // If the lookup method found nothing, the static "cards" dictionary is
                    // scanned, matching keys against either name without regard to case and
                    // reading the "cardInfo" field from the matching value.
                    FieldInfo registryField = cmType.GetField("cards", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                    var registry = registryField?.GetValue(null) as System.Collections.IDictionary;
                    if (registry != null)
                    {
                        foreach (System.Collections.DictionaryEntry kvp in registry)
                        {
                            string key = kvp.Key as string;
                            if (string.Equals(key, goName, StringComparison.OrdinalIgnoreCase) || string.Equals(key, cardTitle, StringComparison.OrdinalIgnoreCase))
                            {
                                var regEntry = kvp.Value;
                                FieldInfo ciField = regEntry?.GetType().GetField("cardInfo", BindingFlags.Public | BindingFlags.Instance);
                                CardInfo ci = ciField?.GetValue(regEntry) as CardInfo;
                                if (ci != null) return ci;
                            }
                        }
                    }
                }
            }
            catch { /* fail silently */ }

            // 3. ModdingUtils fallback
            try
            {
                // Last source: a static "all" property on ModdingUtils' card helper; anything
                // enumerable is accepted and non-CardInfo items are skipped.
                Type moddingCards = Type.GetType("ModdingUtils.Utils.Cards, ModdingUtils");
                var allPropVal = moddingCards?.GetProperty("all", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                if (allPropVal is System.Collections.IEnumerable allCards)
                {
                    foreach (var ciObj in allCards)
                    {
                        CardInfo c = ciObj as CardInfo;
                        if (c == null) continue;
                        if (!string.IsNullOrEmpty(goName))
                        {
                            if ((c.gameObject != null && c.gameObject.name == goName) || c.name == goName)
                                return c;
                        }
                        if (!string.IsNullOrEmpty(cardTitle) && string.Equals(c.cardName, cardTitle, StringComparison.OrdinalIgnoreCase))
                            return c;
                    }
                }
            }
            catch { /* fail silently */ }

            return null;
        }

        // Resolves all cards currently equipped by player
        private static List<CardInfo> ResolvePlayerCards(Player player)
        {
            List<CardInfo> activeCards = new List<CardInfo>();
            if (player == null) return activeCards;

            // 1. Build list of equipped cards directly from character data
            if (player.data != null && player.data.currentCards != null)
            {
                foreach (var card in player.data.currentCards)
                {
                    if (card != null)
                    {
                        // Each equipped card goes through ResolveEffectiveCard, so clones without
                        // stats are swapped for a registered card with stats.
                        CardInfo c = ResolveEffectiveCard(card);
                        if (c != null) activeCards.Add(c);
                    }
                }
            }

            // Count from character data, used as the threshold the card bar must exceed to replace
            // this list.
            int charDataCount = activeCards.Count;

            // 2. Replace with cards from the team's visual card bar when it holds more
            if (CardBarHandler.instance != null)
            {
                try
                {
                    // cardBars is a non-public array on the CardBarHandler singleton, indexed by
                    // team ID; the bounds and null checks guard teams without a bar.
                    FieldInfo barsField = typeof(CardBarHandler).GetField("cardBars", BindingFlags.NonPublic | BindingFlags.Instance);
                    CardBar[] cardBars = barsField?.GetValue(CardBarHandler.instance) as CardBar[];
                    int tid = player.teamID;

                    if (cardBars != null && tid >= 0 && tid < cardBars.Length && cardBars[tid] != null)
                    {
                        // The true argument includes inactive children, so buttons that are hidden
                        // still count.
                        CardBarButton[] buttons = cardBars[tid].GetComponentsInChildren<CardBarButton>(true);
                        // The bar wins only with strictly more buttons than resolved cards, e.g. 3
                        // cards from data and 5 buttons replace the list with up to 5 bar cards;
                        // with equal counts the data list stays.
                        if (buttons != null && buttons.Length > charDataCount)
                        {
                            activeCards.Clear();
                            foreach (var btn in buttons)
                            {
                                if (btn != null)
                                {
                                    CardInfo c = CardBarButtonCardField != null ? CardBarButtonCardField.GetValue(btn) as CardInfo : null;
                                    if (c != null)
                                    {
                                        CardInfo eff = ResolveEffectiveCard(c);
                                        if (eff != null) activeCards.Add(eff);
                                    }
                                }
                            }
                        }
                    }
                }
                catch { /* fail silently */ }
            }

            // 3. Fallback: UnboundLib CardData.GetRaw
            if (activeCards.Count == 0)
            {
                try
                {
                    Type cdType = Type.GetType("UnboundLib.Cards.CardData, UnboundLib");
                    var getRaw = cdType?.GetMethod("GetRaw", BindingFlags.Public | BindingFlags.Static);
                    // GetRaw is expected to return a map from team ID to card name lists; any
                    // other return type skips this fallback.
                    if (getRaw?.Invoke(null, null) is Dictionary<int, List<string>> rawMap)
                    {
                        int tid = player.teamID;
                        if (rawMap.TryGetValue(tid, out List<string> names) && names != null)
                        {
                            foreach (var name in names)
                            {
                                // The raw name is passed as both the object name and the title, so
                                // either kind of match in FindRegisteredCard can succeed.
                                CardInfo found = FindRegisteredCard(name, name);
                                if (found != null)
                                    activeCards.Add(found);
                            }
                        }
                    }
                }
                catch { /* fail silently */ }
            }

            return activeCards;
        }

        // Collects modded stats from all supported platform mods for target player
        public static void CollectModdedStats(Player player, List<StatEntry> list)
        {
            if (player == null || player.data == null) return;

            Initialize();

            var gun = player.data.weaponHandler != null ? player.data.weaponHandler.gun : null;
            var statModifiers = player.data.stats;
            var block = player.data.block;

            // 0. Resolve player cards
            var activeCards = ResolvePlayerCards(player);
            if (activeCards.Count > 0)
            {
                // Case-insensitive grouping: lines such as "Mana" and "mana" from different cards
                // fold into one accumulator, keyed by the first spelling seen.
                Dictionary<string, CustomStatAccumulator> customStatMap = new Dictionary<string, CustomStatAccumulator>(StringComparer.OrdinalIgnoreCase);

                foreach (var c in activeCards)
                {
                    if (c == null) continue;
                    CardInfoStat[] stats = c.cardStats;
                    if (stats == null || stats.Length == 0)
                    {
                        // Covers a card that still lacks stats after resolution; if its source has
                        // none either, the card adds nothing.
                        if (c.sourceCard != null && c.sourceCard.cardStats != null)
                        {
                            stats = c.sourceCard.cardStats;
                        }
                    }

                    if (stats == null) continue;

                    foreach (var stat in stats)
                    {
                        if (stat == null || string.IsNullOrEmpty(stat.stat)) continue;
                        
                        string raw = stat.stat.Trim();
                        if (IsVanillaStatName(raw)) continue; // custom card only
                        
                        if (!customStatMap.TryGetValue(raw, out CustomStatAccumulator acc))
                        {
                            acc = new CustomStatAccumulator(raw);
                            customStatMap[raw] = acc;
                        }
                        // Each line's amount text and positive flag go into the accumulator, which
                        // supplies the name, display text, numeric total and sign used below.
                        acc.Add(stat.amount, stat.positive);
                    }
                }

                foreach (var kvp in customStatMap)
                {
                    var acc = kvp.Value;
                    string formatted = acc.FormatDisplay();

                    // One entry per distinct custom stat name, keyed "Custom_" plus that name,
                    // with the accumulator's IsPositive passed inverted.
                    list.Add(new StatEntry(
                        StatCategory.Modded,
                        "Custom_" + acc.Name,
                        acc.Name,
                        "[MOD]",
                        formatted,
                        acc.NumericTotal,
                        0f,
                        !acc.IsPositive,
                        true
                    ));
                }
            }

            // 1. GunSizeMod (Projectile Size)
            if (gun != null && Math.Abs(gun.projectileSize) > 0.001f)
            {
                // The stored value is an addition to a base of 1, e.g. projectileSize 0.25 is
                // shown as "1.25x"; values within 0.001 of zero are not shown.
                float multiplier = 1f + gun.projectileSize;
                string display = string.Format("{0:F2}x", multiplier);
                list.Add(new StatEntry(StatCategory.Modded, "ProjectileSize", "Proj Size", "[SIZ]", display, gun.projectileSize, 0f, false, true));
            }

            // 2. GunChargePatch (Charge Time and Multiplier)
            if (gun != null && (gun.useCharge || Math.Abs(gun.chargeDamageMultiplier - 1f) > 0.01f))
            {
                float chargeTime = 0f;
                // Charge time is read only when both reflected members exist; a failed call or
                // cast leaves it at 0, so only the multiplier is shown.
                if (_getGunChargeDataMethod != null && _chargeTimeField != null)
                {
                    try
                    {
                        object adData = _getGunChargeDataMethod.Invoke(null, new object[] { gun });
                        if (adData != null)
                        {
                            chargeTime = (float)_chargeTimeField.GetValue(adData);
                        }
                    }
                    catch { /* fail silently */ }
                }

                // With time, e.g. multiplier 2 and 1.5 s renders "2.0x (1.50s)"; without it, just
                // "2.0x".
                string display = chargeTime > 0 
                    ? string.Format("{0:F1}x ({1:F2}s)", gun.chargeDamageMultiplier, chargeTime) 
                    : string.Format("{0:F1}x", gun.chargeDamageMultiplier);

                list.Add(new StatEntry(StatCategory.Modded, "GunCharge", "Charge Dmg", "[CHG]", display, gun.chargeDamageMultiplier, 1f, false, true));
            }

            // 3. GunEvenSpread (Custom Spread Accuracy)
            if (gun != null && Math.Abs(gun.evenSpread) > 0.01f)
            {
                string display = string.Format("{0:F1} deg", gun.evenSpread);
                list.Add(new StatEntry(StatCategory.Modded, "EvenSpread", "Even Spread", "[SPRD]", display, gun.evenSpread, 0f, false, true));
            }

            // 4. EnhancedBlocking (Block Force magnitude)
            if (block != null && (Math.Abs(block.forceToAdd) > 0.01f || Math.Abs(block.forceToAddUp) > 0.01f))
            {
                // Combines sideways and upward push into one length, e.g. 3 and 4 give 5, shown as
                // "5.0".
                float mag = Mathf.Sqrt((block.forceToAdd * block.forceToAdd) + (block.forceToAddUp * block.forceToAddUp));
                string display = string.Format("{0:F1}", mag);
                list.Add(new StatEntry(StatCategory.Modded, "BlockForce", "Block Force", "[FRC]", display, mag, 0f, false, true));
            }

            // 5. Unblockable and IgnoreWalls toggles
            if (gun != null && gun.unblockable)
            {
                list.Add(new StatEntry(StatCategory.Modded, "Unblockable", "Unblockable", "[UBK]", "ON", 1f, 0f, false, true));
            }
            if (gun != null && gun.ignoreWalls)
            {
                list.Add(new StatEntry(StatCategory.Modded, "IgnoreWalls", "Wall Pierce", "[PRC]", "ON", 1f, 0f, false, true));
            }

            // 6. Portal projectiles
            if (gun != null && gun.bulletPortal > 0)
            {
                list.Add(new StatEntry(StatCategory.Modded, "BulletPortal", "Portals", "[PTL]", string.Format("{0}", gun.bulletPortal), gun.bulletPortal, 0f, false, true));
            }

            // 7. PlayerTimeScale
            if (_getTimeScaleMethod != null)
            {
                try
                {
                    object valObj = _getTimeScaleMethod.Invoke(null, new object[] { player });
                    // The pattern match requires a boxed float, so any other return type is
                    // skipped; scales within 0.01 of 1 are not shown.
                    if (valObj is float tScale && Math.Abs(tScale - 1f) > 0.01f)
                    {
                        // Shown as a percentage, e.g. 0.75 becomes "75%".
                        string display = string.Format("{0:F0}%", tScale * 100f); 
                        list.Add(new StatEntry(StatCategory.Modded, "TimeScale", "Time Scale", "[TMS]", display, tScale, 1f, false, true));
                    }
                }
                catch { /* fail silently */ }
            }

            // 8. NullManager parameters (nulls, null count)
            if (statModifiers != null)
            {
                if (_getNullsMethod != null)
                {
                    try
                    {
                        object valObj = _getNullsMethod.Invoke(null, new object[] { statModifiers });
                        if (valObj != null)
                        {
                            // Convert.ToSingle accepts any numeric return type; counts of 0.05 or
                            // less are treated as none.
                            float numVal = Convert.ToSingle(valObj);
                            if (numVal > 0.05f)
                            {
                                string display = string.Format("{0:F0}", numVal);
                                list.Add(new StatEntry(StatCategory.Modded, "Nulls", "Null Cards", "[NUL]", display, numVal, 0f, false, true));
                            }
                        }
                    }
                    catch { }
                }

                if (_getNullCountMethod != null)
                {
                    try
                    {
                        object valObj = _getNullCountMethod.Invoke(null, new object[] { player });
                        if (valObj != null)
                        {
                            // Convert.ToInt32 accepts any numeric return type; zero or negative
                            // counts add no entry.
                            int nullCount = Convert.ToInt32(valObj);
                            if (nullCount > 0)
                            {
                                string display = string.Format("{0}", nullCount);
                                list.Add(new StatEntry(StatCategory.Modded, "NullCards", "Null Owned", "[NUL]", display, nullCount, 0f, false, true));
                            }
                        }
                    }
                    catch { }
                }
            }
            
            // 9. StatsWhenFullHP active buff flag (Pristine Buff)
            try
            {
                // GetComponentInChildren searches the player object and its children; the buff is
                // shown as ON only while health is at least 99% of maximum, e.g. 99 of 100.
                var fullHpBuff = player.GetComponentInChildren<StatsWhenFullHP>();
                if (fullHpBuff != null && player.data.health >= player.data.maxHealth * 0.99f)
                {
                    list.Add(new StatEntry(StatCategory.Modded, "FullHPBuff", "Pristine Buff", "[PRS]", "ON", 1f, 0f, false, true));
                }
            }
            catch { /* fail silently */ }
        }
    }
}
