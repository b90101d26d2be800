// Plays the host's part for ModernStatsHUD over the stand-ins in stubs/: the loader loads the
// plug-in, the game runs a match and a card pick, and the menu library opens the settings page.
// "The screen" is the text of every active TextMeshProUGUI under the HUD canvas (or the menu).
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using ModernStatsHUD;
using ModernStatsHUD.UI;
using TMPro;
using UnboundLib;
using UnityEngine;
using UnityEngine.UI;

// 1. The loader: a fresh config folder, the plug-in added to a GameObject, one frame.
Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "ModernStatsHUD-example", "config");
// Deleting the folder means the ConfigFile built in the plug-in's constructor finds no file, so
// Bind reads back no value from an earlier run and every setting starts at its default.
if (Directory.Exists(Paths.ConfigPath)) Directory.Delete(Paths.ConfigPath, true);
// Paths.ConfigPath must be set before this line, because BaseUnityPlugin's constructor reads it to
// place the config file, which is named after the plug-in's BepInPlugin GUID.
var plugin = new GameObject("BepInEx_Manager").AddComponent<ModernStatsHUDPlugin>();
// The Chainloader here never fills PluginInfos itself, so the host lists the plug-in under its
// ModId.
Chainloader.PluginInfos[ModernStatsHUDPlugin.ModId] = new PluginInfo { Instance = plugin };
Engine.Step(0.016f);
Console.WriteLine();
Console.WriteLine("== 1. Loaded ==");
Console.WriteLine($"{ModernStatsHUDPlugin.ModName} {ModernStatsHUDPlugin.ModVersion}: config file {ModernStatsHUD.Configuration.ModConfig.Instance.ConfigFile.ConfigFilePath}");
Console.WriteLine($"HUD view on '{ModernHudView.Instance.gameObject.name}', Tab overlay on '{ModernTabOverlay.Instance.gameObject.name}'");

// 2. The game: a match with two players; the local one has changed stats and two cards.
var game = new GameObject("Game");
// The PlayerManager must exist before MakePlayer runs. MakePlayer adds each player to
// PlayerManager.instance, and the manager's Awake is what sets that instance.
game.AddComponent<PlayerManager>();
game.AddComponent<GameManager>().isPlaying = true;
Player local = MakePlayer(0, 0, "Ralbenix", mine: true);
Player rival = MakePlayer(1, 1, null, mine: false);
Gun localGun = local.data.weaponHandler.gun;
// These move the local player off the Gun, CharacterData, Block and CharacterStatModifiers
// defaults: damage 1, reflects 0, health and maxHealth 100, no extra blocks and movementSpeed 1.
localGun.damage = 1.5f;
localGun.reflects = 2;
local.data.maxHealth = 150f;
local.data.health = 120f;
local.data.block.additionalBlocks = 1;
local.data.stats.movementSpeed = 1.2f;
local.data.currentCards.Add(MakeCard("Big Bullet", ("Damage", "+50%")));
local.data.currentCards.Add(MakeCard("Toxic Cloud", ("Poison", "+15%"), ("Health", "+50%")));
Engine.Step(0.06f);
PrintScreen("2. Live stats panel (local player, match running)", ModernHudView.Instance.Canvas.gameObject);

// 3. A pick: two spawned cards, the second hovered; it carries a gun, stat modifiers, a block and a custom stat.
var choice = new GameObject("CardChoice").AddComponent<CardChoice>();
choice.IsPicking = true;
choice.pickrID = local.playerID;
// Its amount starts with "-", so MakeCard sets positive to false for this stat.
choice.spawnedCards.Add(MakeCard("Quick Reload", ("Reload time", "-30%")).gameObject);
CardInfo hovered = MakeCard("Glass Cannon", ("Lifesteal Aura", "+10%"));
Gun cardGun = hovered.gameObject.AddComponent<Gun>();
cardGun.damage = 2f;
cardGun.numberOfProjectiles = 1;
cardGun.unblockable = true;
hovered.gameObject.AddComponent<CharacterStatModifiers>().health = 0.5f;
hovered.gameObject.AddComponent<Block>().additionalBlocks = 1;
// currentlySelectedCard stays at its default of -1, so only this isHovered flag marks the hovered
// card.
hovered.gameObject.AddComponent<CardVisuals>().isHovered = true;
// Added second, the hovered card sits at index 1 of spawnedCards.
choice.spawnedCards.Add(hovered.gameObject);
Engine.Step(0.06f);
PrintScreen("3. Card-pick preview (hovering Glass Cannon)", ModernHudView.Instance.Canvas.gameObject);
// This prints the local player's own values after the preview. For comparison,
// ApplyCardStats.CopyGunStats with the hovered card's Gun would make damage 1.5 × 2 = 3, bullets 1
// + 1 = 2 and unblockable true.
Console.WriteLine($"Local player after the preview: damage {ModernStatsHUD.Stats.PlayerStatsReader.ComputeDamage(localGun):F1}, health {local.data.health:F0}/{local.data.maxHealth:F0}, bullets {localGun.numberOfProjectiles}");
choice.IsPicking = false;
Engine.Step(0.06f);

// 4. The Tab scoreboard.
Input.Press(KeyCode.Tab);
Engine.Step(0.016f);
Input.Release(KeyCode.Tab);
// GetChild(1) takes the canvas's second child by position, so it depends on the order in which
// children were added to the canvas.
PrintScreen("4. Tab scoreboard", ModernHudView.Instance.Canvas.transform.GetChild(1).gameObject);
Input.Press(KeyCode.Escape);
Engine.Step(0.016f);
Input.Release(KeyCode.Escape);

