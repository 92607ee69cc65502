/*
 * Entry point of the BepInEx plugin: Awake binds every setting into static config entries that
 * other classes read through Value, then, only if the mod is enabled, applies all Harmony patches
 * in this assembly and attaches the WheelCoins and LuckyNet components to the plugin's own
 * GameObject. Update polls a debug hotkey that either demo-spins every live trap or logs the
 * game's block list. OnDestroy removes the patches again. Because the config entries are only
 * assigned in Awake, any code that reads them must run after the plugin has loaded.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace UCHLuckyWheel
{
    /// <summary>
    /// The Guid constant is also passed to the Harmony instance, so the patch owner id and the
    /// plugin id are the same string.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid    = "pelmevia.uch.luckywheel";
        public const string Name    = "UCH Lucky Wheel";
        public const string Version = "0.8.6";

        /// <summary>
        /// Set in Awake and never cleared, so it points at the one loaded plugin component.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;

        /// <summary>
        /// Config entries are bound once in Awake and stay null if Awake has not run; readers go
        /// through Value each time, so they see the value as it currently stands.
        /// </summary>
        internal static ConfigEntry<bool>    ModEnabled;
        internal static ConfigEntry<float>   SpinDuration;
        internal static ConfigEntry<int>     DeathFields;
        internal static ConfigEntry<KeyboardShortcut> DebugHotkey;
        internal static ConfigEntry<bool>    VerboseLog;
        internal static ConfigEntry<float>   ReleaseImpulse;
        internal static ConfigEntry<int>     CoinFields;
        internal static ConfigEntry<bool>    CoinNeedsGoal;
        internal static ConfigEntry<bool>    RiskLevels;
        internal static ConfigEntry<int>     MaxRiskLevel;
        internal static ConfigEntry<string>  BaseBlock;
        internal static ConfigEntry<float>   PartyBoxChance;
        internal static ConfigEntry<bool>    ShowInInventory;
        internal static ConfigEntry<bool>    NetSync;
        internal static ConfigEntry<float>   WheelHeight;
        internal static ConfigEntry<float>   WheelSize;
        internal static ConfigEntry<bool>    RequireDance;

        /// <summary>
        /// Stays null when the mod is disabled in the config, because Awake returns before creating
        /// it; OnDestroy checks for that.
        /// </summary>
        Harmony harmony;

        void Awake()
        {
            Instance = this;
            Log = Logger;

            ModEnabled  = Config.Bind("General", "Enabled", true,
                "Mod an/aus. Aus = es wird nichts gepatcht.");
            SpinDuration = Config.Bind("Wheel", "SpinDuration", 3f,
                new ConfigDescription("Wie lange das Rad dreht (Sekunden).",
                    new AcceptableValueRange<float>(0.5f, 10f)));
            // BepInEx clamps the value to 0 to 4, matching the four wheel fields named in the
            // description.
            DeathFields = Config.Bind("Wheel", "DeathFields", 1,
                new ConfigDescription("Anzahl Todesfelder von 4.", new AcceptableValueRange<int>(0, 4)));
            CoinFields = Config.Bind("Wheel", "CoinFields", 1,
                new ConfigDescription("Anzahl Muenzfelder von 4 (gruen). Todesfelder haben Vorrang, der Rest ist neutral.",
                    new AcceptableValueRange<int>(0, 4)));
            CoinNeedsGoal = Config.Bind("Wheel", "CoinNeedsGoal", true,
                "true: Die Muenze zaehlt wie eine echte erst im Ziel und geht beim Tod verloren. false: Der Muenzpunkt wird sofort gutgeschrieben.");
            RiskLevels = Config.Bind("Wheel", "RiskLevels", true,
                "Risiko-Stufen: Jede weitere Drehung desselben Spielers in einer Runde hat ein Todesfeld mehr (hoechstens 3) und bringt eine Muenze mehr.");
            MaxRiskLevel = Config.Bind("Wheel", "MaxRiskLevel", 2,
                new ConfigDescription("Hoechste Risiko-Stufe (0 = erste Drehung).", new AcceptableValueRange<int>(0, 5)));
            // The string is compared against a block's Name field; DumpBlockList prints exactly
            // those Name values, so the hotkey shows which templates exist.
            BaseBlock = Config.Bind("Block", "ShapeTemplate", "Triple Block",
                "Form-Vorlage fuer den Gluecksrad-Block: bestimmt Groesse und Kollision, nicht das Aussehen (Feld 'Name' aus der Block-Liste: 'Triple Block', '4-Block', '5-Block', '6-Block'). Das Blockbild wird auf die Breite der Vorlage gezogen; bei schmalen Vorlagen ist die gezeichnete Bank flacher als der feste Block.");
            RequireDance = Config.Bind("Wheel", "RequireDance", true,
                "true: Das Rad dreht nur, wenn man auf dem Block tanzt. false: Es loest schon aus, wenn man darauf landet.");
            WheelSize = Config.Bind("Wheel", "SizeRelativeToBlock", 0.155f,
                new ConfigDescription("Radius des sichtbaren Rads als Anteil der Blockbreite. 0.155 bei einem 3 breiten Block = Rad mit gut 0.9 Einheiten Durchmesser.",
                    new AcceptableValueRange<float>(0.05f, 1f)));
            WheelHeight = Config.Bind("Wheel", "HeightAboveBlock", 0f,
                new ConfigDescription("Abstand zwischen Block-Oberkante und Unterkante des Rads. 0 = das Rad steht auf dem Block, negativ = es sinkt zwischen die Stuetzen.",
                    new AcceptableValueRange<float>(-1f, 4f)));
            // Values are kept in 0 to 1 by the acceptable range; the check below uses
            // Mathf.Approximately because an exact float comparison could miss the stored value.
            PartyBoxChance = Config.Bind("Block", "PartyBoxDropChance", 0.125f,
                new ConfigDescription("Wahrscheinlichkeit pro Runde, dass der Gluecksrad-Block in der Party-Box liegt. 0.125 = etwa jede 8. Runde, 1 = immer, 0 = nie.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // Fruehere Standardwerte auf den aktuellen heben.
            if (Mathf.Approximately(PartyBoxChance.Value, 0.0625f) ||
                Mathf.Approximately(PartyBoxChance.Value, 0.1f))
                PartyBoxChance.Value = 0.125f;
            ShowInInventory = Config.Bind("Block", "ShowInInventory", true,
                "Den Gluecksrad-Block ins Inventar-Buch eintragen (Creative- und Free-Play-Modus).");
            NetSync = Config.Bind("Online", "Sync", true,
                "Online stimmt der Host ab, wer gefangen wird und was das Rad zeigt. Greift nur, wenn alle Spieler der Lobby den Mod in derselben Version haben.");
            ReleaseImpulse = Config.Bind("Wheel", "ReleaseLaunchStrength", 0f,
                new ConfigDescription("Schub nach oben bei Freigabe. 0 = kein Schub, die Figur bleibt einfach stehen.",
                    new AcceptableValueRange<float>(0f, 40f)));
            DebugHotkey = Config.Bind("Debug", "Hotkey", new KeyboardShortcut(KeyCode.F8),
                "Debug-Taste: Demo-Drehung aller Fallen; ohne Fallen schreibt sie die Block-Liste ins Log.");
            VerboseLog  = Config.Bind("Debug", "VerboseLog", true, "Ausfuehrliches Logging.");

            // When the mod is disabled, nothing is patched and no components are added, but the
            // config entries are still bound so the file keeps all its keys.
            if (!ModEnabled.Value)
            {
                Log.LogInfo(Name + " " + Version + " geladen, aber per Config deaktiviert.");
                return;
            }

            harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(Plugin).Assembly);
            gameObject.AddComponent<WheelCoins>();
            gameObject.AddComponent<LuckyNet>();

            // GetPatchedMethods only yields an enumeration, so it is counted by hand for the load
            // message.
            int n = 0;
            foreach (MethodBase _ in harmony.GetPatchedMethods())
                n++;
            Log.LogInfo(Name + " " + Version + " geladen, " + n + " Methode(n) gepatcht. " +
                "SpinDuration=" + SpinDuration.Value + "s DeathFields=" + DeathFields.Value +
                " Hotkey=" + DebugHotkey.Value);
        }

        void Update()
        {
            if (!ModEnabled.Value) return;
            // IsDown is true only on the frame the shortcut is pressed, so holding the key
            // triggers once.
            if (DebugHotkey.Value.IsDown())
            {
                // With at least one registered trap every trap demo-spins; otherwise the key is
                // used for the block dump instead.
                if (LuckyWheelTrap.All.Count > 0)
                    foreach (LuckyWheelTrap t in LuckyWheelTrap.All) t.DemoSpin();
                else DumpBlockList();
            }
        }

        /// <summary>
        /// Logs each entry of allBlockPrefabs with its index, prefab name, Name, type, rarity and
        /// flags; entries that are null or lack a Placeable component are still listed so indices
        /// stay aligned. It returns early while PlaceableMetadataList has no instance yet.
        /// </summary>
        static void DumpBlockList()
        {
            PlaceableMetadataList list = PlaceableMetadataList.Instance;
            if (list == null)
            {
                Log.LogInfo("[Debug] PlaceableMetadataList noch nicht vorhanden (erst im Spiel/Lobby verfuegbar).");
                return;
            }
            Log.LogInfo("[Debug] allBlockPrefabs: " + list.allBlockPrefabs.Length +
                ", extraBlocks: " + list.extraBlocks.Length);
            for (int i = 0; i < list.allBlockPrefabs.Length; i++)
            {
                GameObject prefab = list.allBlockPrefabs[i];
                Placeable p = prefab != null ? prefab.GetComponent<Placeable>() : null;
                if (p == null)
                    Log.LogInfo("[Debug]   " + i + ": (kein Placeable) '" +
                        (prefab != null ? prefab.name : "null") + "'");
                else
                    Log.LogInfo("[Debug]   " + i + ": prefab='" + p.name + "' Name='" + p.Name +
                        "' typ=" + p.GetType().Name + " rarity=" + p.BaseRarity +
                        " setPiece=" + p.isSetPiece + " pickable=" + (p.PickableBlock != null));
            }
        }

        void OnDestroy()
        {
            // UnpatchAll with this instance's id removes only the patches registered under this
            // plugin's Guid, leaving other mods' patches in place.
            if (harmony != null) harmony.UnpatchAll(harmony.Id);
        }

        /// <summary>
        /// Routes detail messages through the VerboseLog switch; normal Log calls elsewhere are
        /// always written.
        /// </summary>
        internal static void LogVerbose(string msg)
        {
            if (VerboseLog.Value) Log.LogInfo(msg);
        }
    }
}
