/*
 * Covers the debug hotkey and the example program. DebugKeyTests press F8 inside a World and run
 * one frame before reading the log, once with two wheels in play and once without any.
 * ExampleAndArtTests copy the build output into a fresh temporary folder and let each test drop
 * config or PNG files there. They then run Example.dll as a child process and check its printed
 * log for art loading, missing-file notices and the round.
 */
using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Xunit;

namespace UCHLuckyWheel.Tests
{
    public class DebugKeyTests
    {
        [Fact]
        public void WithWheelsInPlayTheKeyDemoSpinsEachWithNobodyCaught()
        {
            var w = new World();
            w.Play();
            w.Wheel(-3f);
            w.Wheel(3f);
            EngineHost.PressKey(KeyCode.F8);
            EngineHost.Frame();
            // One demo spin is logged per wheel, the block-list dump is skipped, and neither
            // player ends up frozen because the demo catches nobody.
            Assert.Equal(2, World.Count("[Wheel] Demo-Drehung, Ergebnis Feld"));
            Assert.False(World.Logged("[Debug]"));
            Assert.False(w.P1.Frozen || w.P2.Frozen);
        }

        [Fact]
        public void WithoutWheelsTheKeyLogsTheBlockListOrThatThereIsNoneYet()
        {
            new World();
            EngineHost.PressKey(KeyCode.F8);
            EngineHost.Frame();
            // With no wheel the key dumps the block list: a count of four prefabs, then one line
            // per index, here checked for index 3.
            Assert.True(World.Logged("[Debug] allBlockPrefabs: 4, extraBlocks: 0"));
            Assert.True(World.Logged("[Debug]   3: prefab='6-BlockPrefab' Name='6-Block' typ=Placeable rarity=1 setPiece=False pickable=True"));

            // Without a level the list does not exist yet, and only that is logged.
            new World(level: false);
            EngineHost.PressKey(KeyCode.F8);
            EngineHost.Frame();
            Assert.True(World.Logged("[Debug] PlaceableMetadataList noch nicht vorhanden"));
        }
    }

