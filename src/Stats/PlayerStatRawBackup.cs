/*
 * Saves a player's gun, ammo and block state plus a set of scalar stats, and writes them back
 * later. Capture takes per-field reflection snapshots of the three components and copies the
 * scalars from the player's data, stats and health handler. Apply restores the snapshots first and
 * then the scalars, onto whatever objects the player holds at that moment. The snapshots are
 * shallow: a field holding an array keeps the same reference, so changes inside it are not undone,
 * which is why the first projectile's spawn object is saved on its own.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ModernStatsHUD.Stats
{
    /// <summary>
    /// Records a component's public, non-readonly, non-const instance field values at construction
    /// and writes them back on demand; a null target gives a snapshot whose Restore does nothing.
    /// </summary>
    internal sealed class ComponentFieldSnapshot
    {
        private readonly Component _target;
        private readonly FieldInfo[] _fields;
        private readonly object[] _values;
        /// <summary>
        /// Parallel to _fields and true only where GetValue succeeded, so Restore never writes a
        /// value that was never read.
        /// </summary>
        private readonly bool[] _captured;

        public ComponentFieldSnapshot(Component target)
        {
            _target = target;
            if (target == null) return;

            _fields = FieldsFor(target.GetType());
            _values = new object[_fields.Length];
            _captured = new bool[_fields.Length];
            for (int i = 0; i < _fields.Length; i++)
            {
                // A field whose read throws stays uncaptured and is skipped on restore instead of
                // failing the whole snapshot.
                try
                {
                    _values[i] = _fields[i].GetValue(target);
                    _captured[i] = true;
                }
                catch { }
            }
        }

        public void Restore()
        {
            if (_target == null) return;
            for (int i = 0; i < _fields.Length; i++)
            {
                if (!_captured[i]) continue;
                // Each write is isolated, so one failing field does not stop the rest from being
                // restored.
                try { _fields[i].SetValue(_target, _values[i]); } catch { }
            }
        }

        /// <summary>
        /// One field list per concrete type, built on first use so repeated captures skip the
        /// reflection scan; entries are never removed.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo[]> FieldCache = new Dictionary<Type, FieldInfo[]>();

        private static FieldInfo[] FieldsFor(Type type)
        {
            if (FieldCache.TryGetValue(type, out var cached)) return cached;

            var fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance);
            var list = new System.Collections.Generic.List<FieldInfo>();
            foreach (var f in fields)
            {
                if (!f.IsInitOnly && !f.IsLiteral) list.Add(f);
            }

            var result = list.ToArray();
            FieldCache[type] = result;
            return result;
        }
    }

    internal sealed class PlayerStatRawBackup
    {
        private ComponentFieldSnapshot _gun;
        private ComponentFieldSnapshot _ammo;
        private ComponentFieldSnapshot _block;
        private float _health;
        private float _maxHealth;
        private int _jumps;
        private float _movementSpeed;
        private float _jump;
        private float _sizeMultiplier;
        private float _lifeSteal;
        private int _respawns;
        private float _regeneration;
        private GameObject _projectileToSpawn;

        /// <summary>
        /// Returns null when the player or its data is missing, so callers must check before Apply.
        /// Without data.stats the multipliers are stored as 1 and the other stats as 0;
        /// regeneration is read from the health handler when present, else from stats.
        /// </summary>
        public static PlayerStatRawBackup Capture(Player player)
        {
            if (player == null || player.data == null) return null;

            var data = player.data;
            var gun = data.weaponHandler != null ? data.weaponHandler.gun : null;
            var ammo = PlayerStatsReader.ResolveAmmo(gun, player);

            return new PlayerStatRawBackup
            {
                _gun = gun != null ? new ComponentFieldSnapshot(gun) : null,
                _ammo = ammo != null ? new ComponentFieldSnapshot(ammo) : null,
                _block = data.block != null ? new ComponentFieldSnapshot(data.block) : null,
                _health = data.health,
                _maxHealth = data.maxHealth,
                _jumps = data.jumps,
                _movementSpeed = data.stats != null ? data.stats.movementSpeed : 1f,
                _jump = data.stats != null ? data.stats.jump : 1f,
                _sizeMultiplier = data.stats != null ? data.stats.sizeMultiplier : 1f,
                _lifeSteal = data.stats != null ? data.stats.lifeSteal : 0f,
                _respawns = data.stats != null ? data.stats.respawns : 0,
                _regeneration = data.healthHandler != null ? data.healthHandler.regeneration : (data.stats != null ? data.stats.regen : 0f),
                _projectileToSpawn = (gun != null && gun.projectiles != null && gun.projectiles.Length > 0 && gun.projectiles[0] != null)
                    ? gun.projectiles[0].objectToSpawn
                    : null
            };
        }

        /// <summary>
        /// Writes the stat fields only when data.stats exists, and sends regeneration to the health
        /// handler if present, else to stats, mirroring Capture.
        /// </summary>
        public void Apply(Player player)
        {
            if (player == null || player.data == null) return;

            var data = player.data;
            var gun = data.weaponHandler != null ? data.weaponHandler.gun : null;

            if (_gun != null) _gun.Restore();
            if (_ammo != null) _ammo.Restore();
            if (_block != null) _block.Restore();

            // gun.projectiles is read after the gun snapshot is restored, so the spawn object
            // lands in whichever array the gun holds after the restore.
            if (gun != null && gun.projectiles != null && gun.projectiles.Length > 0 && gun.projectiles[0] != null)
                gun.projectiles[0].objectToSpawn = _projectileToSpawn;

            data.health = _health;
            data.maxHealth = _maxHealth;
            data.jumps = _jumps;
            if (data.stats != null)
            {
                data.stats.movementSpeed = _movementSpeed;
                data.stats.jump = _jump;
                data.stats.sizeMultiplier = _sizeMultiplier;
                data.stats.lifeSteal = _lifeSteal;
                data.stats.respawns = _respawns;
            }

            if (data.healthHandler != null) data.healthHandler.regeneration = _regeneration;
            else if (data.stats != null) data.stats.regen = _regeneration;
        }
    }
}
