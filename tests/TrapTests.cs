/*
 * Tests the wheel trap's local rules in single-player rounds: who gets caught, how long a spin
 * freezes them, what each kind of field does, how risk rises over a round and what cuts a spin
 * short. Each test builds a World from a config text, sets the round to Playing, places a wheel
 * and drives characters onto it with Onto or Spin. Time advances in 20 ms frames through
 * World.Seconds. The Deadly, Coins and Neutral configs give every field one outcome, so results do
 * not depend on the random field. Private fields of LuckyWheelTrap are read by reflection to check
 * the spinner angle, pointer colour and sprite.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace UCHLuckyWheel.Tests
{
    public class TrapTests
    {
        /// <summary>
        /// The four wheel fields are all death in Deadly and all coin in Coins; Neutral has neither
        /// death nor coin fields.
        /// </summary>
        const string Deadly = "[Wheel]\nDeathFields = 4\n", Coins = "[Wheel]\nDeathFields = 0\nCoinFields = 4\n", Neutral = "[Wheel]\nDeathFields = 0\nCoinFields = 0\n";

        static GameObject[] CoinsShown() => Object.FindObjectsOfType<SpriteRenderer>().Where(r => r.name == "LuckyWheelCoin").Select(r => r.gameObject).ToArray();

        [Fact]
        public void DancingCharacterIsFrozenAndTheWheelStopsWithTheChosenFieldUnderThePointer()
        {
            // Substring(8) drops the 8 characters "[Wheel]\n" from Neutral, so its keys continue
            // the section that SpinDuration opens.
            var w = new World("[Wheel]\nSpinDuration = 2\n" + Neutral.Substring(8));
            w.Play();
            Placeable wheel = w.Wheel();
            w.Onto(w.P1, wheel);
            Assert.True(w.P1.Frozen);
            // The chosen field is a single digit read from the latest "gefangen" log line.
            int field = int.Parse(Regex.Match(World.Log.Last(l => l.Contains("gefangen")), @"Ergebnis Feld (\d)").Groups[1].Value);
            World.Seconds(1.9f);
            Assert.True(w.P1.Frozen);
            World.Seconds(0.2f);
            Assert.False(w.P1.Frozen);
            Transform spinner = World.Private<Transform>(World.Trap(wheel), "wheel");
            // The expected angle is 45 - 90 × field plus five full turns, wrapped into 0 to 360.
            // For field 2 that is 45 - 180 + 1800 = 1665, and 1665 % 360 = 225. The check is to
            // two decimals.
            Assert.Equal(((45f - 90f * field + 1800f) % 360f + 360f) % 360f, spinner.localEulerAngles.z, 2);
        }

        [Theory]
        [InlineData("remote")]
        [InlineData("airborne")]
        [InlineData("still")]
        public void OnlyOwnGroundedDancingCharactersAreCaught(string how)
        {
            var w = new World();
            w.Play();
            Placeable wheel = w.Wheel();
            // "remote" spawns a character this game does not own; "airborne" puts it off the
            // ground; "still" leaves it not dancing.
            Character c = how == "remote" ? Character.Spawn("Remote", 3, false) : w.P1;
            World.Seconds(0.5f);
            w.Level.StandOn(c, wheel);
            if (how == "airborne") c.StandAt(c.Feet.position, false);
            c.Dance(how != "still");
            // Elsewhere a catch shows after one frame, so ten frames without one prove none
            // happened.
            World.Seconds(0.2f);
            Assert.False(c.Frozen);
            Assert.False(World.Logged("gefangen"));
        }

        [Fact]
        public void WithoutRequireDanceStandingOnTheBlockIsEnough()
        {
            var w = new World("[Wheel]\nRequireDance = false\n");
            w.Play();
            w.Onto(w.P1, w.Wheel(), dance: false);
            Assert.True(w.P1.Frozen);
        }

        [Fact]
        public void DeathFieldKillsTheCharacterCreditedToThePlacer()
        {
            var w = new World(Deadly);
            w.Play();
            // The wheel is placed by player 2, who is then credited with the kill.
            w.Spin(w.P1, w.Wheel(0f, 2));
            Assert.True(w.P1.Dead);
            Assert.False(w.P1.Frozen);
            Assert.Equal("LuckyWheel", w.P1.DeathCause);
            Assert.Equal(2, w.P1.KilledBy);
        }

        [Fact]
        public void CoinIsCarriedAboveTheHeadAndScoredAtTheGoal()
        {
            var w = new World(Coins);
            w.Play();
            w.Spin(w.P1, w.Wheel());
            Assert.False(w.P1.Frozen);
            EngineHost.Frame();
            GameObject coin = Assert.Single(CoinsShown());
            // The coin floats about 1.5 units above the character and scores nothing until the
            // goal is reached.
            Assert.InRange(coin.transform.position.y - w.P1.transform.position.y, 1.42f, 1.58f);
            Assert.Empty(w.Level.Score.Points);

            w.P1.ReachGoal();
            EngineHost.Frame();
            PointBlock point = Assert.Single(w.Level.Score.Points);
            Assert.Equal(PointBlock.pointBlockType.coin, point.type);
            Assert.Equal(1, point.playerNumber);
            Assert.Empty(CoinsShown());
        }

        [Theory]
        [InlineData("dies")]
        [InlineData("round ends")]
        public void CoinsAreLostOnDeathAndForfeitedAtTheEndOfTheRound(string how)
        {
            var w = new World(Coins);
            w.Play();
            w.Spin(w.P1, w.Wheel());
            // Either a death by another cause or the switch to Scoring drops the coin, so reaching
            // the goal afterwards scores nothing.
            if (how == "dies") w.P1.KillCharacter("Saw", false, 2, false);
            else w.Play(false);
            EngineHost.Frame();
            w.P1.ReachGoal();
            EngineHost.Frame();
            Assert.Empty(CoinsShown());
            Assert.Empty(w.Level.Score.Points);
        }

        [Fact]
        public void WithoutCoinNeedsGoalTheCoinScoresAtOnce()
        {
            var w = new World(Coins + "CoinNeedsGoal = false\n");
            w.Play();
            w.Spin(w.P1, w.Wheel());
            Assert.Single(w.Level.Score.Points);
            Assert.Empty(CoinsShown());
        }

        [Fact]
        public void NeutralFieldReleasesWithTheLaunchPush()
        {
            var w = new World(Neutral + "ReleaseLaunchStrength = 12\n");
            w.Play();
            w.Spin(w.P1, w.Wheel());
            Assert.False(w.P1.Frozen || w.P1.Dead);
            // A neutral field only releases the character, with an upward impulse equal to
            // ReleaseLaunchStrength.
            Assert.Equal(new Vector2(0f, 12f), w.P1.Impulse);
            Assert.Empty(CoinsShown());
        }

        /// <summary>Off the block's dance and on again after the cooldown: the next spin.</summary>
        static void Again(World w, Placeable wheel)
        {
            w.P1.Dance(false);
            // One second covers the trap's cooldown after the previous spin, and dancing again
            // restarts the catch.
            World.Seconds(1f);
            w.Spin(w.P1, wheel);
        }

        [Fact]
        public void EachFurtherSpinInARoundRaisesTheRiskUpToTheCapUntilTheRoundEnds()
        {
            var w = new World(Coins + "MaxRiskLevel = 1\n");
            Random.InitState(0);    // fields 2, 3, 3
            w.Play();
            Placeable wheel = w.Wheel();
            w.Spin(w.P1, wheel);
            SpriteRenderer pointer = World.Private<SpriteRenderer>(World.Trap(wheel), "pointerRenderer");
            // At risk level 0 the pointer stays white; a raised level tints it orange and changes
            // the wheel sprite.
            Assert.Equal(Color.white, pointer.color);
            w.P1.Dance(false);
            World.Seconds(1f);
            w.Onto(w.P1, wheel);
            Assert.Equal(new Color(1f, 0.6f, 0.1f), pointer.color);
            Assert.Equal("LuckyWheel_13", World.Private<Transform>(World.Trap(wheel), "wheel").GetComponent<SpriteRenderer>().sprite.name);
            // Onto was used instead of Spin so the colour could be checked mid-spin; 3.1 s then
            // finishes that spin.
            World.Seconds(3.1f);
            Again(w, wheel);
            Assert.Equal(1, World.Count("Risiko-Stufe 0 (0 Tod, 4 Münze x1)"));
            Assert.Equal(2, World.Count("Risiko-Stufe 1 (1 Tod, 3 Münze x2)"));
            // MaxRiskLevel = 1 caps the third spin at level 1. Fields 2, 3 and 3 all land on
            // coins, giving 1 + 2 + 2 = 5.
            Assert.True(World.Logged("trägt jetzt 5 Glücksrad-Münze(n)"));

            w.Play(false);
            EngineHost.Frame();
            w.Play();
            Again(w, wheel);
            // Ending the round resets risk, so the next round's first spin is at level 0 again.
            Assert.Equal(2, World.Count("Risiko-Stufe 0 (0 Tod, 4 Münze x1)"));
        }

        [Fact]
        public void RaisedLevelsAddDeathFieldsButLeaveOneFree()
        {
            // Only the static field counts are checked, so no Level is built.
            new World("[Wheel]\nDeathFields = 2\nCoinFields = 2\n", level: false);
            // Each raised level adds a death field and removes a coin field, but at most 3 of the
            // 4 fields are death. So from 2 deaths: 2, 3, 3; and from 4 deaths, level 0 keeps 4
            // but level 1 drops to 3.
            Assert.Equal(new[] { 2, 3, 3 }, new[] { 0, 1, 2 }.Select(LuckyWheelTrap.DeathFieldsAt));
            Assert.Equal(new[] { 2, 1, 1 }, new[] { 0, 1, 2 }.Select(LuckyWheelTrap.CoinFieldsAt));
            new World("[Wheel]\nDeathFields = 4\n", level: false);
            Assert.Equal(4, LuckyWheelTrap.DeathFieldsAt(0));
            Assert.Equal(3, LuckyWheelTrap.DeathFieldsAt(1));
        }

        [Fact]
        public void CooldownOfASecondThenTheReleasedCharacterWaitsUntilItLeavesOrStopsDancing()
        {
            var w = new World(Neutral);
            w.Play();
            Placeable wheel = w.Wheel();
            w.Spin(w.P1, wheel);
            w.P1.StandAt(new Vector3(-8f, 0f));
            w.Onto(w.P2, wheel);
            Assert.False(w.P2.Frozen);
            // Spin already ran 0.1 s past the 3 s spin, and Onto one frame more. The catch at 0.95
            // s therefore falls just over the 1 s cooldown counted from the spin's end.
            World.Seconds(0.95f);
            Assert.True(w.P2.Frozen);

            World.Seconds(4.5f);
            // That spin and cooldown are long over, yet the released P2 stays unfrozen while it
            // keeps dancing on the block.
            Assert.False(w.P2.Frozen);
            w.P2.StandAt(new Vector3(8f, 0f));
            // One frame off the block lets the trap notice that P2 left, so stepping back on
            // catches it again.
            EngineHost.Frame();
            w.Onto(w.P2, wheel);
            Assert.True(w.P2.Frozen);

            World.Seconds(4.5f);
            Assert.False(w.P2.Frozen);
            w.P2.Dance(false);
            // Stopping and restarting the dance, one frame each, also makes P2 catchable again
            // without leaving.
            EngineHost.Frame();
            w.P2.Dance(true);
            EngineHost.Frame();
            Assert.True(w.P2.Frozen);
        }

        [Fact]
        public void NobodyIsCaughtWhileASecondCharacterStandsOnTheBlock()
        {
            var w = new World();
            w.Play();
            Placeable wheel = w.Wheel();
            // P2 stands 1 unit aside on the same block, so P1 is not alone.
            w.Level.StandOn(w.P2, wheel, 1f);
            World.Seconds(0.5f);
            w.Onto(w.P1, wheel);
            Assert.False(w.P1.Frozen);
            w.P2.StandAt(new Vector3(-8f, 0f));
            // Once P2 has left, P1, still dancing there, is caught within 0.6 s.
            World.Seconds(0.6f);
            Assert.True(w.P1.Frozen);
        }

        [Theory]
        [InlineData("dies elsewhere")]
        [InlineData("round ends")]
        public void DuringTheSpinDeathElsewhereOrTheRoundsEndReleasesWithNoResult(string how)
        {
            var w = new World(Coins);
            w.Play();
            w.Onto(w.P1, w.Wheel());
            if (how == "round ends") w.Play(false);
            else w.P1.KillCharacter("Saw", false, 2, false);
            EngineHost.Frame();
            Assert.False(w.P1.Frozen);
            Assert.True(World.Logged(how == "round ends" ? "freigegeben (Runde vorbei)" : "freigegeben (Figur ist anderweitig gestorben)"));
            // Three more seconds cover the rest of the interrupted spin, so any late result would
            // show up in the log.
            World.Seconds(3f);
            Assert.False(World.Logged("[Coin] 'Player1'"));
            // A round end frees the character without killing it, while a death elsewhere keeps
            // its own cause.
            Assert.Equal(how == "round ends" ? null : "Saw", w.P1.DeathCause);
        }
    }
}
