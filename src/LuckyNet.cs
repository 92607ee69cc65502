/*
 * Attaches a four-field luck wheel to placed blocks: when a locally controlled character stands
 * alone on the block, optionally dancing, it is frozen and the wheel spins to a death, coin or
 * neutral field. LuckyNet checks once per second whether every Steam lobby member has published
 * the same mod version in lobby member data. If they all have, the host picks each spin and
 * broadcasts it over UNET; otherwise every instance picks its own spins. A client's TryCapture
 * sends a request, which the host's OnRequest passes to HostHandleRequest and HostAccept; clients
 * then start the spin in OnSpinFromHost, or release the character in OnDeniedByHost. Each trap
 * moves through Idle, Requesting, Spinning and Cooldown, while the traps share the character scan
 * and the per-round spin counts that raise the risk level.
 */
using System;
using System.Collections.Generic;
using Steamworks;
using UnityEngine;
using UnityEngine.Networking;

namespace UCHLuckyWheel
{
    // Ein einziges Kriterium: nutzen alle Mitspieler diesen Mod in derselben Version,
    // schaltet der Mod auf Host-entscheidet. Sonst bleibt jeder seinen eigenen Rädern treu.

    /// <summary>
    /// Nachrichten des Glücksrads.
    /// </summary>
    class WheelMsg : MessageBase
    {
        /// <summary>
        /// Matched against Placeable.ID by FindByBlockId on the receiving side.
        /// </summary>
        public int BlockId;
        /// <summary>
        /// NetworkInstanceId value, resolved back to a Character by FindCharacter.
        /// </summary>
        public uint CharNetId;
        public int Level;    // Risiko-Stufe: +1 Todfeld pro Stufe, +1 Auszahlung pro Münztreffer
        public int Field;    // 0 .. 3
        /// <summary>
        /// Spin length in seconds; HostAccept never sends less than 0.5.
        /// </summary>
        public float Duration;
        public int DeathFields;   // the host's death and coin fields at Level; each client's config may differ
        public int CoinFields;

        /// <summary>
        /// Field order must match Deserialize exactly, since the reader has no field names. A
        /// request carries only BlockId and CharNetId; the other fields go out as zero.
        /// </summary>
        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(BlockId);
            writer.Write(CharNetId);
            writer.Write(Level);
            writer.Write(Field);
            writer.Write(Duration);
            writer.Write(DeathFields);
            writer.Write(CoinFields);
        }

