// Stand-in for the game's blocks: placeables, their pickable counterparts, the block list with the
// game's block assets (plain rectangles with blank placeholder art), the party box and the inventory
// book. Not the game: only what the plug-in calls, plus the host-side handles marked HOST.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

public class Placeable : MonoBehaviour
{
    public string Name;
    public Placeable[] FilterOverride;
    public SpriteRenderer[] ArtSprites;
    public PickableBlock PickableBlock;
    public int ID;
    public bool Placed;
    public int placedByPlayerNumber;
    public float BaseRarity = 1f;
    public bool isSetPiece;

    /// <summary>Placed by that player, with the next free ID.</summary>
    public void Place(int playerNumber, bool sendEvent, bool force)
    {
        ID = FindObjectsOfType<Placeable>().Max(p => p.Placed ? p.ID : 0) + 1;
        Placed = true;
        placedByPlayerNumber = playerNumber;
    }
}

public class PickableBlock : MonoBehaviour
{
    public Placeable placeablePrefab;
    public SpriteRenderer[] ArtSprites;
}

public class PlaceableMetadataList : MonoBehaviour
{
    public static PlaceableMetadataList Instance;
    public GameObject[] allBlockPrefabs;
    public GameObject[] extraBlocks = new GameObject[0];

    /// <summary>The game's block assets, each kept under an inactive holder.</summary>
    void Awake()
    {
        Instance = this;
        if (allBlockPrefabs != null) return;
        var holder = new GameObject("BlockAssets");
        holder.SetActive(false);
        holder.transform.SetParent(transform, false);
        allBlockPrefabs = new[] { Block(holder, "Triple Block", 3, 1), Block(holder, "4-Block", 2, 2), Block(holder, "5-Block", 5, 1), Block(holder, "6-Block", 3, 2) };
    }

    static GameObject Block(GameObject holder, string name, int w, int h)
    {
        var go = new GameObject(name.Replace(" ", "") + "Prefab") { layer = 8 };
        go.transform.SetParent(holder.transform, false);
        var placeable = go.AddComponent<Placeable>();
        placeable.Name = name;
        placeable.ArtSprites = new[] { Art(go.transform, w, h, "Blocks") };
        var solid = new GameObject("SolidCollider") { layer = 8 };
        solid.transform.SetParent(go.transform, false);
        solid.AddComponent<BoxCollider2D>().size = new Vector2(w, h);

        var pick = new GameObject(name.Replace(" ", "") + "Pickable") { layer = 8 };
        pick.transform.SetParent(holder.transform, false);
        var pickable = pick.AddComponent<PickableBlock>();
        pickable.ArtSprites = new[] { Art(pick.transform, w, h, "Pickables") };
        pick.AddComponent<NetworkIdentity>();
        typeof(NetworkIdentity).GetField("m_AssetId", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            .SetValue(pick.GetComponent<NetworkIdentity>(), NetworkHash128.Parse((name.GetHashCode() & 0x7fffffff).ToString("x32")));
        pickable.placeablePrefab = placeable;
        placeable.PickableBlock = pickable;
        return go;
    }

    /// <summary>An 'Art' child with a blank placeholder sprite w x h units in size.</summary>
    internal static SpriteRenderer Art(Transform parent, float w, float h, string sortingLayer)
    {
        var art = new GameObject("Art") { layer = parent.gameObject.layer };
        art.transform.SetParent(parent, false);
        var r = art.AddComponent<SpriteRenderer>();
        r.sprite = Sprite.Create(new Texture2D((int)(w * 16), (int)(h * 16), TextureFormat.RGBA32, false),
            new Rect(0f, 0f, w * 16, h * 16), new Vector2(0.5f, 0.5f), 16f);
        r.sortingLayerName = sortingLayer;
        return r;
    }

    public int GetIndexForPlaceable(string Name) =>
        System.Array.FindIndex(allBlockPrefabs, g => g != null && g.GetComponent<Placeable>() != null && g.GetComponent<Placeable>().Name == Name);

    public Placeable GetPlaceableByIndex(int idx) => GetPrefabForPlaceableIndex(idx) is GameObject g ? g.GetComponent<Placeable>() : null;

    public Object GetPrefabForPlaceableIndex(int idx) => idx >= 0 && idx < allBlockPrefabs.Length ? allBlockPrefabs[idx] : null;

    public PickableBlock GetPickableByIndex(int idx)
    {
        Placeable p = GetPlaceableByIndex(idx);
        return p != null ? p.PickableBlock : null;
    }
}

public class PartyBox : MonoBehaviour
{
    /// <summary>What the box holds this round.</summary>
    public readonly List<Placeable> Pieces = new List<Placeable>();

