/*
 * Adds one instance of the custom pickable block to an inventory book. AddTo considers each page
 * that has an inventory type, has paper, passes WillBeShown and, if it names a replacement prefab,
 * is itself a clone. It stops at once if any such page already holds a block carrying
 * LuckyInventoryMarker, so a book gets the entry only once. For each remaining page, FindFreeSpot
 * scans a grid over the page's block area and finds the point farthest from every block; the page
 * with the largest such distance wins. The new instance copies rotation, scale, layer and sorting
 * layer from blocks on that page and is registered with the page.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace UCHLuckyWheel
{
    /// <summary>
    /// Traegt das Rad in die Spielerliste ein.
    /// </summary>
    static class LuckyInventory
    {
        /// <summary>
        /// Rasterauflösung je Seite (13×17 = 221 Kacheln).
        /// </summary>
        private const int GridX = 13;
        /// <summary>
        /// Cell x maps to x/(GridX-1) and cell y to y/(GridY-1), so the first and last cells land on
        /// the edges of the search box.
        /// </summary>
        private const int GridY = 17;

        /// <summary>Rand der Papierseite, in dem nicht platziert wird (Anteil der Seitengröße).</summary>
        private const float PageMargin = 0.14f;

        /// <summary>
        /// Page types are compared by their integer value; only values 3 through 11 count.
        /// </summary>
        private static bool IsInventoryPage(InventoryPage page)
        {
            return (int)page.pageType >= 3 && (int)page.pageType <= 11;
        }

        // --- Reflexionszugriffe auf private Felder -------------------------------------

        private static readonly FieldInfo spriteRendersField =
            AccessTools.Field(typeof(InventoryPage), "spriteRenders");

        private static readonly FieldInfo sortingGroupsField =
            AccessTools.Field(typeof(InventoryPage), "sortingGroups");

        /// <summary>
        /// Trägt den Block ein.
        /// </summary>
        internal static void AddTo(InventoryBook book)
        {
            // Returns without a log when the setting is off or the book has no pages. Ensure may
            // build the block here on first use and returns false while that is not yet possible.
            if (!Plugin.ShowInInventory.Value || book == null || book.InventoryPages == null || !LuckyBlock.Ensure()) return;

            // Der größte freie Abstand gewinnt: das Rad landet auf der leersten Seite.
            InventoryPage which = null;
            PickableBlock[] pool = null;
            Vector2 spot = Vector2.zero;
            float bestDistance = -1f;
            // The first block seen on any checked page whose placeable has the configured base
            // name. Its scale is used for the new entry.
            PickableBlock templateBlock = null;
            string templateName = Plugin.BaseBlock.Value;
            foreach (InventoryPage page in book.InventoryPages)
            {
                if (page == null || !IsInventoryPage(page) || page.pagePaper == null) continue;
                if (page.useThisPrefabInstead != null && !page.name.EndsWith("(Clone)")) continue;
                if (!WillBeShown(page))
                {
                    Plugin.LogVerbose("[Inventar] Seite '" + page.name + "' (" + page.pageType + ") wird in diesem Modus ausgeblendet, übersprungen");
                    continue;
                }
                PickableBlock[] blocks = page.GetComponentsInChildren<PickableBlock>(true);
                // Pages without blocks are skipped, because FindFreeSpot reads blocks[0].
                if (blocks.Length == 0) continue;

                foreach (PickableBlock b in blocks)
                {
                    // A marked block on any checked page means this book already has the entry,
                    // and the whole call ends without adding one.
                    if (b.GetComponent<LuckyInventoryMarker>() != null)
                    {
                        Plugin.LogVerbose("[Inventar] Glücksrad-Block ist in diesem Buch schon eingetragen");
                        return;
                    }
                    if (templateBlock == null && b.placeablePrefab != null && b.placeablePrefab.Name == templateName)
                        templateBlock = b;
                }
                Vector2 einSpot;
                float frei = FindFreeSpot(page, blocks, out einSpot);
                Plugin.LogVerbose("[Inventar] Seite '" + page.name + "' (" + page.pageType + "): " + blocks.Length
                    + " Blöcke, größter freier Abstand " + frei.ToString("F2"));
                // The comparison is strict, so on equal distances the earlier page keeps the win.
                if (frei > bestDistance)
                {
                    bestDistance = frei;
                    which = page;
                    pool = blocks;
                    spot = einSpot;
                }
            }
            if (which == null)
            {
                Plugin.Log.LogWarning("[Inventar] Keine passende Inventar-Seite gefunden, Block wird nicht eingetragen");
                return;
            }

            // The first block of the winning page gives the new instance its parent, rotation, z
            // position and layer.
            PickableBlock firstBlock = pool[0];
            PickableBlock sizeBlock = templateBlock != null ? templateBlock : firstBlock;
            PickableBlock added = UnityEngine.Object.Instantiate(LuckyBlock.PickablePrefab, firstBlock.transform.parent);
            added.name = "LuckyWheelBlock_Inventory";
            added.gameObject.AddComponent<LuckyInventoryMarker>();

            added.transform.localRotation = firstBlock.transform.localRotation;
            added.transform.localScale = sizeBlock.transform.localScale;
            // x and y come from the free spot in world space; z is taken from the first block.
            added.transform.position = new Vector3(spot.x, spot.y, firstBlock.transform.position.z);

            // Every child transform, inactive ones included, is moved to the first block's layer.
            int layer = firstBlock.gameObject.layer;
            foreach (Transform t in added.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = layer;
            SpriteRenderer art = FirstArt(firstBlock);
            if (art != null)
                foreach (SpriteRenderer r in added.GetComponentsInChildren<SpriteRenderer>(true))
                    r.sortingLayerID = art.sortingLayerID;

            // The private lists are filled by reflection; if a field or its value is missing, the
            // null-conditional calls skip that update.
            which.AddPickable(added);
            (spriteRendersField?.GetValue(which) as List<SpriteRenderer>)
                ?.AddRange(added.GetComponentsInChildren<SpriteRenderer>(true));
            (sortingGroupsField?.GetValue(which) as List<SortingGroup>)
                ?.AddRange(added.GetComponentsInChildren<SortingGroup>(true));

            Plugin.Log.LogInfo("[Inventar] Glücksrad-Block eingetragen auf Seite '" + which.name + "' (" + which.pageType + ") "
                + "bei (" + spot.x.ToString("F2") + ", " + spot.y.ToString("F2") + "), freier Abstand " + bestDistance.ToString("F2") + ", "
                + "Größe von '" + sizeBlock.name + "', Ebene " + LayerMask.LayerToName(layer) + " (" + layer + "), "
                + "Sortierebene '" + (art != null ? art.sortingLayerName : "?") + "'");
        }

        /// <summary>
        /// Prefers the first non-null entry of ArtSprites and falls back to any child renderer,
        /// inactive ones included.
        /// </summary>
        private static SpriteRenderer FirstArt(PickableBlock block)
        {
            if (block.ArtSprites != null)
                foreach (SpriteRenderer r in block.ArtSprites)
                    if (r != null) return r;
            return block.GetComponentInChildren<SpriteRenderer>(true);
        }

        /// <summary>
        /// Ob die Seite im aktuellen Modus angezeigt wird.
        /// </summary>
        private static bool WillBeShown(InventoryPage page)
        {
            // Each check below can only hide a page; a page that passes them all is shown unless a
            // platform restriction says otherwise.
            if (!page.isActiveAndEnabled || page.Deactivated) return false;
            GameState.GameMode mode = GameSettings.GetInstance().GameMode;
            // Online-only pages are hidden only when a lobby manager exists and no online game is
            // running.
            if (LobbyManager.instance != null && !LobbyManager.instance.IsInOnlineGame && page.OnlineOnly) return false;  // Online-Seite ausserhalb eines Spiels
            if (page.FreeplayOnly
                && mode != GameState.GameMode.FreePlay) return false;
            if (page.BlankLevelOnly && SceneManager.GetActiveScene().name != "BlankLevel") return false;
            if (page.HideInChallengeMode && mode == GameState.GameMode.Challenge) return false;
            AllowedOnPlatform plat = page.GetComponent<AllowedOnPlatform>();
            // A page without an AllowedOnPlatform component counts as allowed.
            return plat == null || plat.GetAllowed;
        }

        /// <summary>
        /// Größter Abstand der Blockmittelpunkte vom bekannten Bereich, gesucht auf einem
        /// 13×17-Raster.
        /// </summary>
        private static float FindFreeSpot(InventoryPage page, PickableBlock[] blocks, out Vector2 spot)
        {
            // Bounding box of the block centres in world space.
            Vector2 min = blocks[0].transform.position, max = min;
            foreach (PickableBlock b in blocks)
            {
                min = Vector2.Min(min, b.transform.position);
                max = Vector2.Max(max, b.transform.position);
            }
            Bounds paper = page.pagePaper.bounds;
            // The search box is the blocks' box clipped to the paper minus a 14% margin on each
            // side: paper from 0 to 10 with blocks from 1 to 9 gives x from 1.4 to 8.6.
            float left = Mathf.Max(min.x, paper.min.x + paper.size.x * PageMargin);
            float right = Mathf.Min(max.x, paper.max.x - paper.size.x * PageMargin);
            float bottom = Mathf.Max(min.y, paper.min.y + paper.size.y * PageMargin);
            float top = Mathf.Min(max.y, paper.max.y - paper.size.y * PageMargin);
            // If clipping leaves no area, the unclipped block box is used. A single block makes
            // that box a point, and the result is then 0.
            if (right <= left || top <= bottom) { left = min.x; right = max.x; bottom = min.y; top = max.y; }
            Plugin.LogVerbose("[Inventar]   '" + page.name + "': Blöcke x " + min.x.ToString("F1") + ".." + max.x.ToString("F1")
                + ", y " + min.y.ToString("F1") + ".." + max.y.ToString("F1") + "; "
                + "Papier x " + paper.min.x.ToString("F1") + ".." + paper.max.x.ToString("F1") + ", y " + paper.min.y.ToString("F1") + ".." + paper.max.y.ToString("F1") + "; "
                + "nurFreePlay=" + page.FreeplayOnly + " nurOnline=" + page.OnlineOnly);
            // This default is always replaced by the first cell, since any distance is larger than
            // -1.
            spot = new Vector2((left + right) / 2f, (bottom + top) / 2f);
            float largest = -1f;
            for (int x = 0; x < GridX; x++)
                for (int y = 0; y < GridY; y++)
                {
                    Vector2 cell = new Vector2(Mathf.Lerp(left, right, x / (GridX - 1f)), Mathf.Lerp(bottom, top, y / (GridY - 1f)));
                    float nearest = float.MaxValue;
                    foreach (PickableBlock b in blocks)
                    {
                        // Distance is measured to block centres only, not to block edges.
                        float d = Vector2.Distance(cell, b.transform.position);
                        if (d < nearest) nearest = d;
                    }
                    // A strict comparison keeps the first cell in scan order among equal
                    // distances; the value returned is that largest nearest-block distance.
                    if (nearest > largest) { largest = nearest; spot = cell; }
                }
            return largest;
        }
    }

    /// <summary>Marker fuer eingetragene Block-Instanzen.</summary>
    internal class LuckyInventoryMarker : MonoBehaviour {}
}