// 5. The settings page from the Mods menu, then the toggle key.
GameObject page = Unbound.OpenMenu("Modern Stats HUD");
Click(page, "Top-Right");
Click(page, "Ruby Crimson");
SliderAfter(page, "Panel Width").value = 420f;
// First throws InvalidOperationException when no text on the page contains "HUD:".
PrintScreen("5. Settings page: status card", page.GetComponentsInChildren<TextMeshProUGUI>().First(t => t.text.Contains("HUD:")).gameObject);
Input.Press(KeyCode.O);
Engine.Step(0.016f);
Input.Release(KeyCode.O);
// activeSelf reads only the panel's own flag, not whether its parents are active.
GameObject panel = ModernHudView.Instance.Canvas.transform.GetChild(0).gameObject;
Console.WriteLine($"After pressing O: the stats panel is {(panel.activeSelf ? "shown" : "hidden")}.");
Console.WriteLine();
Console.WriteLine("== Saved config file ==");
// The name must match the one BaseUnityPlugin used, which is the GUID plus ".cfg", so this holds
// only while ModId is that GUID. Since the folder was deleted, the ConfigFile first wrote the file
// empty, as nothing was bound yet, so its contents now come from later Save calls.
Console.WriteLine(File.ReadAllText(Path.Combine(Paths.ConfigPath, ModernStatsHUDPlugin.ModId + ".cfg")));

// Wires a player the way the host has to. CharacterData and its parts go on the player object, and
// the gun goes on a child object with a GunAmmo beside it and one projectile whose ProjectileHit
// keeps its default damage of 55. It throws NullReferenceException if PlayerManager.instance is
// not set.
Player MakePlayer(int id, int team, string nickName, bool mine)
{
    var go = new GameObject("Player_" + id);
    Player player = go.AddComponent<Player>();
    player.playerID = id;
    player.teamID = team;
    // AddComponent does not link the parts, so data and each of its fields are set by hand.
    CharacterData data = player.data = go.AddComponent<CharacterData>();
    data.stats = go.AddComponent<CharacterStatModifiers>();
    data.block = go.AddComponent<Block>();
    data.healthHandler = go.AddComponent<HealthHandler>();
    data.view = go.AddComponent<Photon.Pun.PhotonView>();
    data.view.IsMine = mine;
    // The rival passes null, so its Owner.NickName stays null.
    data.view.Owner = new Photon.Realtime.Player { NickName = nickName };
    data.weaponHandler = go.AddComponent<WeaponHandler>();
    var gunGo = new GameObject("Gun");
    gunGo.transform.SetParent(go.transform, false);
    Gun gun = data.weaponHandler.gun = gunGo.AddComponent<Gun>();
    gun.attackSpeed = 0.3f;
    gun.numberOfProjectiles = 1;
    gun.destroyBulletAfter = 2f;
    var bullet = new GameObject("Bullet");
    bullet.AddComponent<ProjectileHit>();
    gun.projectiles = new[] { new ProjectilesToSpawn { objectToSpawn = bullet } };
    gunGo.AddComponent<GunAmmo>();
    PlayerManager.instance.players.Add(player);
    return player;
}

// Each stat counts as positive unless its amount starts with "-": "+50%" and "10" are positive,
// "-30%" is not. A null amount throws in StartsWith.
CardInfo MakeCard(string title, params (string stat, string amount)[] stats)
{
    CardInfo card = new GameObject(title).AddComponent<CardInfo>();
    card.cardName = title;
    card.cardStats = stats.Select(s => new CardInfoStat { stat = s.stat, amount = s.amount, positive = !s.amount.StartsWith("-") }).ToArray();
    return card;
}

// Finds the first button whose child text contains the caption, matched case-sensitively, and runs
// its onClick listeners. A button with no TextMeshProUGUI child throws NullReferenceException, and
// no match throws InvalidOperationException. Captions built with forceUpper are upper-cased by the
// menu builder, so "Top-Right" matches only a button made with forceUpper false.
void Click(GameObject menu, string caption) =>
    menu.GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<TextMeshProUGUI>().text.Contains(caption)).onClick.Invoke();

// Scans only the page's direct children for a text starting with the label and returns the next
// sibling's Slider, so each slider must be built right after its own label text. CreateSlider puts
// its caption inside the slider object, so that caption never matches here. The ?. skips children
// without text, and == true turns the bool? into a plain test.
Slider SliderAfter(GameObject menu, string label)
{
    for (int i = 0; i < menu.transform.childCount; i++)
        if (menu.transform.GetChild(i).GetComponent<TextMeshProUGUI>()?.text.StartsWith(label) == true)
            return menu.transform.GetChild(i + 1).GetComponent<Slider>();
    throw new InvalidOperationException("No slider after " + label);
}

// Prints every active TextMeshProUGUI under root, root included, in hierarchy order. Each TextMesh
// Pro <pos=…> tag becomes a tab before StripTags runs, so column positions stay visible.
void PrintScreen(string title, GameObject root)
{
    Console.WriteLine();
    Console.WriteLine("== " + title + " ==");
    foreach (TextMeshProUGUI text in root.GetComponentsInChildren<TextMeshProUGUI>())
        Console.WriteLine(UIHelpers.StripTags(Regex.Replace(text.text, "<pos=[^>]*>", "\t")));
}