    // The box spawns pickables online, so their prefabs must be known to the network.
    void Awake()
    {
        foreach (GameObject g in PlaceableMetadataList.Instance.allBlockPrefabs)
            ClientScene.RegisterPrefab(g.GetComponent<Placeable>().PickableBlock.gameObject);
    }

    /// <summary>The forced blocks first, then random blocks of the list up to the count.</summary>
    public void ChoosePieces(int numPieces, List<Placeable> forceBlocks)
    {
        Pieces.Clear();
        if (forceBlocks != null) Pieces.AddRange(forceBlocks);
        GameObject[] all = PlaceableMetadataList.Instance.allBlockPrefabs;
        while (Pieces.Count < numPieces)
            Pieces.Add(all[Random.Range(0, all.Length)].GetComponent<Placeable>());
    }
}

public class InventoryBook : MonoBehaviour
{
    public InventoryPage[] InventoryPages;

    void Awake() => InventoryPages = GetComponentsInChildren<InventoryPage>(true);

    /// <summary>HOST: a closed (inactive) book; SetActive(true) opens it.</summary>
    public static InventoryBook Create()
    {
        var go = new GameObject("InventoryBook") { layer = 5 };
        go.SetActive(false);
        return go.AddComponent<InventoryBook>();
    }

    /// <summary>HOST: a page of the book holding the pickables of the named blocks in rows.</summary>
    public InventoryPage AddPage(InventoryPage.PageType type, params string[] blocks)
    {
        int n = transform.childCount;
        var go = new GameObject("Page" + n + "_" + type) { layer = 5 };
        go.transform.SetParent(transform, false);
        go.transform.localPosition = new Vector3(n * 12f, 0f, 0f);
        var page = go.AddComponent<InventoryPage>();
        page.pageType = type;
        page.pagePaper = PlaceableMetadataList.Art(go.transform, 10f, 14f, "Inventory");
        PlaceableMetadataList list = PlaceableMetadataList.Instance;
        for (int i = 0; i < blocks.Length; i++)
        {
            PickableBlock pick = Instantiate(list.GetPickableByIndex(list.GetIndexForPlaceable(blocks[i])), go.transform);
            pick.transform.localPosition = new Vector3(-2.5f + 5f * (i % 2), 4.5f - 3f * (i / 2), -1f);
            foreach (Transform t in pick.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 5;
            foreach (SpriteRenderer r in pick.GetComponentsInChildren<SpriteRenderer>(true)) r.sortingLayerName = "Inventory";
            page.AddPickable(pick);
        }
        page.Built();
        return page;
    }
}

public class InventoryPage : MonoBehaviour
{
    /// <summary>3 to 11 hold blocks.</summary>
    public enum PageType { Cover, Players, Rules, Blocks, Platforms, Traps, Hazards, Moving, Coins, Special, Decor, Extra, Settings }

    public PageType pageType;
    public SpriteRenderer pagePaper;
    public GameObject useThisPrefabInstead;
    public bool Deactivated, OnlineOnly, FreeplayOnly, BlankLevelOnly, HideInChallengeMode;
    public readonly List<PickableBlock> Pickables = new List<PickableBlock>();
    List<SpriteRenderer> spriteRenders = new List<SpriteRenderer>();
    List<SortingGroup> sortingGroups = new List<SortingGroup>();

    public void AddPickable(PickableBlock block) => Pickables.Add(block);

    // The page shows and hides these renderers together.
    internal void Built() => spriteRenders.AddRange(GetComponentsInChildren<SpriteRenderer>(true));
}

public class AllowedOnPlatform : MonoBehaviour
{
    public bool allowed = true;
    public bool GetAllowed => allowed;
}
