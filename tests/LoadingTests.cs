/*
 * Checks what the plugin does when a World starts it: the load message with its count of patched
 * methods, the config file it writes, how read values are held to their ranges or raised and saved
 * back, the switched-off case, and the removal of its patches when the plugin is destroyed.
 * World(level: false) starts with no level, for tests where only the config matters.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace UCHLuckyWheel.Tests
{
    public class LoadingTests
    {
        [Fact]
        public void PluginLoadsAndPatchesTheGame()
        {
            var w = new World();
            Assert.True(World.Logged("UCH Lucky Wheel 0.8.6 geladen, 8 Methode(n) gepatcht."));
            Assert.Equal(9000, w.Level.List.GetIndexForPlaceable("Lucky Wheel"));
        }

        [Fact]
        public void FirstStartWritesEverySettingWithDefaultAndDescription()
        {
            var w = new World(level: false);
            string[] lines = File.ReadAllLines(w.ConfigPath);
            string[] expected =
            {
                "Enabled = true", "SpinDuration = 3", "DeathFields = 1", "CoinFields = 1", "CoinNeedsGoal = true",
                "RiskLevels = true", "MaxRiskLevel = 2", "ShapeTemplate = Triple Block", "RequireDance = true",
                "SizeRelativeToBlock = 0.155", "HeightAboveBlock = 0", "PartyBoxDropChance = 0.125", "ShowInInventory = true",
                "Sync = true", "ReleaseLaunchStrength = 0", "Hotkey = F8", "VerboseLog = true"
            };
            // Only setting lines that are not comments are compared, both sorted, so the order of
            // settings inside a section is not tested; section order is checked below.
            Assert.Equal(expected.OrderBy(s => s), lines.Where(l => l.Contains(" = ") && !l.StartsWith("#")).OrderBy(s => s));
            Assert.Contains("## Wie lange das Rad dreht (Sekunden).", lines);
            Assert.Equal(new[] { "[General]", "[Wheel]", "[Block]", "[Online]", "[Debug]" }, lines.Where(l => l.StartsWith("[")));
        }

        [Fact]
        public void ValuesInTheFileAreUsedAndHeldToTheirRanges()
        {
            // SpinDuration 99 is cut to 10, and the cut value is written back to the file.
            var w = new World("[Wheel]\nSpinDuration = 99\nDeathFields = 2\n[Debug]\nHotkey = F9\n", level: false);
            Assert.True(World.Logged("SpinDuration=10s DeathFields=2 Hotkey=F9"));
            Assert.Contains("SpinDuration = 10", File.ReadAllLines(w.ConfigPath));
        }

        [Fact]
        public void AnOldPartyBoxChanceIsRaisedAndSavedOthersStay()
        {
            // 0.0625 is raised to 0.125 and saved, while a larger 0.5 stays as written.
            var w = new World("[Block]\nPartyBoxDropChance = 0.0625\n", level: false);
            Assert.Contains("PartyBoxDropChance = 0.125", File.ReadAllLines(w.ConfigPath));
            w = new World("[Block]\nPartyBoxDropChance = 0.5\n", level: false);
            Assert.Contains("PartyBoxDropChance = 0.5", File.ReadAllLines(w.ConfigPath));
        }

        [Fact]
        public void SwitchedOffThePluginSaysSoAndChangesNothing()
        {
            var w = new World("[General]\nEnabled = false\n");
            Assert.True(World.Logged("UCH Lucky Wheel 0.8.6 geladen, aber per Config deaktiviert."));
            // Switched off, the wheel gets no index and the plugin adds neither WheelCoins nor
            // LuckyNet, yet the config file is still written in full.
            Assert.Equal(-1, w.Level.List.GetIndexForPlaceable("Lucky Wheel"));
            Assert.Null(w.Plugin.GetComponent<WheelCoins>());
            Assert.Null(w.Plugin.GetComponent<LuckyNet>());
            Assert.Contains("VerboseLog = true", File.ReadAllLines(w.ConfigPath));
        }

        [Fact]
        public void DestroyingThePluginRemovesItsPatches()
        {
            var w = new World();
            Object.Destroy(w.Plugin);
            // Once the plugin is destroyed, the game's lookup no longer knows the wheel.
            Assert.Equal(-1, w.Level.List.GetIndexForPlaceable("Lucky Wheel"));
        }
    }
}
