/*
 * Tests the plugin's online behaviour. Wheel syncing turns on or off from the versions players
 * advertise in the Steam lobby. The host answers spin requests from remote connections, and a
 * client asks the host, waits and then follows its answer. Host and Client build a fresh World,
 * set the lobby flags, a network connection and a Steam lobby, then run one engine frame so the
 * plugin sees that state. The tests feed WheelMsg bytes through NetworkServer.Receive or
 * client.Receive and check what was sent back and what was logged: 20101 is a request, 20102 a
 * spin result and 20103 a denial.
 */
using System.Linq;
using Steamworks;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace UCHLuckyWheel.Tests
{
    public class OnlineTests
    {
        /// <summary>This game hosts an online round with a remote player whose game carries that version.</summary>
        static World Host(out NetworkConnection remote, string config = null, string version = "0.8.6")
        {
            // The online flag and the remote connection are set before the lobby exists and before
            // the frame runs, so the first check already sees a complete online host.
            var w = new World(config);
            w.Level.Lobby.IsInOnlineGame = true;
            remote = NetworkServer.AddRemoteConnection();
            // The lobby gets one member named "Other" with the given version; an empty version
            // leaves Other without the mod's lobby data, which the party-box test relies on.
            World.SteamLobby(version);
            EngineHost.Frame();
            return w;
        }

        /// <summary>This game is a client of a remote host, every player with the mod.</summary>
        static World Client(string config = null)
        {
            var w = new World(config);
            // The server is shut down and IsHost cleared so this game acts only through the
            // NetworkClient assigned next; Play comes after the frame, so the round starts with
            // the online state already read.
            NetworkServer.Shutdown();
            w.Level.Lobby.IsHost = false;
            w.Level.Lobby.IsInOnlineGame = true;
            w.Level.Lobby.client = new NetworkClient();
            World.SteamLobby("0.8.6");
            EngineHost.Frame();
            w.Play();
            return w;
        }

        [Fact]
        public void ThePluginWritesItsVersionToTheLobbyAndSyncsWhenEveryPlayerHasIt()
        {
            new World();
            CSteamID lobby = World.SteamLobby("0.8.6");
            EngineHost.Frame();
            // One frame is enough for the plugin to write its own version under the
            // "uchluckywheel" key and for sync to be agreed with the lone member.
            Assert.Equal("0.8.6", SteamMatchmaking.GetLobbyMemberData(lobby, SteamUser.GetSteamID(), "uchluckywheel"));
            Assert.Equal("abgestimmt mit allen Spielern", LuckyNet.Status);

            // A member without lobby data does not switch sync off at once: sync is still on after
            // 0.9 s and the status names 'Late' by 1.1 s, so the recheck happens between those
            // times.
            SteamHost.AddMember(lobby, "Late");
            World.Seconds(0.9f);
            Assert.True(LuckyNet.NetEnabled);
            World.Seconds(0.2f);
            Assert.Equal("lokal ('Late' hat den Mod nicht)", LuckyNet.Status);
        }

        [Theory]
        [InlineData(null, null, "keine Lobby")]
        [InlineData("", null, "keine Steam-Lobby")]
        [InlineData("", "", "keine Mitspieler")]
        [InlineData("", "-", "'Other' hat den Mod nicht")]
        [InlineData("", "0.8.5", "'Other' hat Version 0.8.5 statt 0.8.6")]
        [InlineData("[Online]\nSync = false\n", "0.8.6", "per Config aus")]
        public void SyncStaysOffWithItsReasonLogged(string config, string others, string reason)
        {
            // A null config row still writes an empty config file but builds no Level, which
            // yields "keine Lobby"; every other row gets a Level.
            new World(config ?? "", level: config != null);
            // others is a comma list of member versions. Empty entries are dropped, so "" gives a
            // lobby with no other members, and "-" becomes an empty version, meaning a member
            // without the mod.
            if (others != null) World.SteamLobby(others.Split(',').Where(v => v != "").Select(v => v == "-" ? "" : v).ToArray());
            EngineHost.Frame();
            Assert.False(LuckyNet.NetEnabled);
            Assert.Equal("lokal (" + reason + ")", LuckyNet.Status);
            Assert.True(World.Logged("[Net] Glücksrad: lokal (" + reason + ")"));
        }

        [Fact]
        public void TheHostSpinsOnAClientsRequestAndTellsEveryRemotePlayer()
        {
            var w = Host(out NetworkConnection asker);
            NetworkConnection other = NetworkServer.AddRemoteConnection();
            w.Play();
            Placeable wheel = w.Wheel();
            Character remote = Character.Spawn("Remote", 3, false);
            w.Level.StandOn(remote, wheel);
            NetworkServer.Receive(asker, 20101, World.Bytes(new WheelMsg { BlockId = wheel.ID, CharNetId = remote.netId.Value }));

            Assert.True(World.Logged("'Remote' gefangen auf Block id=1; Risiko-Stufe 0"));
            // The connection with hostId -1 is the host's own and must receive nothing; only
            // remote connections, the asker included, get the result.
            Assert.Empty(NetworkServer.connections.Single(c => c.hostId == -1).sent);
            foreach (NetworkConnection conn in new[] { asker, other })
            {
                var sent = Assert.Single(conn.sent);
                Assert.Equal(20102, sent.Key);
                WheelMsg spin = World.Read(sent.Value);
                // With no config, a round's first spin reports risk level 0, a 3 s duration, one
                // death field and one coin field.
                Assert.Equal((wheel.ID, remote.netId.Value, 0, 3f, 1, 1), (spin.BlockId, spin.CharNetId, spin.Level, spin.Duration, spin.DeathFields, spin.CoinFields));
                // The result field is random, so it is read from each message and matched against
                // the host's log.
                Assert.True(World.Logged("Ergebnis Feld " + spin.Field));
            }
        }

        [Theory]
        [InlineData("busy", "Rad ist beschäftigt")]
        [InlineData("not placed", "Block nicht aktiv")]
        [InlineData("not in play", "Block nicht aktiv")]
        [InlineData("dead", "Figur ist tot")]
        [InlineData("not alone", "'Player2' steht noch drauf")]
        [InlineData("unknown", "oder Figur 9999 unbekannt")]
        public void TheHostDeniesARequestItCannotGrant(string why, string reason)
        {
            var w = Host(out NetworkConnection asker);
            w.Play();
            Placeable wheel = w.Wheel();
            Character remote = Character.Spawn("Remote", 3, false);
            w.Level.StandOn(remote, wheel);
            var msg = new WheelMsg { BlockId = wheel.ID, CharNetId = remote.netId.Value };
            // A demo spin keeps the trap occupied, so the request meets a busy wheel.
            if (why == "busy") World.Trap(wheel).DemoSpin();
            // A fresh instance of the wheel block (placeable index 9000) is never placed, so its
            // ID names a block that is not in play; it shares the reason text with the round not
            // being in play.
            if (why == "not placed") msg.BlockId = Object.Instantiate(w.Level.List.GetPlaceableByIndex(9000), null).ID;
            if (why == "not in play") w.Play(false);
            if (why == "dead") remote.KillCharacter("Saw", false, 1, false);
            // P2 stands 1 unit to the side on the same block, so the remote character is not
            // alone.
            if (why == "not alone") w.Level.StandOn(w.P2, wheel, 1f);
            if (why == "unknown") msg.CharNetId = 9999;
            NetworkServer.Receive(asker, 20101, World.Bytes(msg));

            // Every denial goes back only to the asker as 20103 and echoes the requested character
            // id.
            var sent = Assert.Single(asker.sent);
            Assert.Equal(20103, sent.Key);
            Assert.Equal(msg.CharNetId, World.Read(sent.Value).CharNetId);
            Assert.True(World.Logged(reason));
            Assert.False(World.Logged("'Remote' gefangen"));
        }

        [Fact]
        public void TheClientAsksTheHostAndSpinsAsTheHostSays()
        {
            var w = Client("[Wheel]\nDeathFields = 3\n");
            NetworkClient client = w.Level.Lobby.client;
            Placeable wheel = w.Wheel();
            w.Onto(w.P1, wheel);
            // On a client the character freezes as soon as it steps on, and exactly one 20101
            // request is sent. Nothing is logged as caught until the host answers.
            Assert.True(w.P1.Frozen);
            var sent = Assert.Single(client.connection.sent);
            Assert.Equal(20101, sent.Key);
            WheelMsg ask = World.Read(sent.Value);
            Assert.Equal((wheel.ID, w.P1.netId.Value), (ask.BlockId, ask.CharNetId));
            Assert.False(World.Logged("gefangen"));

            // The host's values override the client's config: locally DeathFields = 3, but the log
            // shows the 2 death fields and the 2 s duration from the message.
            client.Receive(20102, World.Bytes(new WheelMsg { BlockId = wheel.ID, CharNetId = ask.CharNetId, Level = 1, Field = 2, Duration = 2f, DeathFields = 2, CoinFields = 1 }));
            Assert.True(World.Logged("'Player1' gefangen auf Block id=1; Risiko-Stufe 1 (2 Tod, 1 Münze x2); Ergebnis Feld 2 (Coin), Drehdauer 2.0s"));
            // The freeze lasts the host's 2 s. Field 2 is a coin field, and level 1 doubles coins
            // ("x2"), so the character ends with 2 coins.
            World.Seconds(1.9f);
            Assert.True(w.P1.Frozen);
            World.Seconds(0.2f);
            Assert.True(World.Logged("'Player1' trägt jetzt 2 Glücksrad-Münze(n)"));
        }

        [Fact]
        public void ADeniedCharacterIsUnfrozenAndNotAskedAboutAgainFor400ms()
        {
            var w = Client();
            NetworkClient client = w.Level.Lobby.client;
            w.Onto(w.P1, w.Wheel());
            // The request's own bytes are fed back as the denial, since both use the same WheelMsg
            // layout.
            client.Receive(20103, client.connection.sent[0].Value);
            Assert.False(w.P1.Frozen);
            // At 20 ms per frame, 0.36 s is 18 frames with no new request; 4 more frames reach
            // 0.44 s, past the 400 ms block, and the still-dancing character is asked about and
            // frozen again.
            World.Seconds(0.36f);
            Assert.Single(client.connection.sent);
            World.Seconds(0.08f);
            Assert.Equal(2, client.connection.sent.Count);
            Assert.True(w.P1.Frozen);
        }

        [Fact]
        public void WithoutAnAnswerWithin1500msTheCharacterIsUnfrozen()
        {
            var w = Client();
            w.Onto(w.P1, w.Wheel());
            // Still frozen after 1.4 s and released by 1.6 s; only one message was ever sent, so
            // the timeout releases the character without asking again.
            World.Seconds(1.4f);
            Assert.True(w.P1.Frozen);
            World.Seconds(0.2f);
            Assert.False(w.P1.Frozen);
            Assert.Single(w.Level.Lobby.client.connection.sent);
        }

        [Fact]
        public void ThePartyBoxHoldsNoWheelOnlineWhileAPlayerLacksTheMod()
        {
            // With the drop chance at 1 the wheel's absence cannot come from chance, and the empty
            // version makes 'Other' lack the mod.
            var w = Host(out _, "[Block]\nPartyBoxDropChance = 1\n", "");
            PartyBox box = new GameObject("PartyBox").AddComponent<PartyBox>();
            box.ChoosePieces(4, null);
            Assert.DoesNotContain(w.Level.List.GetPlaceableByIndex(9000), box.Pieces);
            Assert.True(World.Logged("Kein Glücksrad-Block in der Party-Box: lokal ('Other' hat den Mod nicht)"));
        }
    }
}
