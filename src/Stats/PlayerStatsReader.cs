/*
 * Reads a player's character, block, gun and ammo state and turns it into a list of StatEntry rows
 * for display. ReadAllStats walks vitality, weapon and mobility values in a fixed order and uses
 * fixed defaults wherever a component is missing. Some rows are added only when their value leaves
 * a neutral range. The helper methods supply the harder values: ResolveAmmo finds the GunAmmo
 * component, GetCurrentAmmo and GetReloadCounter read its fields through reflection that is looked
 * up once, and ComputeDamage derives per-bullet damage. Before it is returned, the list is passed
 * to ModIntegrations.CollectModdedStats.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace ModernStatsHUD.Stats
{
    public static class PlayerStatsReader
    {
        // Cached reflection fields for private GunAmmo member
        private static readonly FieldInfo _curAmmoField = typeof(GunAmmo).GetField("currentAmmo", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
        /// <summary>
        /// Both lookups run once, when the class is first used; a field is null if GunAmmo has no
        /// member of that name, and the getters then return their fallbacks.
        /// </summary>
        private static readonly FieldInfo _reloadCounterField = typeof(GunAmmo).GetField("reloadCounter", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

        /// <summary>
        /// Gets GunAmmo.currentAmmo via cached reflection. Pure read-only, no mutations.
        /// </summary>
        public static int GetCurrentAmmo(GunAmmo gunAmmo, int fallback)
        {
            // Returns the fallback when there is no component, the field is missing, or reading or
            // casting its value throws, so callers can pass the maximum ammo and still get a
            // usable count.
            if (gunAmmo == null) return fallback;
            if (_curAmmoField != null)
            {
                try { return (int)_curAmmoField.GetValue(gunAmmo); } catch { }
            }
            return fallback;
        }

        /// <summary>
        /// Gets GunAmmo.reloadCounter (0.0 to 1.0). Read-only.
        /// </summary>
        public static float GetReloadCounter(GunAmmo gunAmmo)
        {
            // Any missing component, missing field or failed read gives 0.
            if (gunAmmo == null) return 0f;
            if (_reloadCounterField != null)
            {
                try { return (float)_reloadCounterField.GetValue(gunAmmo); } catch { }
            }
            return 0f;
        }

        /// <summary>
        /// Resolves the active GunAmmo component from the gun's GameObject hierarchy.
        /// </summary>
        public static GunAmmo ResolveAmmo(Gun gun, Player player)
        {
            // The gun's own hierarchy is searched first, then the whole player hierarchy, so a
            // GunAmmo placed elsewhere under the player is still found.
            if (gun != null)
            {
                GunAmmo ga = gun.GetComponentInChildren<GunAmmo>();
                if (ga != null) return ga;
            }
            if (player != null)
            {
                GunAmmo playerAmmo = player.GetComponentInChildren<GunAmmo>();
                if (playerAmmo != null) return playerAmmo;
            }
            return null;
        }

        /// <summary>
        /// Computes effective per-bullet damage using the gun's straightforward pipeline:
        /// gun.damage * bulletDamageMultiplier * projectilePrefab.ProjectileHit.damage
        /// </summary>
        public static float ComputeDamage(Gun gun)
        {
            // 55 is returned when there is no gun, and it also replaces the projectile damage
            // below whenever that damage cannot be read.
            if (gun == null) return 55f;

            try
            {
                // Only the first projectile entry is consulted. Example: gun.damage 1,
                // bulletDamageMultiplier 1.5 and ProjectileHit damage 55 give 82.5.
                if (gun.projectiles != null && gun.projectiles.Length > 0 && gun.projectiles[0] != null)
                {
                    var projPrefab = gun.projectiles[0].objectToSpawn;
                    if (projPrefab != null)
                    {
                        var hit = projPrefab.GetComponent<ProjectileHit>();
                        if (hit != null)
                        {
                            return gun.damage * gun.bulletDamageMultiplier * hit.damage;
                        }
                    }
                }
            }
            catch { }

            // Reached when the projectile chain is incomplete or throws.
            return gun.damage * gun.bulletDamageMultiplier * 55f;
        }

        /// <summary>
        /// Returns an empty list for a null player or null character data. Otherwise rows are added
        /// in the order written below, and the list is then handed to the mod integration step.
        /// </summary>
        public static List<StatEntry> ReadAllStats(Player player)
        {
            var stats = new List<StatEntry>();
            if (player == null || player.data == null) return stats;

            CharacterData data = player.data;
            CharacterStatModifiers s = data.stats;
            Block block = data.block;
            Gun gun = data.weaponHandler != null ? data.weaponHandler.gun : null;
            GunAmmo ammo = ResolveAmmo(gun, player);
            HealthHandler health = data.healthHandler;

            // -----------------------------------------
            // VITALITY / SURVIVAL
            // -----------------------------------------
            float maxHp = data.maxHealth > 0f ? data.maxHealth : 100f;
            // Negative health is clamped to 0 for display, and a non-positive max health shows as
            // 100. NumericValue holds max health rather than current health, so the row counts as
            // modified only when max health differs from 100.
            float currHp = Mathf.Max(0f, data.health);
            stats.Add(new StatEntry(
                StatCategory.Vitality, "Health", "Health", "",
                string.Format("{0:F0}/{1:F0} HP", currHp, maxHp),
                maxHp, 100f, lowerIsBetter: false
            ));

            // The health handler's regeneration is preferred; the stat modifier's regen is used
            // only when there is no handler.
            float regen = health != null ? health.regeneration : (s != null ? s.regen : 0f);
            stats.Add(new StatEntry(
                StatCategory.Vitality, "Regen", "HP Regen", "",
                string.Format("{0:F1}/s", regen),
                regen, 0f, lowerIsBetter: false
            ));

            // Block.Cooldown() supplies the current cooldown; 4 seconds is used without a Block
            // and is also the baseline.
            float blockCd = block != null ? block.Cooldown() : 4f;
            stats.Add(new StatEntry(
                StatCategory.Vitality, "BlockCD", "Block CD", "",
                string.Format("{0:F2}s", blockCd),
                blockCd, 4f, lowerIsBetter: true
            ));

            // One base block plus any extra blocks, e.g. 2 additional blocks give 3.
            int blocksCount = block != null ? (1 + block.additionalBlocks) : 1;
            stats.Add(new StatEntry(
                StatCategory.Vitality, "BlockCount", "Blocks", "",
                string.Format("{0}", blocksCount),
                blocksCount, 1f, lowerIsBetter: false
            ));

            // --- Conditional Vitality Stats ---

            float lifeSteal = s != null ? s.lifeSteal : 0f;
            // Life steal is stored as a fraction and shown as a percentage, e.g. 0.25 shows "25%".
            // This row is added even at zero, unlike respawns and the decay buffer below.
            stats.Add(new StatEntry(
                StatCategory.Vitality, "LifeSteal", "Life Steal", "",
                string.Format("{0:F0}%", lifeSteal * 100f),
                lifeSteal, 0f, lowerIsBetter: false
            ));

            int respawns = s != null ? s.respawns : 0;
            if (respawns > 0)
            {
                stats.Add(new StatEntry(
                    StatCategory.Vitality, "Respawns", "Respawns", "",
                    string.Format("{0}", respawns),
                    respawns, 0f, lowerIsBetter: false
                ));
            }

            // The row is added only above 0.05 seconds, so near-zero values produce no entry.
            float dmgBuffer = s != null ? s.secondsToTakeDamageOver : 0f;
            if (dmgBuffer > 0.05f)
            {
                stats.Add(new StatEntry(
                    StatCategory.Vitality, "DmgBuffer", "Decay Buffer", "",
                    string.Format("{0:F1}s", dmgBuffer),
                    dmgBuffer, 0f, lowerIsBetter: false
                ));
            }

            // -----------------------------------------
            // OFFENSE / WEAPON
            // -----------------------------------------
            float dmg = ComputeDamage(gun);
            // The ratio against 55 is the displayed multiplier, e.g. 82.5 damage shows "82.5
            // (1.50x)".
            float dmgMult = dmg / 55f;
            stats.Add(new StatEntry(
                StatCategory.Weapon, "Damage", "Damage", "",
                string.Format("{0:F1} ({1:F2}x)", dmg, dmgMult),
                dmg, 55f, lowerIsBetter: false
            ));

            // Attack speed is the time between shots, e.g. 0.3 × 0.5 gives 0.15 s, and 1 / 0.15 ≈
            // 6.7 shots per second. A non-positive time yields 0 per second instead of dividing by
            // zero.
            float atkSpd = gun != null ? (gun.attackSpeed * gun.attackSpeedMultiplier) : 0.3f;
            float firePerSec = atkSpd > 0f ? (1f / atkSpd) : 0f;
            stats.Add(new StatEntry(
                StatCategory.Weapon, "AttackSPD", "Attack Rate", "",
                string.Format("{0:F2}s ({1:F1}/s)", atkSpd, firePerSec),
                atkSpd, 0.3f, lowerIsBetter: true
            ));

            // Maximum ammo comes from GunAmmo, else from gun.ammo, else 3. The current count falls
            // back to that maximum when reflection cannot read it, and NumericValue tracks the
            // maximum.
            int maxAmmo = ammo != null ? ammo.maxAmmo : (gun != null ? gun.ammo : 3);
            int currAmmo = GetCurrentAmmo(ammo, maxAmmo);
            stats.Add(new StatEntry(
                StatCategory.Weapon, "Ammo", "Ammo", "",
                string.Format("{0}/{1}", currAmmo, maxAmmo),
                maxAmmo, 3f, lowerIsBetter: false
            ));

            // Additive reload time is applied before the multiplier, e.g. (2 + 0.5) × 0.8 = 2.0 s.
            float reload = ammo != null ? ((ammo.reloadTime + ammo.reloadTimeAdd) * ammo.reloadTimeMultiplier) : 1.5f;
            stats.Add(new StatEntry(
                StatCategory.Weapon, "Reload", "Reload", "",
                string.Format("{0:F2}s", reload),
                reload, 1.5f, lowerIsBetter: true
            ));

            int projs = gun != null ? gun.numberOfProjectiles : 1;
            stats.Add(new StatEntry(
                StatCategory.Weapon, "Projectiles", "Bullets", "",
                string.Format("{0}", projs),
                projs, 1f, lowerIsBetter: false
            ));

            // --- Conditional Weapon Stats ---

            int bursts = gun != null ? gun.bursts : 0;
            // The row appears only when the gun fires bursts.
            if (bursts > 0)
            {
                stats.Add(new StatEntry(
                    StatCategory.Weapon, "Bursts", "Bursts", "",
                    string.Format("{0}", bursts),
                    bursts, 0f, lowerIsBetter: false
                ));
            }

            // All three bounce kinds are summed into one count.
            int bounces = gun != null ? (gun.reflects + gun.smartBounce + gun.randomBounces) : 0;
            stats.Add(new StatEntry(
                StatCategory.Weapon, "Bounces", "Bounces", "",
                string.Format("{0}", bounces),
                bounces, 0f, lowerIsBetter: false
            ));

            // Both speed factors multiply into a single bullet speed multiplier.
            float projSpd = gun != null ? (gun.projectileSpeed * gun.projectielSimulatonSpeed) : 1f;
            stats.Add(new StatEntry(
                StatCategory.Weapon, "BulletSPD", "Bullet SPD", "",
                string.Format("{0:F2}x", projSpd),
                projSpd, 1f, lowerIsBetter: false
            ));

            // Range is expressed as the bullet's lifetime in seconds, taken from
            // destroyBulletAfter.
            float range = gun != null ? gun.destroyBulletAfter : 2f;
            stats.Add(new StatEntry(
                StatCategory.Weapon, "Range", "Range", "",
                string.Format("{0:F1}s", range),
                range, 2f, lowerIsBetter: false
            ));

            float kb = gun != null ? gun.knockback : 1f;
            // The row appears only when knockback differs from 1 by more than 0.05, so 1.04 is
            // hidden and 1.1 is shown.
            if (Math.Abs(kb - 1f) > 0.05f)
            {
                stats.Add(new StatEntry(
                    StatCategory.Weapon, "Knockback", "Knockback", "",
                    string.Format("{0:F2}x", kb),
                    kb, 1f, lowerIsBetter: false
                ));
            }

            float slow = gun != null ? gun.slow : 0f;
            // Slow is a fraction shown as a percentage and is added only above 0.01.
            if (slow > 0.01f)
            {
                stats.Add(new StatEntry(
                    StatCategory.Weapon, "Slow", "Target Slow", "",
                    string.Format("{0:F0}%", slow * 100f),
                    slow, 0f, lowerIsBetter: false
                ));
            }

            // -----------------------------------------
            // MOBILITY / OTHER
            // -----------------------------------------
            float moveSpd = s != null ? s.movementSpeed : 1f;
            // Movement speed, jump force and size are multipliers around 1 shown as percentages,
            // e.g. 1.2 shows "120%".
            stats.Add(new StatEntry(
                StatCategory.Mobility, "MoveSPD", "Move SPD", "",
                string.Format("{0:F0}%", moveSpd * 100f),
                moveSpd, 1f, lowerIsBetter: false
            ));

            float jumpForce = s != null ? s.jump : 1f;
            stats.Add(new StatEntry(
                StatCategory.Mobility, "JumpForce", "Jump Force", "",
                string.Format("{0:F0}%", jumpForce * 100f),
                jumpForce, 1f, lowerIsBetter: false
            ));

            // The jump count is read directly from the character data.
            int jumps = data != null ? data.jumps : (1 + (s != null ? s.numberOfJumps : 0));
            stats.Add(new StatEntry(
                StatCategory.Mobility, "Jumps", "Jumps", "",
                string.Format("{0}", jumps),
                jumps, 1f, lowerIsBetter: false
            ));

            float size = s != null ? s.sizeMultiplier : 1f;
            // lowerIsBetter marks a larger hitbox as worse.
            stats.Add(new StatEntry(
                StatCategory.Mobility, "Size", "Hitbox Size", "",
                string.Format("{0:F0}%", size * 100f),
                size, 1f, lowerIsBetter: true
            ));

            // --- Conditional Mobility Stats ---

            float gravity = s != null ? s.gravity : 1f;
            // Like knockback, gravity appears only outside 1 ± 0.05.
            if (Math.Abs(gravity - 1f) > 0.05f)
            {
                stats.Add(new StatEntry(
                    StatCategory.Mobility, "Gravity", "Gravity", "",
                    string.Format("{0:F2}x", gravity),
                    gravity, 1f, lowerIsBetter: false
                ));
            }

            // -----------------------------------------
            // DYNAMIC MODIFIED STATS
            // -----------------------------------------
            ModernStatsHUD.Integrations.ModIntegrations.CollectModdedStats(player, stats);

            // Returned after the mod integration step, so the result includes whatever that step
            // left in the list.
            return stats;
        }
    }
}