        /// <summary>
        /// Reads in the same order Serialize writes. Sync is only enabled when all members report
        /// the same Plugin.Version, so both sides use this layout.
        /// </summary>
        public override void Deserialize(NetworkReader reader)
        {
            BlockId = reader.ReadInt32();
            CharNetId = reader.ReadUInt32();
            Level = reader.ReadInt32();
            Field = reader.ReadInt32();
            Duration = reader.ReadSingle();
            DeathFields = reader.ReadInt32();
            CoinFields = reader.ReadInt32();
        }
    }

    /// <summary>
    /// Polls the lobby, publishes this player's mod version, registers the message handlers and
    /// decides whether wheel outcomes are host-driven.
    /// </summary>
    class LuckyNet : MonoBehaviour
    {
        /// <summary>
        /// Message type ids. Handlers are looked up by these numbers, so every player needs the
        /// same values.
        /// </summary>
        const short MsgRequest = 20101;
        const short MsgSpin = 20102;
        const short MsgDenied = 20103;
        /// <summary>
        /// Lobby member data key under which each player stores Plugin.Version; AllHaveMod reads it
        /// for every member.
        /// </summary>
        const string PresenceKey = "uchluckywheel";

        /// <summary>
        /// Seconds of unscaled time between two Tick runs.
        /// </summary>
        const float TickInterval = 1f;

        internal static bool NetEnabled { get { return netEnabled; } }
        internal static string Status
        {
            // Text used in log lines; in local mode it includes the reason from the last
            // SetEnabled call.
            get { return netEnabled ? "abgestimmt mit allen Spielern" : "lokal (" + reason + ")"; }
        }

        /// <summary>
        /// Shared by all instances and changed only through SetEnabled.
        /// </summary>
        static bool netEnabled;
        static string reason = "keine Lobby";
        /// <summary>
        /// Holds the last exception message so that a repeating failure is logged once rather than
        /// every second.
        /// </summary>
        string lastError = "";
        float nextTick;

        static bool IsHost
        {
            get { LobbyManager lm = LobbyManager.instance; return lm != null && lm.IsHost; }
        }

        /// <summary>
        /// True when sync is off, so each player decides locally, or when this player is the host,
        /// which decides for everyone.
        /// </summary>
        internal static bool IsArbiter { get { return !netEnabled || IsHost; } }

        // Online, aber nicht mit allen Spielern abgestimmt.
        internal static bool OnlineWithoutMod
        {
            get
            {
                LobbyManager lm = LobbyManager.instance;
                // A host without connected clients is not counted, because nobody else could
                // disagree about the outcome.
                return lm != null && !netEnabled && (!lm.IsHost || lm.CountClients() > 0);
            }
        }

        void Update()
        {
            // Uses unscaled time so ticks keep running when the game's timeScale is 0.
            if (Time.unscaledTime < nextTick)
            {
                return;
            }
            // The next tick is scheduled before Tick runs, so a throwing Tick is retried once per
            // interval and not every frame.
            nextTick = Time.unscaledTime + TickInterval;
            try
            {
                Tick();
            }
            catch (Exception e)
            {
                if (e.Message != lastError)
                {
                    lastError = e.Message;
                    Plugin.Log.LogWarning("[Net] Fehler bei der Abstimmung, Rad läuft lokal: " + e);
                }
                // Any exception drops back to local wheels, whether or not it was logged.
                SetEnabled(false, "Fehler");
            }
        }

        /// <summary>
        /// The order matters: lobby and config checks first, then the own version is published,
        /// then handlers are registered, and only then is the whole lobby evaluated.
        /// </summary>
        void Tick()
        {
            LobbyManager lm = LobbyManager.instance;
            if (lm == null || !Plugin.NetSync.Value)
            {
                // Without a lobby manager, or with NetSync off in config, nothing is published or
                // registered.
                SetEnabled(false, lm == null ? "keine Lobby" : "per Config aus");
                return;
            }

            CSteamID id = FindSteamLobby();

            // The write happens only when the stored value differs, so the lobby data is not
            // rewritten every second.
            if (id.IsValid() &&
                SteamMatchmaking.GetLobbyMemberData(id, SteamUser.GetSteamID(), PresenceKey) != Plugin.Version)
            {
                SteamMatchmaking.SetLobbyMemberData(id, PresenceKey, Plugin.Version);
                Plugin.LogVerbose("[Net] Version " + Plugin.Version + " in der Steam-Lobby eingetragen");
            }

            // Handlers are registered again on every tick, so a client or server created later
            // receives them within one interval.
            if (lm.client != null)
            {
                lm.client.RegisterHandler(MsgSpin, OnSpin);
                lm.client.RegisterHandler(MsgDenied, OnDenied);
            }
            // Only the host's server accepts spin requests.
            if (lm.IsHost && NetworkServer.active)
            {
                NetworkServer.RegisterHandler(MsgRequest, OnRequest);
            }

            string why;
            SetEnabled(AllHaveMod(id, out why), why);
        }

        static void SetEnabled(bool value, string why)
        {
            // The log line is written only when the enabled flag or the reason text actually
            // changes.
            if (value != netEnabled || why != reason)
            {
                netEnabled = value;
                reason = why;
                Plugin.Log.LogInfo("[Net] Glücksrad: " + Status);
            }
        }

        /// <summary>
        /// Returns CSteamID.Nil when no matchmaker or valid lobby exists; AllHaveMod then reports
        /// no Steam lobby and Tick skips the version write.
        /// </summary>
        static CSteamID FindSteamLobby()
        {
            SteamMatchmaker mm = UnityEngine.Object.FindObjectOfType<SteamMatchmaker>();
            if (mm == null || mm.SteamLobby == null || !mm.SteamLobby.IsValid())
            {
                return CSteamID.Nil;
            }
            return mm.SteamLobby.LobbyID;
        }

        /// <summary>
        /// Needs at least two members, and every member, this player included, must report exactly
        /// Plugin.Version. The first mismatch ends the loop and names that member: an empty value
        /// gives the "has no mod" reason, another version gives the version reason.
        /// </summary>
        static bool AllHaveMod(CSteamID lobby, out string why)
        {
            if (!lobby.IsValid())
            {
                why = "keine Steam-Lobby";
                return false;
            }
            int n = SteamMatchmaking.GetNumLobbyMembers(lobby);
            if (n < 2)
            {
                why = "keine Mitspieler";
                return false;
            }
            for (int i = 0; i < n; i++)
            {
                CSteamID id = SteamMatchmaking.GetLobbyMemberByIndex(lobby, i);
                string presence = SteamMatchmaking.GetLobbyMemberData(lobby, id, PresenceKey);
                if (presence != Plugin.Version)
                {
                    string name = SteamFriends.GetFriendPersonaName(id);
                    why = string.IsNullOrEmpty(presence)
                         ? "'" + name + "' hat den Mod nicht"
                         : "'" + name + "' hat Version " + presence + " statt " + Plugin.Version;
                    return false;
                }
            }
            why = "";
            return true;
        }

        /// <summary>
        /// Only the ids are filled in. If no client exists, nothing is sent, and the trap waits in
        /// Requesting until its timeout.
        /// </summary>
        internal static void SendRequest(int blockId, uint charNetId)
        {
            LobbyManager lm = LobbyManager.instance;
            if (lm != null && lm.client != null)
            {
                lm.client.Send(MsgRequest, new WheelMsg { BlockId = blockId, CharNetId = charNetId });
            }
        }

        /// <summary>
        /// Does nothing unless sync is on and this player is the host. Connections that are null or
        /// have hostId -1 are skipped, and OnSpin also ignores the message on the host.
        /// </summary>
        internal static void BroadcastSpin(int blockId, uint charNetId, int level, int field, float duration, int deathFields, int coinFields)
        {
            if (!netEnabled || !IsHost)
            {
                return;
            }
            WheelMsg msg = new WheelMsg { BlockId = blockId, CharNetId = charNetId, Level = level, Field = field, Duration = duration,
                                          DeathFields = deathFields, CoinFields = coinFields };
            foreach (NetworkConnection conn in NetworkServer.connections)
            {
                if (conn != null && conn.hostId != -1)
                {
                    conn.Send(MsgSpin, msg);
                }
            }
        }

        /// <summary>
        /// Runs on the host. On rejection the same message is sent back to the requester only, so
        /// it can match its pending character. On acceptance there is no direct reply; the
        /// requester learns of the spin from BroadcastSpin.
        /// </summary>
        static void OnRequest(NetworkMessage netMsg)
        {
            WheelMsg msg = netMsg.ReadMessage<WheelMsg>();
            if (!LuckyWheelTrap.HostHandleRequest(msg.BlockId, msg.CharNetId))
            {
                netMsg.conn.Send(MsgDenied, msg);
            }
        }

        static void OnSpin(NetworkMessage netMsg)
        {
            WheelMsg msg = netMsg.ReadMessage<WheelMsg>();
            // Auf dem Host traf die Nachricht schon in HostAccept; der lokale Client
            // bekommt sie ebenfalls und würde die Drehung doppelt starten.
            if (!IsHost)
            {
                LuckyWheelTrap.OnSpinFromHost(msg.BlockId, msg.CharNetId, msg.Level, msg.Field, msg.Duration, msg.DeathFields, msg.CoinFields);
            }
        }

        /// <summary>
        /// Ignored by OnDeniedByHost unless that trap is still requesting for the same character.
        /// </summary>
        static void OnDenied(NetworkMessage netMsg)
        {
            WheelMsg msg = netMsg.ReadMessage<WheelMsg>();
            LuckyWheelTrap.OnDeniedByHost(msg.BlockId, msg.CharNetId);
        }
    }

    /// <summary>
    /// Component on a Placeable block. Detection runs in FixedUpdate, while spin animation,
    /// timeouts and cooldown run in Update.
    /// </summary>
    class LuckyWheelTrap : MonoBehaviour
    {
        // Vier Felder in fester Reihenfolge; der Zeiger steht oben.
        // Zuerst die Todfelder, darauf die Münzfelder, der Rest neutral.
        internal const int FieldCount = 4;
        /// <summary>
        /// Death cause string passed to KillCharacter.
        /// </summary>
        const string DeathCause = "LuckyWheel";

        /// <summary>
        /// Seconds after every spin or abort before the trap can capture again.
        /// </summary>
        const float CooldownSeconds = 1f;
        /// <summary>
        /// Unscaled seconds a client waits for the host's answer before it unfreezes the character.
        /// </summary>
        const float RequestTimeout = 1.5f;
        /// <summary>
        /// Pause after a denial or timeout before this trap tries another capture.
        /// </summary>
        const float RetryDelay = 0.4f;
        const float CharacterScanInterval = 0.5f;
        /// <summary>
        /// Extra full rotations added to the end angle so every spin turns visibly before stopping.
        /// </summary>
        const int FullTurns = 5;

        const float PointerScale = 1.5f;
        /// <summary>
        /// Local distance by which the pointer is moved down into the wheel's drawn rim.
        /// </summary>
        const float PointerOverlap = 0.05f;
        // Alle Glücksräder teilen sich einen Figurenscan.
        static float nextCharacterScan;
        /// <summary>
        /// Refreshed at most every CharacterScanInterval seconds; entries can be destroyed objects
        /// between scans, hence the null checks.
        /// </summary>
        static Character[] characters = new Character[0];

        /// <summary>
        /// Harmony field reference for reading Character's non-public "dancing" flag.
        /// </summary>
        static readonly HarmonyLib.AccessTools.FieldRef<Character, bool> dancingField =
            HarmonyLib.AccessTools.FieldRefAccess<Character, bool>("dancing");

        static bool IsDancing(Character c) { return dancingField(c); }

        /// <summary>
        /// Normal cycle: Idle, then Requesting (clients only), Spinning, Cooldown, and back to
        /// Idle.
        /// </summary>
        enum State { Idle, Requesting, Spinning, Cooldown }

        internal static int DeathFieldCount
        {
            get { return Mathf.Clamp(Plugin.DeathFields.Value, 0, FieldCount); }
        }

        internal static int CoinFieldCount
        {
            // Clamped to what the death fields leave; for example, DeathFields 3 and CoinFields 2
            // give 1 coin field.
            get { return Mathf.Clamp(Plugin.CoinFields.Value, 0, FieldCount - DeathFieldCount); }
        }

        internal static readonly List<LuckyWheelTrap> All = new List<LuckyWheelTrap>();

        // Drehungen pro Figur und Runde; jede Drehung steigert die Risiko-Stufe.
        static readonly Dictionary<Character, int> spinsThisRound = new Dictionary<Character, int>();

        // Risiko-Stufe einer Figur, wie sie beim nächsten Treffer gilt (Obergrenze per Config).
        internal static int RiskLevelOf(Character c)
        {
            // Returns 0 when risk levels are disabled or no character is given.
            if (!Plugin.RiskLevels.Value || c == null)
            {
                return 0;
            }
            int spins;
            spinsThisRound.TryGetValue(c, out spins);
            // Capped by MaxRiskLevel, with negative limits treated as 0; for example, 3 spins with
            // MaxRiskLevel 2 give level 2.
            return Mathf.Min(spins, Mathf.Max(0, Plugin.MaxRiskLevel.Value));
        }

        /// <summary>
        /// Level 0 uses the configured count as it is. Higher levels add one death field per level
        /// but never more than 3; for example, DeathFields 1 at level 2 gives min(3, 3) = 3.
        /// </summary>
        internal static int DeathFieldsAt(int level)
        {
            return level == 0 ? DeathFieldCount : Mathf.Min(DeathFieldCount + level, FieldCount - 1);
        }

        internal static int CoinFieldsAt(int level)
        {
            // For example, DeathFields 1, CoinFields 2 at level 2: death fields 3, coin fields
            // min(2, 4 - 3) = 1, and no neutral field.
            return Mathf.Clamp(Plugin.CoinFields.Value, 0, FieldCount - DeathFieldsAt(level));
        }

        internal static int CoinPayoutAt(int level)
        {
            // Level 0 pays 1 coin, level 2 pays 3.
            return 1 + level;
        }

        internal static void ResetRiskLevels()
        {
            // Clears the counts and logs only when at least one character has spun.
            if (spinsThisRound.Count > 0)
            {
                spinsThisRound.Clear();
                Plugin.LogVerbose("[Wheel] Risiko-Stufen zurückgesetzt");
            }
        }

        /// <summary>
        /// -1 forces the first ShowLevel call to assign a sprite.
        /// </summary>
        int builtLayout = -1;
        /// <summary>
        /// Field counts of the current or last spin, set by ShowLevel and read by OutcomeOf.
        /// </summary>
        int spinDeathFields = 1;

        int spinCoinFields = 1;
        /// <summary>
        /// Part of the sprite radius where the drawn rim lies; it scales the wheel and places the
        /// pointer.
        /// </summary>
        float rim = 1f;

        /// <summary>
        /// Fields are ordered death, coin, neutral. With 2 death and 1 coin field, fields 0 and 1
        /// are death, 2 is coin, 3 is nothing.
        /// </summary>
        WheelOutcome OutcomeOf(int field)
        {
            if (field < spinDeathFields)
            {
                return WheelOutcome.Death;
            }
            if (field >= spinDeathFields + spinCoinFields)
            {
                return WheelOutcome.Nothing;
            }
            return WheelOutcome.Coin;
        }
        Placeable block;
        GameObject visualRoot;
        Transform wheel;
        State state = State.Idle;
        /// <summary>
        /// Character held during the current spin; null for demo spins or when the host's character
        /// is not found.
        /// </summary>
        Character captive;
        float spinStart, spinDuration, endAngle;
        int result;
        float cooldownUntil;
        /// <summary>
        /// Character frozen while this client waits for the host's answer.
        /// </summary>
        Character pending;
        /// <summary>
        /// Uses unscaled time, like the check in Update.
        /// </summary>
        float requestDeadline;
        float retryAfter;
        /// <summary>
        /// Limits the "waiting" log line to one every 2 seconds.
        /// </summary>
        float nextWaitLog;
        /// <summary>
        /// Level of the current spin; Finish uses it for the coin payout.
        /// </summary>
        int spinLevel;
        SpriteRenderer pointerRenderer;
        // Zuletzt freigegebene Figur: der Figurenscan fängt sie erst wieder, wenn sie den
        // Block verlassen hat.
        Character immune;
        /// <summary>
        /// Registers in All so messages can find the trap by block id. The visual is built here,
        /// before any spin.
        /// </summary>
        void Awake()
        {
            block = GetComponent<Placeable>();
            All.Add(this);
            BuildVisual();
            Plugin.LogVerbose("[Wheel] Falle an Block '" + name + "' angebracht");
        }

        /// <summary>
        /// visualRoot has no parent, so it does not follow the block's active state and has to be
        /// shown and hidden by hand.
        /// </summary>
        void OnEnable()
        {
            if (visualRoot != null)
            {
                visualRoot.SetActive(true);
            }
        }

        void OnDisable()
        {
            if (visualRoot != null)
            {
                visualRoot.SetActive(false);
            }
        }

        /// <summary>
        /// Unfreezes a pending or captive character so no one stays frozen after the block is gone;
        /// the parentless visual is destroyed explicitly.
        /// </summary>
        void OnDestroy()
        {
            All.Remove(this);
            ReleasePending();
            ReleaseCaptive("Block entfernt");
            if (visualRoot != null)
            {
                UnityEngine.Object.Destroy(visualRoot);
            }
        }

        /// <summary>
        /// The wheel and pointer are children of visualRoot. The sorting layer is copied from the
        /// block's first SpriteRenderer, and orders +2 and +3 draw the pointer above the wheel and
        /// both above the block.
        /// </summary>
        void BuildVisual()
        {
            visualRoot = new GameObject("LuckyWheelVisual");

            GameObject wheelObj = new GameObject("Wheel");
            wheelObj.transform.SetParent(visualRoot.transform, false);
            wheel = wheelObj.transform;
            SpriteRenderer wheelRenderer = wheelObj.AddComponent<SpriteRenderer>();

            GameObject pointer = new GameObject("Pointer");
            pointer.transform.SetParent(visualRoot.transform, false);
            pointer.transform.localScale = Vector3.one * PointerScale;
            pointerRenderer = pointer.AddComponent<SpriteRenderer>();
            pointerRenderer.sprite = WheelGraphics.PointerSprite;

            SpriteRenderer blockRenderer = GetComponentInChildren<SpriteRenderer>();
            if (blockRenderer != null)
            {
                wheelRenderer.sortingLayerID = blockRenderer.sortingLayerID;
                pointerRenderer.sortingLayerID = blockRenderer.sortingLayerID;
            }
            int baseOrder = blockRenderer != null ? blockRenderer.sortingOrder : 0;
            wheelRenderer.sortingOrder = baseOrder + 2;
            pointerRenderer.sortingOrder = baseOrder + 3;
            ShowLevel(0, DeathFieldsAt(0), CoinFieldsAt(0));

            UpdateVisualPosition();
        }

        /// <summary>
        /// The layout key is deathFields * 10 + coinFields, unique because both are 0..4 (2 death,
        /// 1 coin gives 21). The sprite and rim are only replaced when the key changes. The pointer
        /// is white at level 0, orange at level 1 and red above that.
        /// </summary>
        void ShowLevel(int level, int deathFields, int coinFields)
        {
            spinLevel = level;
            spinDeathFields = deathFields;
            spinCoinFields = coinFields;
            int layout = spinDeathFields * 10 + spinCoinFields;
            if (layout != builtLayout && wheel != null)
            {
                builtLayout = layout;
                Sprite sprite = WheelGraphics.GetWheelSprite(spinDeathFields, spinCoinFields);
                wheel.GetComponent<SpriteRenderer>().sprite = sprite;
                rim = WheelGraphics.RimFraction(sprite);
            }
            if (pointerRenderer != null)
            {
                pointerRenderer.color = level == 1
                             ? new Color(1f, 0.6f, 0.1f)
                             : level == 0 ? Color.white : new Color(1f, 0.2f, 0.2f);
            }
        }

        /// <summary>
        /// Runs every frame so the wheel follows a moved or rescaled block. Scaling by size /
        /// drawRadius makes the drawn radius equal size in world units; for example, block width 1
        /// and WheelSize 0.5 give a 0.5 radius. The centre sits one radius plus WheelHeight above
        /// the block top, and a negative x scale mirrors the side offset.
        /// </summary>
        void UpdateVisualPosition()
        {
            if (visualRoot == null)
            {
                return;
            }
            Bounds bounds = GetBlockBounds();
            float size = Mathf.Max(0.2f, bounds.size.x * Plugin.WheelSize.Value);
            float drawRadius = WheelGraphics.WheelRadius * rim;
            visualRoot.transform.localScale = Vector3.one * (size / drawRadius);
            float mirror = transform.lossyScale.x < 0f ? -1f : 1f;
            float wheelX = bounds.center.x +
                           mirror * WheelGraphics.WheelOffsetFraction * bounds.size.x;
            visualRoot.transform.position = new Vector3(
                wheelX,
                bounds.max.y + size + Plugin.WheelHeight.Value,
                transform.position.z);
            if (pointerRenderer != null)
            {
                pointerRenderer.transform.localPosition = new Vector3(
                    0f,
                    drawRadius - PointerOverlap,
                    0f);
            }
        }

        /// <summary>
        /// Union of the enabled non-trigger 2D colliders in the block's hierarchy. Without any, it
        /// is a zero-size box at the block's position.
        /// </summary>
        Bounds GetBlockBounds()
        {
            bool any = false;
            Bounds bounds = new Bounds(transform.position, Vector3.zero);
            foreach (Collider2D c in GetComponentsInChildren<Collider2D>())
            {
                if (c.isTrigger || !c.enabled)
                {
                    continue;
                }
                if (!any)
                {
                    bounds = c.bounds;
                    any = true;
                }
                else
                {
                    bounds.Encapsulate(c.bounds);
                }
            }
            return bounds;
        }

        /// <summary>
        /// Captures and spins happen only in the Playing and Falling phases.
        /// </summary>
        internal static bool InPlay()
        {
            LobbyManager lm = LobbyManager.instance;
            GameControl gc = lm != null ? lm.CurrentGameController : null;
            return gc != null && (gc.Phase == GameControl.GamePhase.Playing ||
                                  gc.Phase == GameControl.GamePhase.Falling);
        }

        /// <summary>
        /// Uses game time and one shared timer, so whichever trap calls first refreshes the scan
        /// for all of them.
        /// </summary>
        static void RefreshCharacters()
        {
            if (Time.time >= nextCharacterScan)
            {
                nextCharacterScan = Time.time + CharacterScanInterval;
                characters = UnityEngine.Object.FindObjectsOfType<Character>();
            }
        }

        /// <summary>
        /// Only an idle, placed trap in play looks for characters, and at most one capture is
        /// attempted per physics step.
        /// </summary>
        void FixedUpdate()
        {
            if (state != State.Idle || block == null || !block.Placed || !InPlay())
            {
                return;
            }
            RefreshCharacters();

            Bounds bounds = GetBlockBounds();
            if (immune != null)
            {
                // Immunity ends once the character leaves the block or, with dancing required,
                // once its own player stops dancing, so it has to step off or dance again to be
                // caught again.
                if (!IsOverBlock(immune, bounds) || (Plugin.RequireDance.Value && immune.hasAuthority && !IsDancing(immune)))
                {
                    immune = null;
                }
            }
            if (Time.time < retryAfter)
            {
                return;
            }
            foreach (Character character in characters)
            {
                if (character == null || character == immune || !CanCapture(character) || !IsOverBlock(character, bounds))
                {
                    continue;
                }
                // Any other grounded, living character on the block blocks the capture, whoever
                // controls it.
                Character other = OtherOnBlock(character, bounds);
                if (other != null)
                {
                    if (Time.time >= nextWaitLog)
                    {
                        nextWaitLog = Time.time + 2f;
                        Plugin.LogVerbose("[Wheel] '" + character.name + "' wartet: '" + other.name +
                                  "' steht noch auf Block id=" + block.ID);
                    }
                    continue;
                }
                TryCapture(character);
                return;
            }
        }

        /// <summary>
        /// hasAuthority restricts captures to characters controlled on this instance, so each
        /// player only ever triggers the wheel for their own character.
        /// </summary>
        static bool CanCapture(Character c)
        {
            return c.hasAuthority && c.isActiveAndEnabled && !c.Dead && !c.Frozen && !c.Waiting
                && !c.Success && !c.isGhost && c.OnGround && (!Plugin.RequireDance.Value || IsDancing(c));
        }

        static bool IsOverBlock(Character c, Bounds b)
        {
            // Tolerances: 0.1 horizontally past the bounds, and vertically from 0.25 below to 0.5
            // above the top. With the top at y 2.0, feet count from 1.8 to 2.5.
            Vector3 pos = c.Feet != null ? c.Feet.transform.position : c.transform.position;
            return pos.x >= b.min.x - 0.1f && pos.x <= b.max.x + 0.1f &&
                   pos.y >= b.max.y - 0.25f && pos.y <= b.max.y + 0.5f;
        }

        static Character OtherOnBlock(Character c, Bounds b)
        {
            foreach (Character other in characters)
            {
                if (other != c && other != null && other.isActiveAndEnabled && !other.Dead &&
                    !other.isGhost && other.OnGround && IsOverBlock(other, b))
                {
                    return other;
                }
            }
            return null;
        }

        /// <summary>
        /// The arbiter spins at once. A client freezes the character and waits; only the host's
        /// answer starts the spin or releases it.
        /// </summary>
        void TryCapture(Character c)
        {
            if (LuckyNet.IsArbiter)
            {
                HostAccept(c);
                return;
            }
            // Figur einfrieren und den Host um Erlaubnis bitten; drehen wird auf allen
            // Instanzen nur, wenn der Host dem zustimmt (OnSpin).
            pending = c;
            c.Freeze(false, true, false);
            state = State.Requesting;
            requestDeadline = Time.unscaledTime + RequestTimeout;
            LuckyNet.SendRequest(block.ID, c.netId.Value);
            Plugin.LogVerbose("[Wheel] '" + c.name + "' auf Block id=" + block.ID + ": Anfrage an den Host");
        }

        /// <summary>
        /// Host side of a request. Refreshes the shared scan if it is due, so OtherOnBlock checks
        /// against current characters.
        /// </summary>
        internal static bool HostHandleRequest(int blockId, uint charNetId)
        {
            LuckyWheelTrap trap = FindByBlockId(blockId);
            Character c = FindCharacter(charNetId);
            if (trap == null || c == null)
            {
                Plugin.LogVerbose("[Wheel] Anfrage abgelehnt: Block id=" + blockId + " oder Figur " + charNetId + " unbekannt");
                return false;
            }
            RefreshCharacters();
            string reason = trap.RejectReason(c);
            if (reason != null)
            {
                Plugin.LogVerbose("[Wheel] Anfrage von '" + c.name + "' für Block id=" + blockId + " abgelehnt: " + reason);
                return false;
            }
            trap.HostAccept(c);
            return true;
        }

        /// <summary>
        /// Returns null to accept. Unlike CanCapture, it does not check authority, dancing or
        /// ground contact.
        /// </summary>
        string RejectReason(Character c)
        {
            if (state != State.Idle)
            {
                return "Rad ist beschäftigt";
            }
            if (block == null || !block.Placed || !InPlay())
            {
                return "Block nicht aktiv";
            }
            if (c.Dead)
            {
                return "Figur ist tot";
            }
            Character other = OtherOnBlock(c, GetBlockBounds());
            return other != null ? "'" + other.name + "' steht noch drauf" : null;
        }

        void HostAccept(Character c)
        {
            // The level is read before the count is raised, so a character's first spin in a round
            // is level 0 and its second is level 1.
            int level = RiskLevelOf(c);
            int spins;
            spinsThisRound.TryGetValue(c, out spins);
            spinsThisRound[c] = spins + 1;
            // Einmal entscheiden, dann an alle: jeder liest dieselbe Zahl.
            int field = UnityEngine.Random.Range(0, FieldCount);
            // A configured duration below 0.5 seconds is raised to 0.5.
            float duration = Mathf.Max(0.5f, Plugin.SpinDuration.Value);
            int deathFields = DeathFieldsAt(level);
            int coinFields = CoinFieldsAt(level);
            // Broadcast before the local spin so clients get the same field, level, duration and
            // field counts; it does nothing unless sync is on and this is the host.
            LuckyNet.BroadcastSpin(block.ID, c.netId.Value, level, field, duration, deathFields, coinFields);
            BeginSpin(c, level, field, duration, deathFields, coinFields);
        }

        /// <summary>
        /// Client side of a broadcast. The spin starts whatever state the trap is in, even if the
        /// character could not be resolved. A different pending character is unfrozen first.
        /// </summary>
        internal static void OnSpinFromHost(int blockId, uint charNetId, int level, int field, float duration, int deathFields, int coinFields)
        {
            LuckyWheelTrap trap = FindByBlockId(blockId);
            if (trap == null)
            {
                Plugin.LogVerbose("[Wheel] Drehung für unbekannten Block id=" + blockId + " erhalten");
                return;
            }
            Character c = FindCharacter(charNetId);
            if (trap.pending != null && trap.pending != c)
            {
                trap.ReleasePending();
            }
            trap.pending = null;
            trap.BeginSpin(c, level, field, duration, deathFields, coinFields);
        }

        internal static void OnDeniedByHost(int blockId, uint charNetId)
        {
            LuckyWheelTrap trap = FindByBlockId(blockId);
            // The character check drops stale denials that arrive after a timeout or for another
            // character.
            if (trap != null && trap.state == State.Requesting && trap.pending != null && trap.pending.netId.Value == charNetId)
            {
                Plugin.LogVerbose("[Wheel] Host hat die Anfrage für Block id=" + blockId + " abgelehnt");
                trap.ReleasePending();
                trap.state = State.Idle;
                trap.retryAfter = Time.time + RetryDelay;
            }
        }

        /// <summary>
        /// Only this instance's own character is unfrozen, and only while it is still frozen.
        /// </summary>
        void ReleasePending()
        {
            Character c = pending;
            pending = null;
            if (c != null && c.hasAuthority && c.Frozen)
            {
                c.Unfreeze();
            }
        }

        /// <summary>
        /// Returns the first registered trap whose block has the id, or null.
        /// </summary>
        static LuckyWheelTrap FindByBlockId(int id)
        {
            foreach (LuckyWheelTrap trap in All)
            {
                if (trap != null && trap.block != null && trap.block.ID == id)
                {
                    return trap;
                }
            }
            return null;
        }

        /// <summary>
        /// Looks in the client scene first, then, on a server, in the server's objects.
        /// </summary>
        static Character FindCharacter(uint netId)
        {
            NetworkInstanceId instanceId = new NetworkInstanceId(netId);
            GameObject go = ClientScene.FindLocalObject(instanceId);
            if (go == null && NetworkServer.active)
            {
                go = NetworkServer.FindLocalObject(instanceId);
            }
            return go != null ? go.GetComponent<Character>() : null;
        }

        /// <summary>
        /// Only the controlling instance freezes the character; a requester is already frozen and
        /// is left as it is.
        /// </summary>
        void BeginSpin(Character c, int level, int field, float duration, int deathFields, int coinFields)
        {
            captive = c;
            if (c != null && c.hasAuthority && !c.Frozen)
            {
                c.Freeze(false, true, false);
            }
            StartSpin(field, level, duration, deathFields, coinFields);
            Plugin.Log.LogInfo("[Wheel] '" + (c != null ? c.name : "?") + "' gefangen auf Block id=" + block.ID +
                               "; Risiko-Stufe " + level + " (" + spinDeathFields + " Tod, " + spinCoinFields +
                               " Münze x" + CoinPayoutAt(level) + "); Ergebnis Feld " + result + " (" + OutcomeOf(result) +
                               "), Drehdauer " + spinDuration.ToString("F1") +
                               "s, eigene Figur: " + (c != null && c.hasAuthority) + ", " + LuckyNet.Status);
        }

        /// <summary>
        /// Spins at level 0 with no captive, so Finish only enters cooldown; an ongoing spin or
        /// cooldown is never interrupted.
        /// </summary>
        internal void DemoSpin()
        {
            if (state == State.Idle)
            {
                captive = null;
                StartSpin(UnityEngine.Random.Range(0, FieldCount), 0, Mathf.Max(0.5f, Plugin.SpinDuration.Value), DeathFieldsAt(0), CoinFieldsAt(0));
                Plugin.Log.LogInfo("[Wheel] Demo-Drehung, Ergebnis Feld " + result + " (" + OutcomeOf(result) + ")");
            }
        }

        void StartSpin(int field, int level, float duration, int deathFields, int coinFields)
        {
            ShowLevel(level, deathFields, coinFields);
            result = field;
            spinDuration = duration;
            spinStart = Time.time;
            // Each field spans 90°, so each field index moves the end angle back by 90°. Field 0
            // ends at 1845° (45° after five turns), and field 2 at 1665°.
            endAngle = 45f - 90f * field + FullTurns * 360f;
            state = State.Spinning;
        }

        /// <summary>
        /// The visual is repositioned every frame before the state is handled.
        /// </summary>
        void Update()
        {
            UpdateVisualPosition();
            if (state == State.Requesting)
            {
                // The request fails on timeout, on a dead or missing pending character, or when
                // the round ends.
                if (Time.unscaledTime >= requestDeadline || pending == null || pending.Dead || !InPlay())
                {
                    Plugin.LogVerbose("[Wheel] Keine Antwort vom Host für Block id=" + block.ID + ", Figur freigegeben");
                    ReleasePending();
                    state = State.Idle;
                    retryAfter = Time.time + RetryDelay;
                }
                return;
            }
            if (state == State.Cooldown)
            {
                if (Time.time >= cooldownUntil)
                {
                    state = State.Idle;
                    // The wheel returns to the level-0 layout only after the cooldown, so the last
                    // result stays visible until then.
                    ShowLevel(0, DeathFieldsAt(0), CoinFieldsAt(0));
                }
                return;
            }
            if (state != State.Spinning)
            {
                return;
            }

            float t = Mathf.Clamp01((Time.time - spinStart) / spinDuration);
            // Cubic ease-out, fast at first and slowing down; t = 0.5 gives 0.875 of the end
            // angle. Since the angle depends only on elapsed time, every instance stops on the
            // same field.
            float eased = 1f - (1f - t) * (1f - t) * (1f - t);
            wheel.localEulerAngles = new Vector3(0f, 0f, endAngle * eased);

            if (captive != null)
            {
                // An aborted spin releases the character and enters cooldown without applying any
                // outcome.
                if (captive.Dead || !InPlay())
                {
                    ReleaseCaptive(captive.Dead
                        ? "Figur ist anderweitig gestorben"
                        : "Runde vorbei");
                    EnterCooldown();
                    return;
                }
            }

            if (t >= 1f)
            {
                Finish();
            }
        }

        /// <summary>
        /// On a death field, only the instance with authority unfreezes and kills the character,
        /// and no immunity is set. Coin and neutral fields release it. The coin grant runs on every
        /// instance that resolved the character, using spinLevel.
        /// </summary>
        void Finish()
        {
            Character c = captive;
            WheelOutcome outcome = OutcomeOf(result);
            if (c != null)
            {
                if (outcome == WheelOutcome.Death)
                {
                    captive = null;
                    if (c.hasAuthority)
                    {
                        c.Unfreeze();
                        int killer = block != null ? block.placedByPlayerNumber : 0;
                        Plugin.Log.LogInfo("[Wheel] Todesfeld: '" + c.name + "' stirbt (KillCharacter, verursacht von Spieler " + killer + ")");
                        c.KillCharacter(DeathCause, true, killer, true);
                    }
                }
                else
                {
                    ReleaseCaptive(outcome == WheelOutcome.Coin ? "Münzfeld" : "neutrales Feld");
                    if (outcome == WheelOutcome.Coin)
                    {
                        WheelCoins.Grant(c, CoinPayoutAt(spinLevel));
                    }
                }
            }
            EnterCooldown();
        }

        /// <summary>
        /// Immunity is set on every instance, but unfreezing and the upward impulse happen only
        /// where the character is controlled.
        /// </summary>
        void ReleaseCaptive(string reason)
        {
            Character c = captive;
            captive = null;
            if (c == null)
            {
                return;
            }
            immune = c;
            if (!c.hasAuthority)
            {
                return;
            }
            if (c.Frozen)
            {
                c.Unfreeze();
            }
            if (!c.Dead && Plugin.ReleaseImpulse.Value > 0f)
            {
                c.AddImpulse(Vector2.up * Plugin.ReleaseImpulse.Value, 0.1f, true);
            }
            Plugin.Log.LogInfo("[Wheel] '" + c.name + "' freigegeben (" + reason + ")");
        }

        /// <summary>
        /// Update returns the trap to Idle once cooldownUntil has passed.
        /// </summary>
        void EnterCooldown()
        {
            state = State.Cooldown;
            cooldownUntil = Time.time + CooldownSeconds;
        }
    }
}
