// Stand-in for the game's weapons: the weapon handler, gun, ammo, projectiles and the card
// application that folds a card's gun into a player's gun.
using UnityEngine;

public class WeaponHandler : MonoBehaviour
{
    public Gun gun;
}

// A new Gun holds neutral values, as a card's gun does (multipliers 1, amounts 0); the host gives
// a player's gun its base values (attackSpeed 0.3, numberOfProjectiles 1, destroyBulletAfter 2),
// as the game's prefab does.
public class Gun : MonoBehaviour
{
    public float damage = 1f;
    public float bulletDamageMultiplier = 1f;
    public float attackSpeed = 1f;
    public float attackSpeedMultiplier = 1f;
    public float projectileSpeed = 1f;
    public float projectielSimulatonSpeed = 1f;
    public float knockback = 1f;
    public float chargeDamageMultiplier = 1f;
    public float reloadTime = 1f;
    public float reloadTimeAdd;
    public int ammo;
    public int numberOfProjectiles;
    public int bursts;
    public int reflects;
    public int smartBounce;
    public int randomBounces;
    public int bulletPortal;
    public float destroyBulletAfter;
    public float slow;
    public float projectileSize;
    public float evenSpread;
    public bool unblockable;
    public bool ignoreWalls;
    public bool useCharge;
    public ProjectilesToSpawn[] projectiles;
}

public class ProjectilesToSpawn
{
    public GameObject objectToSpawn;
}

public class ProjectileHit : MonoBehaviour
{
    public float damage = 55f;
}

public class GunAmmo : MonoBehaviour
{
    public int maxAmmo = 3;
    public float reloadTime = 1.5f;
    public float reloadTimeMultiplier = 1f;
    public float reloadTimeAdd;
    public int currentAmmo = 3;
    // Share of the running reload done, 0 when none runs.
    public float reloadCounter;
}

public class ApplyCardStats : MonoBehaviour
{
    private Gun myGunStats;
    private CharacterStatModifiers myPlayerStats;
    private Block myBlock;

    private void Awake()
    {
        myGunStats = GetComponent<Gun>();
        myPlayerStats = GetComponent<CharacterStatModifiers>();
        myBlock = GetComponent<Block>();
    }

    // Folds a card's gun into a player's gun:
    //   multipliers, multiplied where the card sets one (not 0): damage, bulletDamageMultiplier,
    //     attackSpeed, attackSpeedMultiplier, projectileSpeed, projectielSimulatonSpeed, knockback,
    //     chargeDamageMultiplier;
    //   counts and flat amounts, added: ammo, numberOfProjectiles, bursts, reflects, smartBounce,
    //     randomBounces, bulletPortal, destroyBulletAfter, slow, projectileSize, evenSpread;
    //   flags, switched on: unblockable, ignoreWalls, useCharge.
    public static void CopyGunStats(Gun copyFromGun, Gun copyToGun)
    {
        Gun f = copyFromGun, t = copyToGun;
        t.damage = Multiply(t.damage, f.damage);
        t.bulletDamageMultiplier = Multiply(t.bulletDamageMultiplier, f.bulletDamageMultiplier);
        t.attackSpeed = Multiply(t.attackSpeed, f.attackSpeed);
        t.attackSpeedMultiplier = Multiply(t.attackSpeedMultiplier, f.attackSpeedMultiplier);
        t.projectileSpeed = Multiply(t.projectileSpeed, f.projectileSpeed);
        t.projectielSimulatonSpeed = Multiply(t.projectielSimulatonSpeed, f.projectielSimulatonSpeed);
        t.knockback = Multiply(t.knockback, f.knockback);
        t.chargeDamageMultiplier = Multiply(t.chargeDamageMultiplier, f.chargeDamageMultiplier);
        t.ammo += f.ammo;
        t.numberOfProjectiles += f.numberOfProjectiles;
        t.bursts += f.bursts;
        t.reflects += f.reflects;
        t.smartBounce += f.smartBounce;
        t.randomBounces += f.randomBounces;
        t.bulletPortal += f.bulletPortal;
        t.destroyBulletAfter += f.destroyBulletAfter;
        t.slow += f.slow;
        t.projectileSize += f.projectileSize;
        t.evenSpread += f.evenSpread;
        t.unblockable |= f.unblockable;
        t.ignoreWalls |= f.ignoreWalls;
        t.useCharge |= f.useCharge;
    }

    private static float Multiply(float value, float factor) => factor != 0f ? value * factor : value;
}
