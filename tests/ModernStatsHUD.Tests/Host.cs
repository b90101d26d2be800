/*
 * Sets up and drives test scenes for the HUD plug-in. Reset clears the scene and the plug-in
 * registry and points config at a new folder, Load registers the plug-in and runs a frame, and
 * Match builds on Load with a running game and two players. The remaining helpers create cards and
 * picks, advance time, press keys, and read back what the HUD canvas and config file show.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using ModernStatsHUD;
using ModernStatsHUD.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The tests share the engine's scene, the plug-in's statics and the config's change event.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ModernStatsHUD.Tests
{
    /// <summary>Plays the loader and the game over the stand-ins, as example/ does.</summary>
    internal static class Host
    {
        // A fresh scene and config folder; no plug-in loaded.
        public static void Reset()
        {
            Engine.Reset();
            Chainloader.PluginInfos.Clear();
            // A new GUID folder per reset means each test starts without any config file written
            // by an earlier test; the "N" format gives 32 hex digits with no hyphens.
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "ModernStatsHUD.Tests", Guid.NewGuid().ToString("N"));
        }

        // The loader: the plug-in added to a GameObject (Awake), listed, one frame (Start).
        public static ModernStatsHUDPlugin Load()
        {
            Reset();
            var plugin = new GameObject("BepInEx_Manager").AddComponent<ModernStatsHUDPlugin>();
            // Listing the instance under ModId lets any lookup through Chainloader.PluginInfos
            // find this plug-in.
            Chainloader.PluginInfos[ModernStatsHUDPlugin.ModId] = new PluginInfo { Instance = plugin };
            Engine.Step(0.016f);
            return plugin;
        }

        // A running match: the local player (whose view is the client's own) and a rival.
        public static Player Match()
        {
            Load();
            // isPlaying set to true marks the match as running.
            new GameObject("Game").AddComponent<GameManager>().isPlaying = true;
            // The rival is added first, so the players list holds the rival and then the local
            // player.
            AddPlayer(1, 1, false, "Rival");
            return AddPlayer(0, 0, true, "Local");
        }

        public static Player AddPlayer(int id, int team, bool mine, string nickName = null)
        {
            // The manager is created only when none exists, so repeated calls add to one shared
            // players list.
            if (PlayerManager.instance == null) new GameObject("PlayerManager").AddComponent<PlayerManager>();
            var go = new GameObject("Player_" + id);
            Player player = go.AddComponent<Player>();
            player.playerID = id;
            player.teamID = team;
            CharacterData data = player.data = go.AddComponent<CharacterData>();
            data.stats = go.AddComponent<CharacterStatModifiers>();
            data.block = go.AddComponent<Block>();
            data.healthHandler = go.AddComponent<HealthHandler>();
            data.view = go.AddComponent<Photon.Pun.PhotonView>();
            // Only the local player's view has IsMine set; the rival's view stays not-mine.
            data.view.IsMine = mine;
            data.view.Owner = new Photon.Realtime.Player { NickName = nickName };
            data.weaponHandler = go.AddComponent<WeaponHandler>();
            Gun gun = data.weaponHandler.gun = go.AddComponent<Gun>();
            // Fixed gun values keep any stat readout identical from run to run.
            gun.attackSpeed = 0.3f;
            gun.numberOfProjectiles = 1;
            gun.destroyBulletAfter = 2f;
            go.AddComponent<GunAmmo>();
            PlayerManager.instance.players.Add(player);
            return player;
        }

        public static CardInfo Card(string title, params (string stat, string amount)[] stats)
        {
            CardInfo card = new GameObject(title).AddComponent<CardInfo>();
            card.cardName = title;
            // positive comes from the sign: "-25%" gives false and "+10%" gives true; an empty
            // amount also gives true.
            card.cardStats = stats.Select(s => new CardInfoStat { stat = s.stat, amount = s.amount, positive = !s.amount.StartsWith("-") }).ToArray();
            return card;
        }

        // A pick by the given player with the given spawned cards.
        public static CardChoice Pick(Player picker, params CardInfo[] spawned)
        {
            CardChoice choice = new GameObject("CardChoice").AddComponent<CardChoice>();
            choice.IsPicking = true;
            choice.pickrID = picker.playerID;
            // Spawned cards are stored as their GameObjects rather than as CardInfo.
            foreach (CardInfo card in spawned) choice.spawnedCards.Add(card.gameObject);
            return choice;
        }

        /// <summary>
        /// Advances 0.06 s in a single step, as much time as about four 0.016 s frames.
        /// </summary>
        public static void Poll() => Engine.Step(0.06f);

        public static void Press(KeyCode key)
        {
            // The key is held for exactly one stepped frame and released afterwards, so the next
            // step sees it up again.
            Input.Press(key);
            Engine.Step(0.016f);
            Input.Release(key);
        }

        /// <summary>
        /// Panel and Overlay depend on the canvas's child order, with the panel at index 0 and the
        /// overlay at index 1.
        /// </summary>
        public static GameObject Panel => ModernHudView.Instance.Canvas.transform.GetChild(0).gameObject;
        public static RectTransform PanelRect => Panel.GetComponent<RectTransform>();
        public static GameObject Overlay => ModernHudView.Instance.Canvas.transform.GetChild(1).gameObject;

        // What the screen shows under an object: its active texts, tags dropped.
        public static string Screen(GameObject root) => string.Join("\n", root.GetComponentsInChildren<TextMeshProUGUI>()
            .Select(t => UIHelpers.StripTags(Regex.Replace(t.text, "<pos=[^>]*>", " | "))));

        public static string PanelText => Screen(Panel);

        /// <summary>
        /// Reads the file named after ModId inside the per-test folder that Reset chose.
        /// </summary>
        public static string ConfigFileText => File.ReadAllText(Path.Combine(Paths.ConfigPath, ModernStatsHUDPlugin.ModId + ".cfg"));

        // A button or toggle of the settings page by its caption.
        public static T Control<T>(GameObject page, string caption) where T : Component =>
            page.GetComponentsInChildren<T>().First(c => c.GetComponentInChildren<TextMeshProUGUI>().text.Contains(caption));

        /// <summary>
        /// Returns the Slider on the sibling right after the first text child whose text starts
        /// with label, or null if that sibling has none.
        /// </summary>
        public static Slider SliderAfter(GameObject page, string label)
        {
            for (int i = 0; i < page.transform.childCount; i++)
                if (page.transform.GetChild(i).GetComponent<TextMeshProUGUI>()?.text.StartsWith(label) == true)
                    return page.transform.GetChild(i + 1).GetComponent<Slider>();
            throw new InvalidOperationException("No slider after " + label);
        }
    }
}
