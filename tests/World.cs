// Each test starts the game anew: the loader's part and the free-play level come from the example.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UCHLuckyWheel.Tests
{
    /// <summary>
    /// Each instance restarts the game for one test. The shared static log and engine state are why
    /// test parallelization is disabled for the assembly.
    /// </summary>
    internal sealed class World
    {
        static readonly List<string> log = new List<string>();
        /// <summary>
        /// The handler is added once per process and gathers every logged line; each World clears
        /// the list so Logged and Count see only the current test.
        /// </summary>
        static World() => ManualLogSource.LineWritten += line => log.Add(line);

        public readonly string ConfigPath;
        public readonly Plugin Plugin;
        public readonly Level Level;

        /// <param name="config">the config file's text before the start, or null for a first start</param>
        public World(string config = null, bool level = true)
        {
            EngineHost.Quit();
            NetworkServer.Shutdown();
            SceneManager.LoadScene("Level");
            EngineHost.Frame(1f);
            // The log is cleared only after the scene reload and a 1 s frame, so lines from
            // tearing down the previous test are dropped.
            log.Clear();
            // A new temp folder per test means no earlier config is read. With a null config the
            // folder is never created, as on a first start.
            ConfigFile.Folder = Path.Combine(Path.GetTempPath(), "uchlw-" + Guid.NewGuid().ToString("N"));
            ConfigPath = Path.Combine(ConfigFile.Folder, "pelmevia.uch.luckywheel.cfg");
            if (config != null)
            {
                Directory.CreateDirectory(ConfigFile.Folder);
                File.WriteAllText(ConfigPath, config);
            }
            Plugin = Program.LoadPlugins().GetComponent<Plugin>();
            if (level) Level = new Level();
        }

        public Character P1 => Level.Player1;
        public Character P2 => Level.Player2;

        public static IEnumerable<string> Log => log;
        public static bool Logged(string part) => log.Any(l => l.Contains(part));
        public static int Count(string part) => log.Count(l => l.Contains(part));

        public Placeable Wheel(float x = 0f, int player = 1) => Level.PlaceWheel(new Vector3(x, 0f), player);

        public void Play(bool on = true) =>
            Level.Control.Phase = on ? GameControl.GamePhase.Playing : GameControl.GamePhase.Scoring;

        public static void Seconds(float s)
        {
            // Frames are 20 ms. The 0.001 margin stops float drift from adding a frame, so 0.2 s
            // runs exactly 10 frames.
            for (float t = 0f; t < s - 0.001f; t += 0.02f) EngineHost.Frame();
        }

        /// <summary>On the wheel, dancing or not, with a frame to be seen.</summary>
        public void Onto(Character c, Placeable wheel, bool dance = true, float dx = 0f)
        {
            Level.StandOn(c, wheel, dx);
            c.Dance(dance);
            EngineHost.Frame();
        }

        /// <summary>Caught, spun and finished: a little longer than the spin.</summary>
        public void Spin(Character c, Placeable wheel)
        {
            Onto(c, wheel);
            // Spin asserts the catch so that a failure points here rather than at a later check.
            Assert.True(c.Frozen, "not caught");
            // 3.1 s runs just past the default 3 s spin.
            Seconds(3.1f);
        }

        public static LuckyWheelTrap Trap(Placeable wheel) => wheel.GetComponent<LuckyWheelTrap>();

        /// <summary>HOST's Steam lobby with this player and others, each carrying that version ("" for none).</summary>
        public static Steamworks.CSteamID SteamLobby(params string[] others)
        {
            Steamworks.CSteamID lobby = Steamworks.SteamHost.NewLobby();
            foreach (string version in others)
                Steamworks.SteamHost.SetMemberData(lobby, Steamworks.SteamHost.AddMember(lobby, "Other"), "uchluckywheel", version);
            // The lobby is reached through a new SteamMatchmaker's SteamLobby, which exists only
            // when a test calls this.
            new GameObject("Steam").AddComponent<SteamMatchmaker>().SteamLobby = new SteamMatchmaker.Lobby { LobbyID = lobby };
            return lobby;
        }

        public static byte[] Bytes(MessageBase msg)
        {
            var w = new NetworkWriter();
            msg.Serialize(w);
            return w.ToArray();
        }

        public static WheelMsg Read(byte[] bytes)
        {
            var msg = new WheelMsg();
            msg.Deserialize(new NetworkReader(bytes));
            return msg;
        }

        public static T Private<T>(object o, string field) =>
            (T)o.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(o);
    }
}
