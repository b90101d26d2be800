/*
 * A BepInEx plugin for the game decides each frame whether a match is running and keeps a
 * persistent controller object that carries the HUD view and the tab overlay. About every 50 ms it
 * works out a target player and an optional hovered card, then pushes both into the HUD view.
 * Static helpers read pick-phase state from the game's CardChoice singleton and from optional
 * mods. The mod state comes through reflection members cached once when the type initializes; any
 * of them is null when its mod is absent, and every read falls back quietly. Picker, picking-check
 * and hover lookups share one order: EP session state, then bot-picker state, then the stock
 * CardChoice picker id.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnboundLib;
using UnityEngine;
using ModernStatsHUD.Configuration;
using ModernStatsHUD.UI;

namespace ModernStatsHUD
{
    /// <summary>
    /// The hard dependency stops BepInEx from loading this plugin without UnboundLib, which Awake
    /// uses for menu registration. The soft dependencies only make this plugin load after those
    /// mods when they are installed.
    /// </summary>
    [BepInPlugin(ModId, ModName, ModVersion)]
    [BepInProcess("Rounds.exe")]
    [BepInDependency("com.willis.rounds.unbound", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("BotGP.StatRevealMod", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.yourname.rounds.statreveal", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.examplemodder.TooMuchHUD", BepInDependency.DependencyFlags.SoftDependency)]
    public class ModernStatsHUDPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// BepInEx identifies the plugin by this GUID and names its config file after it, so
        /// changing it loses saved settings.
        /// </summary>
        public const string ModId = "com.ralbenix.rounds.modernstatshud";
        public const string ModName = "ModernStatsHUD";
        public const string ModVersion = "1.1.6";

        /// <summary>
        /// Assigned in Awake, so static callers that run earlier see null.
        /// </summary>
        public static ModernStatsHUDPlugin Instance { get; private set; }
        /// <summary>
        /// Hides the inherited instance Logger with a static copy so static helpers can log. It is
        /// null until Awake runs, which is why EnsureInitialized checks it before logging.
        /// </summary>
        public static ManualLogSource Logger { get; private set; }
        public static Harmony HarmonyInstance { get; private set; }

        // ---------------------------------------------------------
        // CROSS-MOD REFLECTION ACCESS CACHES
        // ---------------------------------------------------------

        // 1. EveryonePicks (EP)
        private static readonly Type _epStateType = Type.GetType("EveryonePicks.State, EveryonePicks");
        /// <summary>
        /// The ?. short-circuits every one of these lookups to null when the EP type did not
        /// resolve. These are static fields, so consumers read them with GetValue(null) after a
        /// null check.
        /// </summary>
        private static readonly FieldInfo _epPhaseActiveField = _epStateType?.GetField("phaseActive", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly FieldInfo _epLocalPickActiveField = _epStateType?.GetField("localPickActive", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly FieldInfo _epCurrentSessionPlayerField = _epStateType?.GetField("currentSessionPlayer", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly FieldInfo _epLocalCardsField = _epStateType?.GetField("localCards", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

        // 2. RoundsWithBots (BotCardPickerHandler)
        private static readonly Type _botPickerType = Type.GetType("RoundsWithBots.Handlers.BotCardPickerHandler, RoundsWithBots");
        /// <summary>
        /// Instance is a static property that yields the handler object; pickerAIPicking is then
        /// read as an instance field on that object.
        /// </summary>
        private static readonly PropertyInfo _botPickerInstanceProp = _botPickerType?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
        private static readonly FieldInfo _botPickerAIPickingField = _botPickerType?.GetField("pickerAIPicking", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        // 3. RoundsWithBots (BotsManager)
        private static readonly Type _botsManagerType = Type.GetType("RoundsWithBots.Handlers.BotsManager, RoundsWithBots");
        /// <summary>
        /// BotList is consumed only as a plain IEnumerable in IsBot, and its elements are matched
        /// against Player by reference.
        /// </summary>
        private static readonly PropertyInfo _botsManagerInstanceProp = _botsManagerType?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
        private static readonly PropertyInfo _botsManagerBotListProp = _botsManagerType?.GetProperty("BotList", BindingFlags.Public | BindingFlags.Instance);

        // 4. CardChoice & CardVisuals Operations
        private static readonly FieldInfo _spawnedCardsField = typeof(CardChoice).GetField("spawnedCards", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        /// <summary>
        /// currentlySelectedCard is looked up as both a field and a property.
        /// GetCurrentlyHoveredCard reads the field first and uses the property only when the field
        /// is missing or holds null.
        /// </summary>
        private static readonly FieldInfo _currentlySelectedField = typeof(CardChoice).GetField("currentlySelectedCard", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        private static readonly PropertyInfo _currentlySelectedProp = typeof(CardChoice).GetProperty("currentlySelectedCard", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        private static readonly FieldInfo _isHoveredField = typeof(CardVisuals).GetField("isHovered", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        private static readonly FieldInfo _isSelectedField = typeof(CardVisuals).GetField("isSelected", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        /// <summary>
        /// When this lookup is null, GetCardChoicePickerType treats every pick as a single-player
        /// pick.
        /// </summary>
        private static readonly FieldInfo _pickerTypeField = typeof(CardChoice).GetField("pickerType", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        /// <summary>
        /// Both components sit on the same DontDestroyOnLoad controller object. A non-null _hudView
        /// is what marks initialization as done.
        /// </summary>
        private ModernHudView _hudView;
        private ModernTabOverlay _tabOverlay;
        /// <summary>
        /// Accumulates frame time between HUD refreshes. It is reset to zero rather than reduced by
        /// 0.05, so leftover time is dropped. Example: at about 0.033 s per frame it reaches 0.066
        /// on the second frame and fires, giving roughly one refresh every two frames.
        /// </summary>
        private float _pollTimer;

        /// <summary>
        /// Returns true when GameManager reports playing, or when any players exist even if
        /// GameManager does not report playing.
        /// </summary>
        public static bool MatchActive
        {
            get
            {
                if (GameManager.instance != null && GameManager.instance.isPlaying) return true;
                if (PlayerManager.instance != null && PlayerManager.instance.players != null && PlayerManager.instance.players.Count > 0) return true;
                return false;
            }
        }

        public static bool InBattlePhase
        {
            get { return GameManager.instance != null && GameManager.instance.battleOngoing; }
        }

        /// <summary>
        /// The stock CardChoice flag is checked first. EP's static phaseActive flag also counts as
        /// a pick phase, and a failed read of that flag counts as not picking.
        /// </summary>
        public static bool InPickPhase
        {
            get
            {
                if (CardChoice.instance != null && CardChoice.instance.IsPicking) return true;
                if (_epPhaseActiveField != null)
                {
                    try { if ((bool)_epPhaseActiveField.GetValue(null)) return true; }
                    catch { }
                }
                return false;
            }
        }

        /// <summary>
        /// Instance and Logger are set before anything else so the config and menu code can log. A
        /// failed menu registration is logged and does not stop the plugin from loading.
        /// </summary>
        void Awake()
        {
            Instance = this;
            Logger = base.Logger;

            Logger.LogInfo("[ModernStatsHUD] Initializing v" + ModVersion + "...");

            // Update does nothing while ModConfig.Instance is null, so this construction has to
            // happen before the HUD can run.
            new ModConfig(Config);

            try
            {
                // Adds a "Modern Stats HUD" entry whose contents are built by
                // ModernMenuBuilder.BuildMenu; the click action is an empty lambda.
                Unbound.RegisterMenu(
                    "Modern Stats HUD",
                    () => { },
                    ModernMenuBuilder.BuildMenu,
                    null,
                    true
                );
                ModernStatsHUDPlugin.Logger.LogInfo("[" + ModName + "] Registered menu in UnboundLib Mods tab.");
            }
            catch (Exception ex)
            {
                ModernStatsHUDPlugin.Logger.LogError("[" + ModName + "] Failed to register Unbound menu: " + ex);
            }

            Logger.LogInfo("[ModernStatsHUD] ModernStatsHUD loaded successfully (clean UI pipeline, 0 hook overhead)!");
        }

        void Start()
        {
            // Update also calls EnsureInitialized during a match, so a failed attempt here is
            // retried later.
            EnsureInitialized();
        }

        /// <summary>
        /// The null check on _hudView makes repeated calls cost nothing once the components exist.
        /// DontDestroyOnLoad keeps the controller, and therefore both components, alive across
        /// scene loads.
        /// </summary>
        public void EnsureInitialized()
        {
            if (_hudView != null) return;

            try
            {
                GameObject controllerGO = new GameObject("ModernStatsHUD_Controller");
                UnityEngine.Object.DontDestroyOnLoad(controllerGO);

                _hudView = controllerGO.AddComponent<ModernHudView>();
                _tabOverlay = controllerGO.AddComponent<ModernTabOverlay>();

                if (ModernStatsHUDPlugin.Logger != null)
                    ModernStatsHUDPlugin.Logger.LogInfo("[ModernStatsHUD] HUD and Tab Overlay components successfully initialized.");
            }
            catch (Exception ex)
            {
                if (ModernStatsHUDPlugin.Logger != null)
                    ModernStatsHUDPlugin.Logger.LogError("[" + ModName + "] Error initializing HUD components: " + ex);
            }
        }

        void Update()
        {
            ModConfig config = ModConfig.Instance;
            // No HUD work, key handling or polling happens until the config exists.
            if (config == null) return;

            bool hasPlayers = PlayerManager.instance != null && PlayerManager.instance.players != null && PlayerManager.instance.players.Count > 0;

            // Together these two checks mean the hide branch runs only when GameManager is not
            // playing and no players exist.
            if (!MatchActive && !hasPlayers)
            {
                // Calling SetVisible only while the canvas is active avoids hiding it again on
                // every idle frame.
                if (_hudView != null && _hudView.Canvas != null && _hudView.Canvas.gameObject.activeSelf)
                {
                    _hudView.SetVisible(false);
                }
                if (_tabOverlay != null && _tabOverlay.IsOpen)
                {
                    _tabOverlay.SetOpen(false);
                }
                return;
            }

            // Runs every active frame; after the first successful call it returns immediately.
            EnsureInitialized();

            // The key is checked every frame rather than inside the 50 ms poll, because GetKeyDown
            // is true only on the frame the key goes down. TriggerChanged is called after flipping
            // EnableHUD so anything listening for config changes can react.
            if (Input.GetKeyDown(config.ToggleKey.Value))
            {
                config.EnableHUD.Value = !config.EnableHUD.Value;
                ModConfig.TriggerChanged();
            }

            _pollTimer += Time.deltaTime;
            // 0.050 s sets an upper rate of about 20 refreshes per second; slower frame rates give
            // fewer.
            if (_pollTimer >= 0.050f)
            {
                _pollTimer = 0f;
                UpdateHUD();
            }
        }

        /// <summary>
        /// Picks which player's stats to show and which card, if any, to preview, then hands both
        /// to the HUD view.
        /// </summary>
        private void UpdateHUD()
        {
            if (_hudView == null) return;

            ModConfig config = ModConfig.Instance;
            Player localPlayer = GetLocalPlayer();
            // Without a resolvable local player there is nothing to show, so the HUD is hidden for
            // this poll.
            if (localPlayer == null)
            {
                _hudView.SetVisible(false);
                return;
            }

            bool pickActive = InPickPhase;
            bool battleActive = InBattlePhase;

            // Pick Target Resolving
            Player targetPlayer = localPlayer;
            // During a draft outside battle, with ShowActivePickerInDraft enabled, the HUD follows
            // whoever is picking. If no picker is found it stays on the local player.
            if (pickActive && !battleActive && config != null && config.ShowActivePickerInDraft.Value)
            {
                Player currentPicker = GetCurrentPicker();
                if (currentPicker != null)
                {
                    targetPlayer = currentPicker;
                }
            }

            // Hovered Card read only while the target player is picking
            CardInfo cardToPreview = null;
            // A card preview is read only when the displayed player is the one currently choosing,
            // so a hovered card is never paired with a player who is not picking.
            if (!battleActive && IsPlayerPicking(targetPlayer))
            {
                cardToPreview = GetCurrentlyHoveredCard();
            }

            _hudView.SetHoveredCard(targetPlayer, cardToPreview);
            // The second argument is true whenever a card is being previewed or a pick phase is
            // active, even if no card is hovered.
            _hudView.UpdateStatsDisplay(targetPlayer, cardToPreview != null || pickActive, battleActive);
        }

        // =========================================================
        // UNIFIED CLEAN PICK PHASE & CARD READER HELPERS
        // =========================================================

        public static PickerType GetCardChoicePickerType(CardChoice choice)
        {
            // A null choice, a missing field or a failed cast all fall back to PickerType.Player.
            if (choice == null || _pickerTypeField == null) return PickerType.Player;
            try { return (PickerType)_pickerTypeField.GetValue(choice); }
            catch { return PickerType.Player; }
        }

        /// <summary>
        /// First matches the player by reference against the bot manager's list. If that does not
        /// match, it looks for AI components by type name string, which needs no compile-time
        /// reference to the bot mod. A null player or any exception gives false.
        /// </summary>
        public static bool IsBot(Player player)
        {
            if (player == null) return false;
            try
            {
                if (_botsManagerInstanceProp != null && _botsManagerBotListProp != null)
                {
                    var botsManager = _botsManagerInstanceProp.GetValue(null);
                    if (botsManager != null)
                    {
                        var botList = _botsManagerBotListProp.GetValue(botsManager) as System.Collections.IEnumerable;
                        if (botList != null)
                        {
                            foreach (object bot in botList)
                            {
                                Player bp = bot as Player;
                                if (bp != null && bp == player)
                                    return true;
                            }
                        }
                    }
                }

                // Fallback: Check standard RWB component presence
                if (player.GetComponent("PlayerAIBase") != null ||
                    player.GetComponent("PlayerAIPhilip") != null ||
                    player.GetComponent("AIAttackModule") != null ||
                    player.GetComponent("AIModuleBase") != null)
                    return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns the handler's pickerAIPicking flag. When the bot mod is absent, the handler is
        /// null or the read fails, the result is false.
        /// </summary>
        public static bool IsBotPicking()
        {
            try
            {
                if (_botPickerInstanceProp != null && _botPickerAIPickingField != null)
                {
                    var handler = _botPickerInstanceProp.GetValue(null);
                    if (handler != null)
                    {
                        return (bool)_botPickerAIPickingField.GetValue(handler);
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Linear scan that returns the first player with a matching playerID. It returns null if
        /// there is no match, no player list, or an exception.
        /// </summary>
        public static Player FindPlayerById(int id)
        {
            try
            {
                if (PlayerManager.instance != null && PlayerManager.instance.players != null)
                {
                    foreach (Player p in PlayerManager.instance.players)
                    {
                        if (p != null && p.playerID == id)
                            return p;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// When EP's phase is active, the answer always comes from EP state or falls back to the
        /// local player, and later stages are never consulted. The bot stage does not check
        /// IsPicking; the stock stage does. Example: a team pick with pickrID 1 and members [human
        /// A, bot B] gives B while bots pick. Otherwise it gives the local player if that player is
        /// on team 1, else A. Any failure returns the local player.
        /// </summary>
        public static Player GetCurrentPicker()
        {
            try
            {
                // 1. EveryonePicks (EP) Session States
                if (_epPhaseActiveField != null)
                {
                    bool epActive = false;
                    try { epActive = (bool)_epPhaseActiveField.GetValue(null); } catch { }
                    if (epActive)
                    {
                        bool localPickActive = false;
                        // -1 stands for "no session player", and the >= 0 check below rejects it.
                        int currentSessionPlayer = -1;
                        try
                        {
                            localPickActive = _epLocalPickActiveField != null ? (bool)_epLocalPickActiveField.GetValue(null) : false;
                            currentSessionPlayer = _epCurrentSessionPlayerField != null ? (int)_epCurrentSessionPlayerField.GetValue(null) : -1;
                        }
                        catch { }

                        if (localPickActive && currentSessionPlayer >= 0)
                        {
                            Player epPlayer = FindPlayerById(currentSessionPlayer);
                            if (epPlayer != null) return epPlayer;
                        }
                        // EP is active but its session gives no usable player, so the local player
                        // is assumed.
                        return GetLocalPlayer();
                    }
                }

                // 2. RoundsWithBots AI picking active?
                if (IsBotPicking())
                {
                    CardChoice c = CardChoice.instance;
                    if (c != null)
                    {
                        PickerType pType = GetCardChoicePickerType(c);
                        if (pType == PickerType.Player)
                        {
                            Player botPlayer = FindPlayerById(c.pickrID);
                            if (botPlayer != null) return botPlayer;
                        }
                        else if (pType == PickerType.Team)
                        {
                            var members = PlayerManager.instance?.GetPlayersInTeam(c.pickrID);
                            if (members != null && members.Length > 0)
                            {
                                foreach (var member in members)
                                {
                                    if (member != null && IsBot(member))
                                        return member;
                                }
                                // No bot was found in the team, so the first listed member stands
                                // in.
                                return members[0];
                            }
                        }
                    }
                }

                // 3. Standard Unmodded CardChoice.instance.pickrID tracker
                CardChoice cc = CardChoice.instance;
                if (cc != null && cc.IsPicking)
                {
                    PickerType pType = GetCardChoicePickerType(cc);
                    if (pType == PickerType.Player)
                    {
                        Player p = FindPlayerById(cc.pickrID);
                        if (p != null) return p;
                    }
                    else if (pType == PickerType.Team)
                    {
                        var members = PlayerManager.instance?.GetPlayersInTeam(cc.pickrID);
                        if (members != null && members.Length > 0)
                        {
                            Player localPlayer = GetLocalPlayer();
                            // For team picks the local player is preferred when on the picking
                            // team, so a team's HUD shows its own player rather than whichever
                            // member is listed first.
                            if (localPlayer != null && localPlayer.teamID == cc.pickrID)
                                return localPlayer;
                            return members[0];
                        }
                    }
                }

                return GetLocalPlayer();
            }
            catch { return GetLocalPlayer(); }
        }

        /// <summary>
        /// Answers for one given player, using the same stage order as GetCurrentPicker. With EP
        /// active, the result is true only when EP's local pick is on and its session id equals
        /// this player's id. While bots pick, human players are always false. A bot is compared
        /// against pickrID by playerID or teamID depending on picker type, and is true when no
        /// CardChoice exists or the picker type is neither of those.
        /// </summary>
        public static bool IsPlayerPicking(Player player)
        {
            if (player == null) return false;
            try
            {
                // 1. EveryonePicks (EP) sequential session pick guard!
                if (_epPhaseActiveField != null)
                {
                    bool epActive = false;
                    try { epActive = (bool)_epPhaseActiveField.GetValue(null); } catch { }
                    if (epActive)
                    {
                        bool localPickActive = false;
                        int currentSessionPlayer = -1;
                        try
                        {
                            localPickActive = _epLocalPickActiveField != null ? (bool)_epLocalPickActiveField.GetValue(null) : false;
                            currentSessionPlayer = _epCurrentSessionPlayerField != null ? (int)_epCurrentSessionPlayerField.GetValue(null) : -1;
                        }
                        catch { }

                        return localPickActive && currentSessionPlayer == player.playerID;
                    }
                }

                // 2. RoundsWithBots AI picking active?
                if (IsBotPicking())
                {
                    if (!IsBot(player)) return false;
                    CardChoice c = CardChoice.instance;
                    if (c != null)
                    {
                        PickerType pType = GetCardChoicePickerType(c);
                        if (pType == PickerType.Player)
                        {
                            return c.pickrID == player.playerID;
                        }
                        else if (pType == PickerType.Team)
                        {
                            return c.pickrID == player.teamID;
                        }
                    }
                    return true;
                }

                // 3. Standard Unmodded CardChoice.instance.pickrID tracker
                CardChoice cc = CardChoice.instance;
                if (cc != null && cc.IsPicking)
                {
                    PickerType pType = GetCardChoicePickerType(cc);
                    if (pType == PickerType.Player)
                    {
                        return cc.pickrID == player.playerID;
                    }
                    else if (pType == PickerType.Team)
                    {
                        return cc.pickrID == player.teamID;
                    }
                }

                // With exactly one player, that player counts as picking whenever no earlier stage
                // returned an answer.
                if (PlayerManager.instance != null && PlayerManager.instance.players != null && PlayerManager.instance.players.Count == 1)
                    return true;

                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// First choice is a non-bot whose Photon view IsMine, meaning this client owns it. Next is
        /// the first non-bot in the list, and last is the first player even if it is a bot. An
        /// empty list or any exception gives null.
        /// </summary>
        public static Player GetLocalPlayer()
        {
            try
            {
                if (PlayerManager.instance == null || PlayerManager.instance.players == null || PlayerManager.instance.players.Count == 0)
                    return null;

                // 1. Authoritative Photon multiplayer ownership flag
                foreach (Player p in PlayerManager.instance.players)
                {
                    if (p != null && !IsBot(p) && p.data != null && p.data.view != null && p.data.view.IsMine)
                        return p;
                }

                // 2. Fallback generic first human player
                foreach (Player p in PlayerManager.instance.players)
                {
                    if (p != null && !IsBot(p))
                        return p;
                }

                return PlayerManager.instance.players[0];
            }
            catch { return null; }
        }

        /// <summary>
        /// Resolves the hovered card across stock and EP setups,
        /// falling back to the most enlarged card on screen.
        /// </summary>
        public static CardInfo GetCurrentlyHoveredCard()
        {
            // All three scans share one rule. A card flagged hovered or selected is returned at
            // once. Otherwise the card with the largest localScale.x above 1.04 is kept, where
            // "card" means the GameObject in the EP and spawned-card stages and the CardVisuals
            // transform in the scene stage.
            try
            {
                // 1. EP multi-session hover cards
                if (_epLocalCardsField != null)
                {
                    try
                    {
                        // EP's localCards entries are treated as GameObjects, and entries of any
                        // other type are skipped.
                        var remoteCards = _epLocalCardsField.GetValue(null) as System.Collections.IEnumerable;
                        if (remoteCards != null)
                        {
                            CardInfo closestCard = null;
                            // A card must be scaled past 1.04 to count. Example with no flags set:
                            // scales 1.00, 1.08 and 1.12 keep the 1.12 card. Equal scales keep the
                            // earlier card because the comparison is strict.
                            float maxScale = 1.04f;

                            foreach (object ci in remoteCards)
                            {
                                GameObject cardGo = ci as GameObject;
                                if (cardGo != null)
                                {
                                    CardVisuals vis = cardGo.GetComponentInChildren<CardVisuals>(true);
                                    if (vis != null)
                                    {
                                        bool hovered = ReadFlag(vis, _isHoveredField);
                                        bool selected = ReadFlag(vis, _isSelectedField);
                                        if (hovered || selected)
                                        {
                                            // The CardInfo may sit on the card root or on any
                                            // child, so both are tried.
                                            CardInfo result = cardGo.GetComponent<CardInfo>() ?? cardGo.GetComponentInChildren<CardInfo>();
                                            if (result != null) return result;
                                        }
                                    }

                                    float sc = cardGo.transform.localScale.x;
                                    if (sc > maxScale)
                                    {
                                        maxScale = sc;
                                        CardInfo result = cardGo.GetComponent<CardInfo>() ?? cardGo.GetComponentInChildren<CardInfo>();
                                        if (result != null) closestCard = result;
                                    }
                                }
                            }

                            // The EP stage ends the search only when it found a card; otherwise
                            // the stock CardChoice stages run next.
                            if (closestCard != null) return closestCard;
                        }
                    }
                    catch { }
                }

                CardChoice cc = CardChoice.instance;
                if (cc != null)
                {
                    // The selection value may be a GameObject, a CardInfo or an int index into
                    // spawnedCards, and each form is handled below.
                    object rawSelected = _currentlySelectedField?.GetValue(cc) ?? _currentlySelectedProp?.GetValue(cc);
                    if (rawSelected != null)
                    {
                        GameObject selectedGo = rawSelected as GameObject;
                        if (selectedGo != null)
                        {
                            CardInfo result = selectedGo.GetComponent<CardInfo>() ?? selectedGo.GetComponentInChildren<CardInfo>();
                            if (result != null) return result;
                        }
                        else
                        {
                            CardInfo ci = rawSelected as CardInfo;
                            if (ci != null)
                                return ci;
                            else if (rawSelected is int idx)
                            {
                                // The index must be inside the spawned list. Example: idx 2 with 3
                                // spawned cards reads spCards[2], while idx 3 falls through to the
                                // scale scan.
                                if (idx >= 0 && _spawnedCardsField != null)
                                {
                                    List<GameObject> spCards = _spawnedCardsField.GetValue(cc) as List<GameObject>;
                                    if (spCards != null && idx < spCards.Count)
                                    {
                                        GameObject cardGo = spCards[idx];
                                        if (cardGo != null)
                                        {
                                            CardInfo result = cardGo.GetComponent<CardInfo>() ?? cardGo.GetComponentInChildren<CardInfo>();
                                            if (result != null) return result;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Runs when the selection gave no card, applying the same flag-then-largest-scale
                // rule to CardChoice's spawned cards.
                if (cc != null && _spawnedCardsField != null)
                {
                    var spawned = _spawnedCardsField.GetValue(cc) as System.Collections.IEnumerable;
                    if (spawned != null)
                    {
                        CardInfo closestCard = null;
                        float maxScale = 1.04f;

                        foreach (object obj in spawned)
                        {
                            GameObject cardGo = obj as GameObject;
                            if (cardGo != null)
                            {
                                CardVisuals vis = cardGo.GetComponentInChildren<CardVisuals>(true);
                                if (vis != null)
                                {
                                    bool hovered = ReadFlag(vis, _isHoveredField);
                                    bool selected = ReadFlag(vis, _isSelectedField);
                                    if (hovered || selected)
                                    {
                                        CardInfo result = cardGo.GetComponent<CardInfo>() ?? cardGo.GetComponentInChildren<CardInfo>();
                                        if (result != null) return result;
                                    }
                                }

                                float sc = cardGo.transform.localScale.x;
                                if (sc > maxScale)
                                {
                                    maxScale = sc;
                                    CardInfo result = cardGo.GetComponent<CardInfo>() ?? cardGo.GetComponentInChildren<CardInfo>();
                                    if (result != null) closestCard = result;
                                }
                            }
                        }

                        if (closestCard != null) return closestCard;
                    }
                }

                // 4. Fall back to scene search for any CardVisuals currently hovered or scaled
                CardVisuals[] allVis = UnityEngine.Object.FindObjectsOfType<CardVisuals>();
                if (allVis != null && allVis.Length > 0)
                {
                    CardInfo closestCard = null;
                    float maxScale = 1.04f;

                    foreach (CardVisuals v in allVis)
                    {
                        if (v == null || !v.gameObject.activeInHierarchy) continue;

                        if (ReadFlag(v, _isHoveredField) || ReadFlag(v, _isSelectedField))
                        {
                            // This scan starts from the visuals component rather than the card
                            // root, so CardInfo is searched upward through its parents before
                            // checking the component's own object.
                            CardInfo result = v.GetComponentInParent<CardInfo>() ?? v.GetComponent<CardInfo>();
                            if (result != null) return result;
                        }

                        float sc = v.transform.localScale.x;
                        if (sc > maxScale)
                        {
                            maxScale = sc;
                            CardInfo result = v.GetComponentInParent<CardInfo>() ?? v.GetComponent<CardInfo>();
                            if (result != null) closestCard = result;
                        }
                    }

                    if (closestCard != null) return closestCard;
                }
            }
            catch { }

            // Reached when no stage found a card, or when an exception escaped outside the inner
            // EP try.
            return null;
        }

        /// <summary>
        /// Returns false for a null component, a missing field, a non-bool value or a failed read,
        /// so a missing flag never marks a card as hovered.
        /// </summary>
        private static bool ReadFlag(CardVisuals visuals, FieldInfo field)
        {
            if (visuals == null || field == null) return false;
            try { return (bool)field.GetValue(visuals); }
            catch { return false; }
        }
    }
}
