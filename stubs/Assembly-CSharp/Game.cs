// Stand-in for the game's round, lobby, characters and scoring: game mode and phase, the lobby
// manager with its network client, characters that HOST moves, the score keeper and the Steam
// matchmaker's lobby. Not the game: only what the plug-in calls, plus the handles marked HOST.
using System.Collections.Generic;
using System.Linq;
using Steamworks;
using UnityEngine;
using UnityEngine.Networking;

public class GameState
{
    public enum GameMode { FreePlay, Party, Challenge }
}

public class GameSettings
{
    static readonly GameSettings instance = new GameSettings();
    public GameState.GameMode GameMode = GameState.GameMode.FreePlay;
    public static GameSettings GetInstance() => instance;
}

public class GameControl : MonoBehaviour
{
    public enum GamePhase { Lobby, Placing, Falling, Playing, Scoring }
    public GamePhase Phase = GamePhase.Lobby;
}

public class LobbyManager : MonoBehaviour
{
    public static LobbyManager instance;
    public bool IsHost = true;
    public bool IsInOnlineGame;
    public NetworkClient client;
    public GameControl CurrentGameController;

    void Awake() => instance = this;

    /// <summary>Remote players connected to this host.</summary>
    public int CountClients() => IsHost ? NetworkServer.connections.Count(c => c.hostId != -1) : 0;
}

public class Character : NetworkBehaviour
{
    public bool Dead, Dying, Frozen, Waiting, Success, isGhost, OnGround;
    public int networkNumber;
    public Transform Feet;
    bool dancing;
    public string DeathCause;
    public int KilledBy = -1;
    public Vector2 Impulse;

    public void Freeze(bool a, bool b, bool c) => Frozen = true;
    public void Unfreeze() => Frozen = false;

    public void KillCharacter(string cause, bool a, int killer, bool b)
    {
        Dead = true;
        dancing = false;
        DeathCause = cause;
        KilledBy = killer;
    }

    public void AddImpulse(Vector2 impulse, float duration, bool resetVelocity)
    {
        Impulse += impulse;
        if (impulse.y > 0f) OnGround = dancing = false;
    }

    /// <summary>HOST: a character for player number n, this game's own or a remote one.</summary>
    public static Character Spawn(string name, int networkNumber, bool localAuthority)
    {
        var go = new GameObject(name);
        go.AddComponent<SpriteRenderer>().sortingLayerName = "Characters";
        var feet = new GameObject("Feet");
        feet.transform.SetParent(go.transform, false);
        feet.transform.localPosition = new Vector3(0f, -0.5f, 0f);
        NetworkServer.Spawn(go, localAuthority);
        Character c = go.AddComponent<Character>();
        c.networkNumber = networkNumber;
        c.Feet = feet.transform;
        return c;
    }

    /// <summary>HOST: walks (or lands) with its feet at that point; a frozen or dead one stays put.</summary>
    public void StandAt(Vector3 feet, bool onGround = true)
    {
        if (Frozen || Dead) return;
        transform.position = feet - Feet.localPosition;
        OnGround = onGround;
        dancing &= onGround;
    }

    /// <summary>HOST: dancing needs the ground under it and no freeze.</summary>
    public void Dance(bool on)
    {
        if (!Frozen && !Dead) dancing = on && OnGround;
    }

    /// <summary>HOST: reaches the goal.</summary>
    public void ReachGoal()
    {
        if (!Frozen && !Dead) Success = true;
    }
}

public class PointBlock
{
    public enum pointBlockType { coin, goal, kill, trap }
    public readonly pointBlockType type;
    public readonly int playerNumber;
    public PointBlock(pointBlockType type, int playerNumber) { this.type = type; this.playerNumber = playerNumber; }
}

public class ScoreKeeper : MonoBehaviour
{
    public static ScoreKeeper Instance;
    /// <summary>HOST: the rules' switch for coin points.</summary>
    public bool CoinPointsOn = true;
    public readonly List<PointBlock> Points = new List<PointBlock>();

    void Awake() => Instance = this;

    /// <summary>Records the point for its player; false when the rules have coin points off.</summary>
    public bool AwardPoint(PointBlock point, bool sendEvent)
    {
        if (point.type == PointBlock.pointBlockType.coin && !CoinPointsOn) return false;
        Points.Add(point);
        return true;
    }
}

public class SteamMatchmaker : MonoBehaviour
{
    public class Lobby
    {
        public CSteamID LobbyID;
        public bool IsValid() => LobbyID.IsValid();
    }

    public Lobby SteamLobby;
}
