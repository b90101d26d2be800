// Stand-in for the game's players and match state: players, their character data, stat
// modifiers, health and block, the player and game managers, skin colours and the network view.
// Managers set their static instance in Awake, as the game does; the host wires the rest.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Player : MonoBehaviour
{
    public CharacterData data;
    public int playerID;
    public int teamID;
}

public class PlayerManager : MonoBehaviour
{
    public static PlayerManager instance;
    public List<Player> players = new List<Player>();

    private void Awake() => instance = this;

    public Player[] GetPlayersInTeam(int teamID) => players.Where(p => p != null && p.teamID == teamID).ToArray();
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public bool isPlaying;
    public bool battleOngoing;

    private void Awake() => instance = this;
}

public class CharacterData : MonoBehaviour
{
    public float health = 100f;
    public float maxHealth = 100f;
    public int jumps = 1;
    public CharacterStatModifiers stats;
    public Block block;
    public WeaponHandler weaponHandler;
    public HealthHandler healthHandler;
    public Photon.Pun.PhotonView view;
    public List<CardInfo> currentCards = new List<CardInfo>();
}

// On a player these are its values; on a card, what the card changes (multipliers of 1, or 0 to
// leave a multiplier alone, and amounts to add).
public class CharacterStatModifiers : MonoBehaviour
{
    public float health = 1f;
    public float movementSpeed = 1f;
    public float jump = 1f;
    public float sizeMultiplier = 1f;
    public float gravity = 1f;
    public float regen;
    public float lifeSteal;
    public int respawns;
    public int numberOfJumps;
    public float secondsToTakeDamageOver;
}

public class HealthHandler : MonoBehaviour
{
    public float regeneration;
}

public class Block : MonoBehaviour
{
    public float cooldown = 4f;
    public float cdMultiplier = 1f;
    public float cdAdd;
    public int additionalBlocks;
    public float forceToAdd;
    public float forceToAddUp;

    // Seconds between blocks: flat additions first, then the multiplier.
    public float Cooldown() => (cooldown + cdAdd) * cdMultiplier;
}

public class StatsWhenFullHP : MonoBehaviour { }

public class PlayerSkin
{
    public Color color;
}

public static class PlayerSkinBank
{
    private static readonly Color[] Colors =
    {
        new Color(1f, 0.55f, 0.2f), new Color(0.2f, 0.6f, 1f), new Color(0.95f, 0.3f, 0.35f), new Color(0.3f, 0.85f, 0.4f)
    };

    public static PlayerSkin GetPlayerSkinColors(int team) => new PlayerSkin { color = Colors[team % Colors.Length] };
}

namespace Photon.Pun
{
    // The client owns the view of the player it controls.
    public class PhotonView : MonoBehaviour
    {
        public bool IsMine { get; set; }
        public Photon.Realtime.Player Owner { get; set; }
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public string NickName { get; set; }
    }
}
