/*
 * Previews how one card would change a player's stats and returns the changes keyed by stat name,
 * plus colored badge text for the HUD. CalculateDeltas first resolves the card's Gun,
 * CharacterStatModifiers and Block through the three Resolve methods. It then writes the card's
 * values onto the player's live components, reads the changed values and writes the captured
 * originals back through PlayerStatRawBackup. Stats given only as card text fill keys the
 * component math left empty; unknown stat names become "Custom_" keys. Those keys store badge and
 * label strings in two lock-guarded dictionaries, which FormatDeltaBadge and GetCustomStatLabel
 * read back, so they reflect only the most recent CalculateDeltas call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using ModernStatsHUD.Integrations;

namespace ModernStatsHUD.Stats
{
    /// <summary>
    /// Calculates what a player's stats would be if a card's stats were applied,
    /// then returns the deltas (changes) for each stat.
    /// Works by temporarily applying card stat changes, reading the values,
    /// then restoring the player to their original state (manual capture/restore).
    /// </summary>
    public static class CardPreviewCalculator
    {
        /// <summary>Signed badge text and display labels for custom stats of the last previewed card.</summary>
        private static readonly Dictionary<string, string> _customPreviewBadges = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by the same "Custom_" + stat name key as the badges, holding the stat name as
        /// written on the card; both maps ignore case, so "Custom_Armor" and "custom_armor" share
        /// one entry.
        /// </summary>
        private static readonly Dictionary<string, string> _customPreviewLabels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards both preview maps, because CalculateDeltas clears and refills them while
        /// FormatDeltaBadge and GetCustomStatLabel read them.
        /// </summary>
        private static readonly object _syncLock = new object();

        /// <summary>
        /// Returns the stored card label for a custom key, or the key without its "Custom_" prefix,
        /// or the key unchanged; a null key throws, because Dictionary.TryGetValue rejects null.
        /// </summary>
        public static string GetCustomStatLabel(string key)
        {
            lock (_syncLock)
            {
                // Labels exist only for custom stats of the last previewed card, since
                // CalculateDeltas clears this map at the start of each call.
                if (_customPreviewLabels.TryGetValue(key, out var val))
                    return val;
            }
            // Fallback
            if (key.StartsWith("Custom_"))
                return key.Substring(7);
            // Example: with no stored label, "Custom_Armor" loses its seven prefix characters and
            // gives "Armor", while "Health" comes back as is.
            return key;
        }

        /// <summary>Cached fields on ApplyCardStats for Gun/Block/PlayerStats. Resolved once at class init.</summary>
        private static readonly FieldInfo _applyGunField = typeof(ApplyCardStats).GetField("myGunStats", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// GetField returns null when a field of that name does not exist, so each Resolve method
        /// checks for null before reading through these.
        /// </summary>
        private static readonly FieldInfo _applyStatsField = typeof(ApplyCardStats).GetField("myPlayerStats", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo _applyBlockField = typeof(ApplyCardStats).GetField("myBlock", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Resolve which Gun component a card would apply, covering mod cards
        /// that keep or copy their Gun into a child or secondary component.
        /// </summary>
        public static Gun ResolveCardGun(CardInfo card)
        {
            // Lookup order: the card and its children, then card.sourceCard, then the card that
            // CardChoice maps it to, then the ApplyCardStats field; the first Gun found wins.
            if (card == null) return null;
            // 1. Direct on the card's own GameObject
            Gun g = card.GetComponent<Gun>() ?? card.GetComponentInChildren<Gun>(true);
            // The 'true' argument to GetComponentInChildren also searches inactive children.
            if (g != null) return g;
            // 2a. On the original source card (for wrapped cards where card.sourceCard
            //     is set to the real card)
            if (card.sourceCard != null && card.sourceCard != card)
            {
                // The sourceCard != card test above skips a card whose sourceCard points back to
                // itself, which step 1 has already searched.
                g = card.sourceCard.GetComponent<Gun>() ?? card.sourceCard.GetComponentInChildren<Gun>(true);
                if (g != null) return g;
            }
            // 2b. Wrapper card--ask CardChoice.GetSourceCard for the
            //     underlying card.
            try
            {
                // Any exception in this lookup, for example from GetSourceCard, is swallowed by
                // the empty catch so the search goes on to step 3.
                CardChoice cc = CardChoice.instance;
                if (cc != null)
                {
                    CardInfo source = cc.GetSourceCard(card);
                    // A source equal to the card or to card.sourceCard was already searched, so
                    // only a third, distinct card is checked here.
                    if (source != null && source != card && source != card.sourceCard)
                    {
                        g = source.GetComponent<Gun>() ?? source.GetComponentInChildren<Gun>(true);
                        if (g != null) return g;
                    }
                }
            }
            catch { }
            // 3. Pull from ApplyCardStats if it is present on the card.
            ApplyCardStats apply = card.GetComponent<ApplyCardStats>() ?? card.GetComponentInChildren<ApplyCardStats>(true);
            // At this point g is still null, since every earlier hit has already returned.
            if (apply != null)
            {
                // The private myGunStats field is read through reflection; a failed read leaves g
                // null and falls to the component search below.
                if (_applyGunField != null)
                {
                    try { g = _applyGunField.GetValue(apply) as Gun; } catch { }
                }
                // Last resort: search the ApplyCardStats object and its inactive children; null is
                // returned when nothing is found.
                if (g == null)
                    g = apply.GetComponent<Gun>() ?? apply.GetComponentInChildren<Gun>(true);
            }
            // Null here means the card carries no Gun, and CalculateDeltas then skips the gun math
            // and the flag-type gun stats.
            return g;
        }

        /// <summary>
        /// Resolve which CharacterStatModifiers component a card would apply.
        /// </summary>
        public static CharacterStatModifiers ResolveCardStats(CardInfo card)
        {
            // Same four-step search as ResolveCardGun, here for CharacterStatModifiers, with
            // myPlayerStats as the reflected field.
            if (card == null) return null;
            // 1. Direct on the card's own GameObject
            CharacterStatModifiers s = card.GetComponent<CharacterStatModifiers>() ?? card.GetComponentInChildren<CharacterStatModifiers>(true);
            if (s != null) return s;
            // 2a. On original source card (wrapper path)
            if (card.sourceCard != null && card.sourceCard != card)
            {
                s = card.sourceCard.GetComponent<CharacterStatModifiers>() ?? card.sourceCard.GetComponentInChildren<CharacterStatModifiers>(true);
                if (s != null) return s;
            }
            // 2b. Wrapper card--resolve via CardChoice.GetSourceCard.
            try
            {
                CardChoice cc = CardChoice.instance;
                if (cc != null)
                {
                    CardInfo source = cc.GetSourceCard(card);
                    // Skips cards already searched, so GetSourceCard only adds a search when it
                    // maps to a third card.
                    if (source != null && source != card && source != card.sourceCard)
                    {
                        s = source.GetComponent<CharacterStatModifiers>() ?? source.GetComponentInChildren<CharacterStatModifiers>(true);
                        if (s != null) return s;
                    }
                }
            }
            catch { }
            // 3. Pull from ApplyCardStats if present on the card.
            ApplyCardStats apply = card.GetComponent<ApplyCardStats>() ?? card.GetComponentInChildren<ApplyCardStats>(true);
            if (apply != null)
            {
                if (_applyStatsField != null)
                {
                    // A failed reflection read is swallowed and leaves s null, so the component
                    // search on the ApplyCardStats object runs next.
                    try { s = _applyStatsField.GetValue(apply) as CharacterStatModifiers; } catch { }
                }
                if (s == null)
                    s = apply.GetComponent<CharacterStatModifiers>() ?? apply.GetComponentInChildren<CharacterStatModifiers>(true);
            }
            // Null means CalculateDeltas applies no player-stat changes such as health, speed,
            // jumps or life steal.
            return s;
        }

        /// <summary>
        /// Resolve which Block component a card would apply.
        /// </summary>
        public static Block ResolveCardBlock(CardInfo card)
        {
            // Same four-step search as ResolveCardGun, here for Block, with myBlock as the
            // reflected field.
            if (card == null) return null;
            // 1. Direct on the card's own GameObject
            Block b = card.GetComponent<Block>() ?? card.GetComponentInChildren<Block>(true);
            if (b != null) return b;
            // 2a. On original source card (wrapper path)
            if (card.sourceCard != null && card.sourceCard != card)
            {
                b = card.sourceCard.GetComponent<Block>() ?? card.sourceCard.GetComponentInChildren<Block>(true);
                if (b != null) return b;
            }
            // 2b. Wrapper card--resolve via CardChoice.GetSourceCard.
            try
            {
                CardChoice cc = CardChoice.instance;
                if (cc != null)
                {
                    CardInfo source = cc.GetSourceCard(card);
                    // The card itself and card.sourceCard were searched above, so only a distinct
                    // third card is looked at.
                    if (source != null && source != card && source != card.sourceCard)
                    {
                        b = source.GetComponent<Block>() ?? source.GetComponentInChildren<Block>(true);
                        if (b != null) return b;
                    }
                }
            }
            catch { }
            // 3. Pull from ApplyCardStats if present on the card.
            ApplyCardStats apply = card.GetComponent<ApplyCardStats>() ?? card.GetComponentInChildren<ApplyCardStats>(true);
            if (apply != null)
            {
                if (_applyBlockField != null)
                {
                    // A failed reflection read is swallowed; b stays null and the component search
                    // below runs.
                    try { b = _applyBlockField.GetValue(apply) as Block; } catch { }
                }
                if (b == null)
                    b = apply.GetComponent<Block>() ?? apply.GetComponentInChildren<Block>(true);
            }
            // Null means no block changes and no BlockForce entry in the deltas.
            return b;
        }

        /// <summary>
        /// Calculate stat deltas for a single card on a given player.
        /// Manual capture/restore: stat math happens directly on the player's components,
        /// and the final restore step writes the captured values back.
        /// </summary>
        public static Dictionary<string, float> CalculateDeltas(Player player, CardInfo card)
        {
            // Returned even on bad input or error; an empty map means no change was found or the
            // input was unusable.
            var deltas = new Dictionary<string, float>();

            // A null player, player data or card gives an empty result and leaves the custom badge
            // and label maps from the previous call untouched.
            if (player == null || player.data == null || card == null)
                return deltas;

            // Resolve the same way card application does so preview/description
            // cannot show one generated card while applying another.
            card = ModIntegrations.ResolveEffectiveCard(card) ?? card;
            // The maps are cleared before any work, so a card with no custom stats leaves no stale
            // badges from the previous card.
            lock (_syncLock)
            {
                _customPreviewBadges.Clear();
                _customPreviewLabels.Clear();
            }

            // Declared outside the try so the catch block can also write the originals back.
            PlayerStatRawBackup rawBackup = null;
            try
            {
                // === CAPTURE ORIGINALS ===
                CharacterData d = player.data;
                // Each "orig" value below uses the same formula as its "mod" twin further down;
                // the fallbacks (100 HP, 4 block cooldown, 3 ammo and others) apply when a
                // component is missing, and since both sides then fall back the same way, the
                // delta is zero.
                Gun origGun = d.weaponHandler != null ? d.weaponHandler.gun : null;
                GunAmmo origAmmo = PlayerStatsReader.ResolveAmmo(origGun, player);
                Block origBlock = d.block;
                CharacterStatModifiers origStats = d.stats;
                HealthHandler origHealth = d.healthHandler;

                // Derived snapshot values (what HUD labels show)
                float origMaxHP = d.maxHealth > 0f ? d.maxHealth : 100f;
                float origRegen = origHealth != null ? origHealth.regeneration : origStats != null ? origStats.regen : 0f;
                float origBlockCD = origBlock != null ? origBlock.Cooldown() : 4f;
                int origBlockCount = origBlock != null ? 1 + origBlock.additionalBlocks : 1;
                float origLifeSteal = origStats != null ? origStats.lifeSteal : 0f;
                int origRespawns = origStats != null ? origStats.respawns : 0;
                float origDmg = PlayerStatsReader.ComputeDamage(origGun);
                float origAtkRate = origGun != null ? origGun.attackSpeed * origGun.attackSpeedMultiplier : 0.3f;
                int origAmmoCap = origAmmo != null ? origAmmo.maxAmmo : 3;
                float origReload = origAmmo != null ? (origAmmo.reloadTime + origAmmo.reloadTimeAdd) * origAmmo.reloadTimeMultiplier : 1.5f;
                int origProjCount = origGun != null ? origGun.numberOfProjectiles : 1;
                int origBounces = origGun != null ? origGun.reflects + origGun.smartBounce + origGun.randomBounces : 0;
                int origBursts = origGun != null ? origGun.bursts : 0;
                float origBulletSpd = origGun != null ? origGun.projectileSpeed * origGun.projectielSimulatonSpeed : 1f;
                float origRange = origGun != null ? origGun.destroyBulletAfter : 2f;
                float origKnockback = origGun != null ? origGun.knockback : 1f;
                float origSlow = origGun != null ? origGun.slow : 0f;
                float origMoveSpd = origStats != null ? origStats.movementSpeed : 1f;
                float origJumpForce = origStats != null ? origStats.jump : 1f;
                int origJumps = d.jumps;
                float origSize = origStats != null ? origStats.sizeMultiplier : 1f;

                // The capture must come after the orig reads and before any writes below, so Apply
                // can return every touched field to its pre-preview value.
                rawBackup = PlayerStatRawBackup.Capture(player);

                // === APPLY CARD MODIFIERS (manual replication of ApplyCardStats' effects) ===
                Gun cardGun = ResolveCardGun(card);
                // From here on the player's real components are changed in place until
                // rawBackup.Apply runs; the three Resolve calls return card components, never the
                // player's.
                CharacterStatModifiers cardStats = ResolveCardStats(card);
                Block cardBlock = ResolveCardBlock(card);

                // Gun changes need both a card gun and a player gun; the player's own Gun object
                // receives the card's values through CopyGunStats.
                if (cardGun != null && origGun != null)
                {
                    ApplyCardStats.CopyGunStats(cardGun, origGun);
                    if (origAmmo != null)
                    {
                        // Example: maxAmmo 3 with card ammo +2 becomes 5; the clamp keeps the
                        // result between 1 and 90, so a -5 card on 3 ammo reads 1 and gives an
                        // Ammo delta of -2.
                        origAmmo.maxAmmo += cardGun.ammo;
                        origAmmo.maxAmmo = Mathf.Clamp(origAmmo.maxAmmo, 1, 90);
                        if (cardGun.reloadTime != 0f)
                            origAmmo.reloadTimeMultiplier *= cardGun.reloadTime;
                        origAmmo.reloadTimeAdd += cardGun.reloadTimeAdd;
                    }
                    // Projectile visual swap also copies
                    if (cardGun.projectiles != null && cardGun.projectiles.Length > 0 &&
                        origGun.projectiles != null && origGun.projectiles.Length > 0)
                    {
                        // Only the first projectile's spawn object is swapped, and only when both
                        // arrays are non-empty.
                        origGun.projectiles[0].objectToSpawn = cardGun.projectiles[0].objectToSpawn;
                    }
                }

                if (cardStats != null && origStats != null)
                {
                    // Multiplier stats use 0 as "no change"; multiplying by 0 would zero the
                    // player's value, so those are skipped.
                    if (cardStats.sizeMultiplier != 0f) origStats.sizeMultiplier *= cardStats.sizeMultiplier;
                    if (cardStats.health != 0f)
                    {
                        // Example: cardStats.health 1.5 on 100 max HP gives 150, and after the 0.1
                        // threshold the Health delta is 50; current health is scaled alongside.
                        d.maxHealth *= cardStats.health;
                        d.health *= cardStats.health;
                    }
                    if (cardStats.movementSpeed != 0f) origStats.movementSpeed *= cardStats.movementSpeed;
                    if (cardStats.jump != 0f) origStats.jump *= cardStats.jump;
                    // Jumps, life steal, respawns and regen are additive, so a 0 on the card
                    // changes nothing and needs no check.
                    d.jumps += cardStats.numberOfJumps;
                    origStats.lifeSteal += cardStats.lifeSteal;
                    origStats.respawns += cardStats.respawns;
                    // Regen goes onto HealthHandler.regeneration, which is the field the mod read
                    // prefers over stats.regen.
                    if (origHealth != null) origHealth.regeneration += cardStats.regen;
                }

                if (cardBlock != null && origBlock != null)
                {
                    // Block count, cooldown add and forces add up, while cdMultiplier multiplies
                    // and skips 0; Cooldown() below turns these into the seconds compared.
                    origBlock.additionalBlocks += cardBlock.additionalBlocks;
                    origBlock.cdAdd += cardBlock.cdAdd;
                    if (cardBlock.cdMultiplier != 0f) origBlock.cdMultiplier *= cardBlock.cdMultiplier;
                    origBlock.forceToAdd += cardBlock.forceToAdd;
                    origBlock.forceToAddUp += cardBlock.forceToAddUp;
                }

                // === READ MODIFIED VALUES (same sources HUD uses) ===
                float modMaxHP = d.maxHealth;
                // These reads happen while the card's values are still applied, so they must stay
                // before the restore step.
                float modRegen = origHealth != null ? origHealth.regeneration : origStats != null ? origStats.regen : 0f;
                float modBlockCD = origBlock != null ? origBlock.Cooldown() : 4f;
                int modBlockCount = origBlock != null ? 1 + origBlock.additionalBlocks : 1;
                float modLifeSteal = origStats != null ? origStats.lifeSteal : 0f;
                int modRespawns = origStats != null ? origStats.respawns : 0;
                float modDmg = PlayerStatsReader.ComputeDamage(origGun);
                float modAtkRate = origGun != null ? origGun.attackSpeed * origGun.attackSpeedMultiplier : 0.3f;
                int modAmmoCap = origAmmo != null ? origAmmo.maxAmmo : 3;
                float modReload = origAmmo != null ? (origAmmo.reloadTime + origAmmo.reloadTimeAdd) * origAmmo.reloadTimeMultiplier : 1.5f;
                int modProjCount = origGun != null ? origGun.numberOfProjectiles : 1;
                int modBounces = origGun != null ? origGun.reflects + origGun.smartBounce + origGun.randomBounces : 0;
                int modBursts = origGun != null ? origGun.bursts : 0;
                float modBulletSpd = origGun != null ? origGun.projectileSpeed * origGun.projectielSimulatonSpeed : 1f;
                float modRange = origGun != null ? origGun.destroyBulletAfter : 2f;
                float modKnockback = origGun != null ? origGun.knockback : 1f;
                float modSlow = origGun != null ? origGun.slow : 0f;
                float modMoveSpd = origStats != null ? origStats.movementSpeed : 1f;
                float modJumpForce = origStats != null ? origStats.jump : 1f;
                int modJumps = d.jumps;
                float modSize = origStats != null ? origStats.sizeMultiplier : 1f;

                // === RESTORE ORIGINAL values (direct field writes) ===
                rawBackup?.Apply(player);

                // === COMPUTE DELTAS ===
                // The delta sign is the value direction:
                // positive delta => increase, negative => decrease.
                float dHP = modMaxHP - origMaxHP;
                // Each float stat has a small threshold so float noise from the apply and restore
                // steps is not reported; whole-number stats must differ by at least 1.
                if (Math.Abs(dHP) > 0.1f) deltas["Health"] = dHP;
                float dRegen = modRegen - origRegen;
                if (Math.Abs(dRegen) > 0.01f) deltas["Regen"] = dRegen;
                float dBlockCD = modBlockCD - origBlockCD;
                // BlockCD is in seconds; a negative delta is a shorter cooldown, which callers
                // color as good by passing lowerIsBetter.
                if (Math.Abs(dBlockCD) > 0.005f) deltas["BlockCD"] = dBlockCD;
                int dBlocks = modBlockCount - origBlockCount;
                if (dBlocks != 0) deltas["BlockCount"] = dBlocks;
                float dSteal = modLifeSteal - origLifeSteal;
                if (Math.Abs(dSteal) > 0.005f) deltas["LifeSteal"] = dSteal;
                int dRespawns = modRespawns - origRespawns;
                if (dRespawns != 0) deltas["Respawns"] = dRespawns;
                float dmg = modDmg - origDmg;
                // Damage comes from PlayerStatsReader.ComputeDamage on the same gun before and
                // after, so whatever that method includes shows up in the delta.
                if (Math.Abs(dmg) > 0.05f) deltas["Damage"] = dmg;
                float atkRate = modAtkRate - origAtkRate;
                if (Math.Abs(atkRate) > 0.005f) deltas["AttackSPD"] = atkRate;
                int ammo = modAmmoCap - origAmmoCap;
                if (ammo != 0) deltas["Ammo"] = ammo;
                float reload = modReload - origReload;
                if (Math.Abs(reload) > 0.01f) deltas["Reload"] = reload;
                int projs = modProjCount - origProjCount;
                if (projs != 0) deltas["Projectiles"] = projs;
                int bounces = modBounces - origBounces;
                if (bounces != 0) deltas["Bounces"] = bounces;
                int bursts = modBursts - origBursts;
                if (bursts != 0) deltas["Bursts"] = bursts;
                float bSpd = modBulletSpd - origBulletSpd;
                // Bullet speed is projectileSpeed times projectielSimulatonSpeed, so a card that
                // changes either factor shows here; 1 * 1.2 against 1 gives 0.2, shown as +20%.
                if (Math.Abs(bSpd) > 0.01f) deltas["BulletSPD"] = bSpd;
                float range = modRange - origRange;
                if (Math.Abs(range) > 0.05f) deltas["Range"] = range;
                float knockback = modKnockback - origKnockback;
                if (Math.Abs(knockback) > 0.01f) deltas["Knockback"] = knockback;
                float slow = modSlow - origSlow;
                if (Math.Abs(slow) > 0.005f) deltas["Slow"] = slow;
                float moveSpd = modMoveSpd - origMoveSpd;
                // MoveSPD, JumpForce, Size and Slow stay as fractions; FormatDeltaBadge multiplies
                // them by 100 for display.
                if (Math.Abs(moveSpd) > 0.005f) deltas["MoveSPD"] = moveSpd;
                float jumpForce = modJumpForce - origJumpForce;
                if (Math.Abs(jumpForce) > 0.005f) deltas["JumpForce"] = jumpForce;
                int jumps = modJumps - origJumps;
                if (jumps != 0) deltas["Jumps"] = jumps;
                float size = modSize - origSize;
                if (Math.Abs(size) > 0.005f) deltas["Size"] = size;

                // === FLAG-TYPE GUN STATS ===
                // These aren't in the HUD label pool but matter for tooltips/click cards.
                if (cardGun != null)
                {
                    // These entries hold the card gun's own values, not a before/after difference,
                    // so they appear even when the player's gun is already at the same value.
                    if (Math.Abs(cardGun.projectileSize) > 0.001f)
                        deltas["ProjectileSize"] = cardGun.projectileSize;
                    if (cardGun.bulletPortal > 0)
                        deltas["BulletPortal"] = cardGun.bulletPortal;
                    if (cardGun.unblockable)
                        deltas["Unblockable"] = 1f;
                    if (cardGun.ignoreWalls)
                        deltas["IgnoreWalls"] = 1f;
                    if (Math.Abs(cardGun.evenSpread) > 0.01f)
                        deltas["EvenSpread"] = cardGun.evenSpread;
                    // GunCharge is stored as the multiplier minus 1: a 1.5 multiplier gives 0.5,
                    // shown as "+0.50x"; useCharge alone with a 1.0 multiplier stores 0.
                    if (cardGun.useCharge || Math.Abs(cardGun.chargeDamageMultiplier - 1f) > 0.01f)
                        deltas["GunCharge"] = cardGun.chargeDamageMultiplier - 1f;
                }

                // BlockForce is the length of the (forceToAdd, forceToAddUp) vector; 3 and 4 give
                // 5, and its sign is never negative.
                if (cardBlock != null)
                {
                    if (Math.Abs(cardBlock.forceToAdd) > 0.01f || Math.Abs(cardBlock.forceToAddUp) > 0.01f)
                        deltas["BlockForce"] = Mathf.Sqrt(cardBlock.forceToAdd * cardBlock.forceToAdd + cardBlock.forceToAddUp * cardBlock.forceToAddUp);
                }

                // === NEW & MODDED CUSTOM STATS ===
                // Evaluate directly from CardInfo.cardStats, which also covers
                // mod cards that didn't touch vanilla components.
                if (card.cardStats != null && card.cardStats.Length > 0)
                {
                    // The card's text stat lines are read here; vanilla names only fill a key the
                    // component math left empty, while custom names always write their own key.
                    foreach (var stat in card.cardStats)
                    {
                        if (stat != null && !string.IsNullOrEmpty(stat.stat))
                        {
                            string statName = stat.stat.Trim();
                            string amountStr = stat.amount != null ? stat.amount.Trim() : "";

                            if (ModIntegrations.IsVanillaStatName(statName))
                            {
                                // Matching is on lowercase substrings, so "Block Cooldown", "block
                                // cd" and "Block Recharge" all land in the first branch.
                                string sLower = statName.ToLowerInvariant();
                                // The match order matters: a name containing both "block" and
                                // "damage" is treated as block cooldown, and a bullet line that
                                // names speed or slow is read as that stat, not as Projectiles.
                                if (sLower.Contains("block") && (sLower.Contains("cooldown") || sLower.Contains("cd") || sLower.Contains("recharge")))
                                {
                                    // The ContainsKey check means a real component delta always
                                    // wins over the card's text; only the first matching text line
                                    // fills the key.
                                    if (!deltas.ContainsKey("BlockCD") && CustomStatAccumulator.TryParseAmount(amountStr, out float val, out string pfx))
                                    {
                                        // A "%" amount is scaled by the base cooldown: 25 on a 4
                                        // second cooldown gives 1.0 second; other prefixes use the
                                        // number as seconds.
                                        if (pfx == "%") deltas["BlockCD"] = origBlockCD * (val / 100f);
                                        else deltas["BlockCD"] = val;
                                    }
                                }
                                else if (sLower.Contains("damage") || sLower.Contains("dmg"))
                                {
                                    if (!deltas.ContainsKey("Damage") && CustomStatAccumulator.TryParseAmount(amountStr, out float val, out string pfx))
                                    {
                                        // Example: "%" with value 50 on 20 damage gives a Damage
                                        // delta of 10.
                                        if (pfx == "%") deltas["Damage"] = origDmg * (val / 100f);
                                        else deltas["Damage"] = val;
                                    }
                                }
                                else if (sLower.Contains("attack") || sLower.Contains("atk") || sLower.Contains("fire rate"))
                                {
                                    if (!deltas.ContainsKey("AttackSPD") && CustomStatAccumulator.TryParseAmount(amountStr, out float val, out string pfx))
                                    {
                                        // The sign is flipped, so a positive attack amount gives a
                                        // negative AttackSPD delta; 25 "%" on 0.3 gives -0.075.
                                        if (pfx == "%") deltas["AttackSPD"] = -origAtkRate * (val / 100f);
                                        else deltas["AttackSPD"] = -val;
                                    }
                                }
                                else if (sLower.Contains("reload"))
                                {
                                    if (!deltas.ContainsKey("Reload") && CustomStatAccumulator.TryParseAmount(amountStr, out float val, out string pfx))
                                    {
                                        // Reload keeps the text's sign: 20 "%" on a 1.5 second
                                        // reload gives +0.3 seconds.
                                        if (pfx == "%") deltas["Reload"] = origReload * (val / 100f);
                                        else deltas["Reload"] = val;
                                    }
                                }
                                else if (sLower.Contains("ammo"))
                                {
                                    if (!deltas.ContainsKey("Ammo") && CustomStatAccumulator.TryParseAmount(amountStr, out float val, out string pfx))
                                    {
                                        // Ammo takes the parsed number as a count, whatever the
                                        // prefix.
                                        deltas["Ammo"] = val;
                                    }
                                }
                                else if (sLower.Contains("movement") || sLower.Contains("move") || sLower == "speed")
                                {
                                    if (!deltas.ContainsKey("MoveSPD") && CustomStatAccumulator.TryParseAmount(amountStr, out float val, out string pfx))
                                    {
                                        // A "%" amount becomes a fraction (10 gives 0.1) so it
                                        // matches the MoveSPD values from the component math; a
                                        // plain number is stored as is.
                                        deltas["MoveSPD"] = pfx == "%" ? val / 100f : val;
                                    }
                                }
                                else if (sLower.Contains("health") || sLower == "hp" || sLower == "max hp")
                                {
                                    // "Health regen" is regeneration per second, not max health.
                                    string key = sLower.Contains("regen") ? "Regen" : "Health";
                                    // Only Health is scaled by the base max HP for "%", for
                                    // example 25 on 100 HP gives 25; a Regen amount is stored as
                                    // parsed.
                                    if (!deltas.ContainsKey(key) && CustomStatAccumulator.TryParseAmount(amountStr, out float val, out string pfx))
                                    {
                                        deltas[key] = pfx == "%" && key == "Health" ? origMaxHP * (val / 100f) : val;
                                    }
                                }
                                else if (sLower.Contains("bounce") || sLower.Contains("reflect"))
                                {
                                    if (!deltas.ContainsKey("Bounces") && CustomStatAccumulator.TryParseAmount(amountStr, out float val, out string pfx))
                                    {
                                        // Bounces takes the parsed number as a count, whatever the
                                        // prefix.
                                        deltas["Bounces"] = val;
                                    }
                                }
                                else if (sLower.Contains("bullet") || sLower.Contains("projectile"))
                                {
                                    // Speed and slow stay fractions, as move speed does.
                                    string key = sLower.Contains("speed") || sLower.Contains("spd") ? "BulletSPD" : sLower.Contains("slow") ? "Slow" : "Projectiles";
                                    // Projectiles ignores "%", while BulletSPD and Slow turn 30
                                    // "%" into 0.3.
                                    if (!deltas.ContainsKey(key) && CustomStatAccumulator.TryParseAmount(amountStr, out float val, out string pfx))
                                    {
                                        deltas[key] = key != "Projectiles" && pfx == "%" ? val / 100f : val;
                                    }
                                }
                            }
                            else
                            {
                                // Any stat the integration does not call vanilla becomes its own
                                // "Custom_" key; a later line with the same name overwrites the
                                // earlier value and badge.
                                string deltaKey = "Custom_" + statName;
                                // An amount that is missing or cannot be parsed counts as 1 (or
                                // -1 for a negative stat), so the stat still appears in the deltas.
                                float val = stat.positive ? 1f : -1f;
                                // On a successful parse the parsed number replaces the ±1 default;
                                // the prefix result is discarded here.
                                if (CustomStatAccumulator.TryParseAmount(amountStr, out float parsed, out _))
                                {
                                    val = parsed;
                                }
                                // The delta value carries the card's real direction
                                // (positive increase OR negative decrease) and is never
                                // sign-stripped, so a card's own trade-offs stay visible.
                                deltas[deltaKey] = val;

                                // Accumulate formatted custom preview label with signed badge (colored based on sign)
                                string color = stat.positive ? "#22C55E" : "#EF4444";
                                // The badge shows the card's own amount text, or "+1"/"-1" when
                                // that text is empty; its color follows stat.positive, not the
                                // parsed sign.
                                string displayAmount = !string.IsNullOrEmpty(amountStr) ? amountStr : (stat.positive ? "+1" : "-1");
                                // A plus sign is added only when the value is positive and the
                                // text has no sign; text that failed to parse on a positive stat
                                // still gets "+" because its value defaults to 1.
                                if (!displayAmount.StartsWith("+") && !displayAmount.StartsWith("-") && val > 0)
                                {
                                    displayAmount = "+" + displayAmount;
                                }
                                // Example: amount "3" on a positive stat gives "
                                // <color=#22C55E><b>(+3)</b></color>".
                                string badgeHtml = " <color=" + color + "><b>(" + displayAmount + ")</b></color>";

                                lock (_syncLock)
                                {
                                    _customPreviewBadges[deltaKey] = badgeHtml;
                                    _customPreviewLabels[deltaKey] = statName;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An exception inside the try still writes the captured values back, so the player
                // never keeps partially applied card stats; the deltas gathered up to that point
                // are still returned.
                rawBackup?.Apply(player);
                // Only the exception message is logged; the caller gets whatever deltas were
                // filled before the failure.
                Debug.LogWarning("[ModernStatsHUD] Error calculating card preview: " + e.Message);
            }

            return deltas;
        }

        /// <summary>
        /// Format a delta value for display, returning the best badge string for the given stat.
        /// If delta is ~0, returns empty string (no change).
        /// lowerIsBetter: if true, a negative delta is colored as beneficial (CD labels).
        /// </summary>
        public static string FormatDeltaBadge(string statKey, float delta, bool lowerIsBetter)
        {
            // Custom keys return the stored badge text whatever the delta is; a custom key without
            // a stored badge falls through to the generic formatting below.
            if (statKey.StartsWith("Custom_"))
            {
                lock (_syncLock)
                {
                    if (_customPreviewBadges.TryGetValue(statKey, out var badge))
                        return badge;
                }
            }

            // Deltas under 0.001 in size give an empty string, so zero-valued entries such as a
            // GunCharge of 0 show no badge.
            if (Math.Abs(delta) < 0.001f) return "";

            bool increased = delta > 0f;
            // With lowerIsBetter a decrease is green and an increase red; without it the reverse.
            string color = (lowerIsBetter ? !increased : increased) ? "#22C55E" : "#EF4444"; // green/red
            // Only positive values get an explicit "+"; negative values already carry "-" from
            // number formatting.
            string sign = increased ? "+" : "";

            string display;
            switch (statKey)
            {
                case "Health":
                    // Whole numbers with rounding: 49.6 shows as "+50".
                    display = string.Format("{0}{1:F0}", sign, delta);
                    break;
                case "Damage":
                    display = string.Format("{0}{1:F1}", sign, delta);
                    break;
                case "Reload":
                case "AttackSPD":
                case "BlockCD":
                    // Seconds with two decimals: a Reload delta of -0.25 shows "-0.25s", green
                    // when lowerIsBetter is true.
                    display = string.Format("{0}{1:F2}s", sign, delta);
                    break;
                case "JumpForce":
                case "LifeSteal":
                case "BulletSPD":
                case "Knockback":
                case "MoveSPD":
                case "Size":
                case "Slow":
                    // Fraction stats are shown as percents: a MoveSPD delta of 0.1 shows "+10%".
                    display = string.Format("{0}{1:F0}%", sign, delta * 100f);
                    break;
                case "Regen":
                    display = string.Format("{0}{1:F1}/s", sign, delta);
                    break;
                case "Bursts":
                case "Bounces":
                case "Ammo":
                case "Jumps":
                case "Projectiles":
                case "BlockCount":
                case "Respawns":
                case "BulletPortal":
                    // Count stats round to whole numbers, so a text-parsed 2.4 shows "+2".
                    display = string.Format("{0}{1:F0}", sign, delta);
                    break;
                case "GunCharge":
                case "ProjectileSize":
                    display = string.Format("{0}{1:F2}x", sign, delta);
                    break;
                case "EvenSpread":
                    display = string.Format("{0}{1:F1} deg", sign, delta);
                    break;
                case "BlockForce":
                    display = string.Format("{0}{1:F1}", sign, delta);
                    break;
                case "Unblockable":
                case "IgnoreWalls":
                    // Flag stats always read "+ON"; they are stored as 1 and only when set.
                    display = "+ON";
                    break;
                default:
                    // Keys not listed, including custom keys with no stored badge, use two
                    // decimals, for example "+1.50".
                    display = string.Format("{0}{1:F2}", sign, delta);
                    break;
            }

            // The result starts with a space so callers can append it straight after a label.
            return " <color=" + color + "><b>(" + display + ")</b></color>";
        }
    }
}
