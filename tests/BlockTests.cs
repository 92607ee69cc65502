/*
 * Checks the Lucky Wheel block through the game's own lookups once a World is built: index 9000
 * yields a clone of the shape template with its own art and network identity, while other indices
 * keep the game's answers. The PartyBox tests drive ChoosePieces at drop chances 1 and 0. The
 * placing test runs one EngineHost frame before reading the trap's private wheel transform. The
 * inventory tests build a three-page book with Book and then activate it, which adds the wheel's
 * pickable to one page. Config text passed to World overrides single settings for each test.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Xunit;

namespace UCHLuckyWheel.Tests
{
    public class BlockTests
    {
        /// <summary>
        /// Expected network asset id of the wheel's pickable, checked both on its NetworkIdentity
        /// and as the key under which ClientScene.prefabs holds it.
        /// </summary>
        const string AssetId = "7c1e5a90b3d24f6e8a0d4c2b9e61f357";

        [Fact]
        public void WheelBlockIsACloneOfTheShapeTemplateWithItsOwnArt()
        {
            var w = new World();
            Placeable template = w.Level.List.GetPlaceableByIndex(0);
            // Index 9000 is where the wheel is looked up; index 0 is the Triple Block, the default
            // ShapeTemplate, so it serves as the template.
            Placeable wheel = w.Level.List.GetPlaceableByIndex(9000);

            Assert.Equal("Lucky Wheel", wheel.Name);
            Assert.NotNull(wheel.GetComponent<LuckyWheelTrap>());
            // The clone must stay inactive in the hierarchy, so it stays out of play as a prefab
            // would.
            Assert.False(wheel.gameObject.activeInHierarchy);
            Assert.Same(template, wheel.FilterOverride.Single());
            SpriteRenderer art = wheel.ArtSprites.Single();
            Assert.Equal("LuckyWheelBlock_192064", art.sprite.name);
            // The wheel art is fitted to the template's art size; the template keeps its sprite
            // while the clone's own Art child is left with none, so only the wheel art shows.
            Assert.Equal(template.ArtSprites[0].bounds.size, art.bounds.size);
            Assert.NotNull(template.ArtSprites[0].sprite);
            Assert.Null(wheel.transform.Find("Art").GetComponent<SpriteRenderer>().sprite);

            PickableBlock pick = wheel.PickableBlock;
            Assert.Same(wheel, pick.placeablePrefab);
            Assert.Equal(AssetId, pick.GetComponent<NetworkIdentity>().assetId.ToString());
            Assert.Equal(new[] { "LuckyWheelArt", "LuckyWheelIcon" }, pick.ArtSprites.Select(r => r.name));
            // The icon renderer must sit 0.9 above the art renderer, compared to three decimals.
            Assert.Equal(0.9f, pick.ArtSprites[1].transform.position.y - pick.ArtSprites[0].transform.position.y, 3);

            // Loading another scene must not destroy the wheel; Unity's overloaded != tells a
            // destroyed object from a live one.
            SceneManager.LoadScene("Other");
            Assert.True(wheel != null);
        }

        [Fact]
        public void AShapeTemplateThatNamesNoBlockKeepsTheGamesAnswersUntilALaterCallFindsOne()
        {
            // A ShapeTemplate naming no block leaves index 9000 empty for both lookups and logs
            // the reason.
            var w = new World("[Block]\nShapeTemplate = Nope\n");
            Assert.Null(w.Level.List.GetPlaceableByIndex(9000));
            Assert.Null(w.Level.List.GetPickableByIndex(9000));
            Assert.True(World.Logged("[Block] Vorlage 'Nope' nicht gefunden oder ohne PickableBlock"));
            // Changing BaseBlock afterwards is picked up by the next lookup, which builds the
            // wheel from the 6-Block, so its art name differs from the one built on the Triple
            // Block.
            Plugin.BaseBlock.Value = "6-Block";
            Assert.Equal("LuckyWheelBlock_192128", w.Level.List.GetPlaceableByIndex(9000).ArtSprites[0].sprite.name);
        }

        [Fact]
        public void IndexLookupsGiveTheWheelFor9000AndTheGamesAnswersOtherwise()
        {
            PlaceableMetadataList list = new World().Level.List;
            // Game block names map to their index and unknown names map to -1.
            Assert.Equal(1, list.GetIndexForPlaceable("4-Block"));
            Assert.Equal(-1, list.GetIndexForPlaceable("Nope"));
            Placeable wheel = list.GetPlaceableByIndex(9000);
            Assert.Same(wheel.gameObject, list.GetPrefabForPlaceableIndex(9000));
            Assert.Same(wheel.PickableBlock, list.GetPickableByIndex(9000));
            Assert.Equal("Triple Block", list.GetPlaceableByIndex(0).Name);
            Assert.Same(list.allBlockPrefabs[2], list.GetPrefabForPlaceableIndex(2));
            // Only 9000 is answered by the wheel; 8999 falls through to the game, which has
            // nothing there.
            Assert.Null(list.GetPickableByIndex(8999));
        }

        [Fact]
        public void PartyBoxRegistersTheWheelAndHoldsItAtChanceOneWithoutChangingTheCallersList()
        {
            var w = new World("[Block]\nPartyBoxDropChance = 1\n");
            PartyBox box = new GameObject("PartyBox").AddComponent<PartyBox>();
            Placeable wheel = w.Level.List.GetPlaceableByIndex(9000);
            // Once a PartyBox exists, the wheel's pickable object is registered as a network
            // prefab under AssetId.
            Assert.Same(wheel.PickableBlock.gameObject, ClientScene.prefabs[NetworkHash128.Parse(AssetId)]);

            var forced = new List<Placeable> { w.Level.List.GetPlaceableByIndex(1) };
            // At chance 1 the wheel follows the forced piece, and the caller's list still holds
            // only its one entry afterwards.
            box.ChoosePieces(4, forced);
            Assert.Single(forced);
            Assert.Equal(new[] { forced[0], wheel }, box.Pieces.Take(2));
        }

        [Fact]
        public void PartyBoxNeverHoldsTheWheelAtChanceZero()
        {
            var w = new World("[Block]\nPartyBoxDropChance = 0\n");
            PartyBox box = new GameObject("PartyBox").AddComponent<PartyBox>();
            // Forty draws with no forced pieces give the wheel many chances to appear, so its
            // absence shows chance 0 is honoured.
            box.ChoosePieces(40, null);
            Assert.DoesNotContain(w.Level.List.GetPlaceableByIndex(9000), box.Pieces);
        }

        [Fact]
        public void PlacedWheelBuildsItsWheelAndPointerAboveTheBlock()
        {
            var w = new World();
            // Places a wheel at x 2 for player 2, then runs one frame so the trap builds its wheel
            // and pointer before they are read.
            Placeable wheel = w.Wheel(2f, 2);
            EngineHost.Frame();
            Assert.True(World.Logged("[Place] spieler=2 name='LuckyWheelBlock(Clone)' Name='Lucky Wheel' typ=Placeable id=1 falle=True"));
            // The spinner comes from the trap's private field wheel; its parent also holds the
            // Pointer child.
            Transform spinner = World.Private<Transform>(World.Trap(wheel), "wheel");
            Transform pointer = spinner.parent.Find("Pointer");
            // Radius 0.155 of the width 3, standing on the top at 0.5.
            Assert.Equal(2f, spinner.position.x, 3);
            Assert.Equal(0.5f + 3f * 0.155f, spinner.position.y, 3);
            // The pointer must sit more than 0.4 above the spinner's centre.
            Assert.True(pointer.position.y > spinner.position.y + 0.4f);
            Assert.NotNull(spinner.GetComponent<SpriteRenderer>().sprite);
        }

        /// <summary>
        /// Builds a book with a four-block page whose second pickable is scaled to 0.8, a two-block
        /// trap page and a settings page; callers activate the book themselves afterwards.
        /// </summary>
        static InventoryBook Book(out InventoryPage roomy, out InventoryPage other)
        {
            InventoryBook book = InventoryBook.Create();
            roomy = book.AddPage(InventoryPage.PageType.Blocks, "4-Block", "Triple Block", "5-Block", "6-Block");
            other = book.AddPage(InventoryPage.PageType.Traps, "5-Block", "6-Block");
            roomy.Pickables[1].transform.localScale = new Vector3(0.8f, 0.8f, 1f);
            book.AddPage(InventoryPage.PageType.Settings, "Triple Block");
            return book;
        }

        [Fact]
        public void InventoryBookGetsTheWheelOnTheShownPageWithTheMostRoomOnce()
        {
            new World();
            InventoryBook book = Book(out InventoryPage roomy, out InventoryPage other);
            book.gameObject.SetActive(true);

            PickableBlock added = roomy.Pickables.Last();
            Assert.Equal("LuckyWheelBlock_Inventory", added.name);
            // The added pickable must end up with the same 0.8 scale that Book set on the page's
            // second pickable.
            Assert.Equal(new Vector3(0.8f, 0.8f, 1f), added.transform.localScale);
            // Every child, inactive ones included, must be on layer 5 and every art renderer on
            // the Inventory sorting layer, and the icon renderer must be in the page's private
            // spriteRenders list.
            Assert.All(added.GetComponentsInChildren<Transform>(true), t => Assert.Equal(5, t.gameObject.layer));
            Assert.All(added.ArtSprites, r => Assert.Equal("Inventory", r.sortingLayerName));
            Assert.Contains(added.ArtSprites[1], World.Private<List<SpriteRenderer>>(roomy, "spriteRenders"));
            Assert.Equal(2, other.Pickables.Count);

            // Running Awake again through reflection must not add a second wheel, so exactly one
            // marker remains.
            typeof(InventoryBook).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(book, null);
            Assert.Single(book.GetComponentsInChildren<LuckyInventoryMarker>(true));
        }

        [Theory]
        [InlineData("FreeplayOnly")]
        [InlineData("OnlineOnly")]
        [InlineData("BlankLevelOnly")]
        [InlineData("HideInChallengeMode")]
        [InlineData("Deactivated")]
        [InlineData("NotAllowedOnPlatform")]
        public void PagesHiddenInThisModeArePassedOver(string hidden)
        {
            new World();
            InventoryBook book = Book(out InventoryPage roomy, out InventoryPage other);
            // The platform case is set through an AllowedOnPlatform component; every other case is
            // a public bool field of InventoryPage with that same name.
            if (hidden == "NotAllowedOnPlatform") roomy.gameObject.AddComponent<AllowedOnPlatform>().allowed = false;
            else typeof(InventoryPage).GetField(hidden).SetValue(roomy, true);
            // The mode is chosen so that the flag hides the page: a FreeplayOnly page in a party
            // game, a HideInChallengeMode page in a challenge, and the rest in free play.
            GameSettings.GetInstance().GameMode = hidden == "FreeplayOnly" ? GameState.GameMode.Party
                : hidden == "HideInChallengeMode" ? GameState.GameMode.Challenge : GameState.GameMode.FreePlay;
            book.gameObject.SetActive(true);
            // The hidden page keeps its four pickables and the wheel goes to the trap page
            // instead.
            Assert.Equal(4, roomy.Pickables.Count);
            Assert.Equal("LuckyWheelBlock_Inventory", other.Pickables.Last().name);
        }

        [Fact]
        public void InventoryBookGetsNoWheelWhenShowInInventoryIsOff()
        {
            new World("[Block]\nShowInInventory = false\n");
            InventoryBook book = Book(out _, out _);
            book.gameObject.SetActive(true);
            Assert.Empty(book.GetComponentsInChildren<LuckyInventoryMarker>(true));
        }
    }
}