    /// <summary>Through the example in a process of its own, as the art is looked up once a game.</summary>
    public class ExampleAndArtTests
    {
        static string Run(Action<string> prepare)
        {
            // A fresh folder per run keeps one test's files away from the next.
            string dir = Path.Combine(Path.GetTempPath(), "uchlw-run-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Everything in the test output folder is copied, Example.dll included, so the child
            // process runs the same build.
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            prepare(dir);
            // Uses the dotnet host running the tests when DOTNET_HOST_PATH names it, otherwise
            // dotnet from the path; redirecting output requires UseShellExecute to be off.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            { WorkingDirectory = dir, RedirectStandardOutput = true, UseShellExecute = false };
            start.ArgumentList.Add(Path.Combine(dir, "Example.dll"));
            start.ArgumentList.Add("1");
            using Process p = Process.Start(start);
            // Reading all output before WaitForExit keeps the child from blocking on a full pipe;
            // a nonzero exit code fails the test.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            return output;
        }

        /// <summary>An orange disc of that radius in the middle of a clear square, or a full rectangle.</summary>
        static void Png(string path, int w, int h, float radius = 0f)
        {
            var data = new byte[w * h * 4];
            for (int i = 0; i < w * h; i++)
            {
                // dx and dy are measured from the image centre, so for w 64 the centre is 31.5 and
                // pixel 0 of a row has dx -31.5. Pixels with dx² + dy² below radius² become opaque
                // orange and the rest stay all zero, that is transparent. Radius 0 fills every
                // pixel.
                float dx = i % w - (w - 1) / 2f, dy = i / w - (h - 1) / 2f;
                if (radius == 0f || dx * dx + dy * dy < radius * radius)
                    new byte[] { 255, 160, 0, 255 }.CopyTo(data, 4 * i);
            }
            using FileStream s = File.Create(path);
            new StbImageWriteSharp.ImageWriter().WritePng(data, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, s);
        }

        /// <summary>
        /// Counts occurrences by how far the text shrinks when they are removed: part "ab" in
        /// "abcab" leaves "c", so 5 - 1 = 4, divided by 2 gives 2.
        /// </summary>
        static int CountIn(string output, string part) => (output.Length - output.Replace(part, "").Length) / part.Length;

        [Fact]
        public void TheExamplePlaysTheWholeRoundWithTheBuiltInArt()
        {
            string output = Run(dir => { });
            foreach (string line in new[]
            {
                "UCH Lucky Wheel 0.8.6 geladen, 8 Methode(n) gepatcht.",
                "[Inventar] Glücksrad-Block eingetragen auf Seite 'Page0_Blocks'",
                "[Place] spieler=1 name='LuckyWheelBlock(Clone)' Name='Lucky Wheel' typ=Placeable id=1 falle=True",
                "[Wheel] 'Player1' gefangen auf Block id=1",
                "[Wheel] 'Player1' freigegeben (Münzfeld)",
                "[Coin] Münzpunkt für 'Player1' (Spieler 1) vergeben (im Ziel)",
                "[Wheel] Demo-Drehung",
                "[Grafik] 'LuckyWheel_11': sichtbarer Rand bei 98"
            })
                Assert.Contains(line, output);
            // With no custom art, each built-in file is reported missing exactly once over the
            // whole round.
            foreach (string file in new[] { "block.png", "wheel_1_1.png", "pointer.png", "coin.png" })
                Assert.Equal(1, CountIn(output, "'" + file + "' nicht gefunden"));
        }

        [Theory]
        [InlineData("[General]\nEnabled = false", "geladen, aber per Config deaktiviert.")]
        [InlineData("[Block]\nShapeTemplate = Quadruple Block", "[Block] Vorlage 'Quadruple Block' nicht gefunden oder ohne PickableBlock")]
        public void WithNoWheelBlockTheExampleSaysSoAndEndsWithoutARound(string config, string logged)
        {
            // The config file goes into BepInEx/config under the run folder before the child
            // starts; CreateDirectory returns that folder, and its full path is used.
            string output = Run(dir => File.WriteAllText(
                Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config")).FullName, "pelmevia.uch.luckywheel.cfg"), config));
            Assert.Contains(logged, output);
            Assert.Contains("The game's block list has no \"Lucky Wheel\" block, so no round is played.", output);
            // With no wheel block there must be no wheel log line at all.
            Assert.DoesNotContain("[Wheel]", output);
        }

        [Fact]
        public void CustomArtFromTexturesIsLoadedAndUsedAtItsSize()
        {
            string output = Run(dir =>
            {
                // Files in textures are preferred: the 8 x 16 pointer.png there is loaded, not the
                // 4 x 4 one beside the DLL.
                string textures = Directory.CreateDirectory(Path.Combine(dir, "textures")).FullName;
                Png(Path.Combine(textures, "wheel_1_1.png"), 64, 64, 16f);
                Png(Path.Combine(textures, "pointer.png"), 8, 16);
                Png(Path.Combine(dir, "pointer.png"), 4, 4);
                // coin.png holds no image, so the built-in coin art is used and a coin is still
                // carried.
                File.WriteAllText(Path.Combine(textures, "coin.png"), "no image");
                Png(Path.Combine(textures, "block.png"), 120, 60);
                // In block.txt, lines starting with # take no part and body_bottom is given a
                // second time with a non-number; the asserted log shows a 3 x 1 body reaching 0.5
                // above and 0.5 below.
                File.WriteAllLines(Path.Combine(textures, "block.txt"), new[]
                    { "# the bench", "body_left = 0.1", "body_right = 0.85", "body_top = 0.75", "body_bottom = 0.25", "body_bottom = low", "# body_top = 0.3", "wheel_x = 0.7" });
            });
            Assert.Contains("[Grafik] Eigene Grafik geladen: wheel_1_1.png (64 x 64)", output);
            Assert.Contains("[Grafik] 'LuckyWheel_11': sichtbarer Rand bei 50", output);
            Assert.Contains("[Grafik] Eigene Grafik geladen: pointer.png (8 x 16)", output);
            Assert.Contains("[Grafik] 'coin.png' konnte nicht gelesen werden, es wird die eingebaute Grafik benutzt", output);
            Assert.Contains("[Coin] 'Player1' trägt jetzt 1", output);
            Assert.Contains("[Grafik] Eigene Grafik geladen: block.png (120 x 60)", output);
            Assert.Contains("[Block] Eigenes Blockbild: feste Fläche 3.00 x 1.00, Bildkörper 3.00 x 1.00, ragt 0.50 darüber und 0.50 darunter hinaus", output);
            // Every art file was found, so no missing-file notice appears.
            Assert.DoesNotContain("nicht gefunden", output);
        }

        [Fact]
        public void CustomArtBesideTheDllIsLoadedToo()
        {
            // A file beside the DLL alone is found too, while block.png, given nowhere, is still
            // reported missing.
            string output = Run(dir => Png(Path.Combine(dir, "wheel_1_1.png"), 32, 32, 8f));
            Assert.Contains("[Grafik] Eigene Grafik geladen: wheel_1_1.png (32 x 32)", output);
            Assert.Contains("'block.png' nicht gefunden", output);
        }
    }
}
