/*
 * Builds one custom block on demand from an existing game block, picked by the name in the
 * BaseBlock setting. It clones the template's placeable and pickable prefabs under a hidden holder
 * that survives scene loads, links the two clones to each other, swaps in wheel artwork and
 * attaches the trap component. Ensure is the entry point: it returns true at once when both
 * prefabs exist, otherwise it runs Build, and if Build throws it destroys the holder so a later
 * call can try again. ReplaceArt sizes the new sprite from the template's sprites, and for the
 * placed block also from its solid colliders through TryGetSolidRect. DecoratePickable reuses
 * ReplaceArt for the pickable and adds a wheel icon above it.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace UCHLuckyWheel
{
    /// <summary>
    /// Der Block im Spiel: ein eigener Pickable-Block auf der Form einer Vorlage,
    /// mit Glücksrad-Grafik und der Glücksrad-Falle.
    /// </summary>
    static class LuckyBlock
    {
        internal const string BlockName = "Lucky Wheel";

        /// Feste Netzwerk-Kennung des PickableBlock.
        private const string PickableAssetId = "7c1e5a90b3d24f6e8a0d4c2b9e61f357";

        /// <summary>
        /// Inactive parent of both cloned prefabs. Its children are inactive in the hierarchy, so
        /// their components do not run, and DontDestroyOnLoad keeps them across scene changes.
        /// </summary>
        private static GameObject holder;

        internal static Placeable PlaceablePrefab { get; private set; }
        internal static PickableBlock PickablePrefab { get; private set; }

        /// <summary>
        /// Becomes true only when Build reaches its end, because both properties are assigned
        /// together after every other step has succeeded.
        /// </summary>
        internal static bool Ready => PlaceablePrefab != null && PickablePrefab != null;

        internal static bool Ensure()
        {
            if (Ready) return true;
            try
            {
                return Build();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[Block] Erzeugen des Glücksrad-Blocks fehlgeschlagen: " + ex);
                // A half-built holder would stay hidden for good; the next call builds a new one.
                if (holder != null) UnityEngine.Object.Destroy(holder);
                return false;
            }
        }

        private static bool Build()
        {
            // A missing list is not treated as an error: Build returns false with only a verbose
            // log, so a caller can try again once the game has loaded its blocks.
            PlaceableMetadataList list = PlaceableMetadataList.Instance;
            if (list == null || list.allBlockPrefabs == null)
            {
                Plugin.LogVerbose("[Block] Block-Liste des Spiels noch nicht vorhanden");
                return false;
            }

            string baseName = Plugin.BaseBlock.Value;
            Placeable source = null;
            // Takes the first prefab whose Placeable carries the configured name. Null prefabs and
            // prefabs without a Placeable are skipped.
            foreach (GameObject prefab in list.allBlockPrefabs)
            {
                Placeable p = prefab != null ? prefab.GetComponent<Placeable>() : null;
                if (p != null && p.Name == baseName)
                {
                    source = p;
                    break;
                }
            }
            // The template must own a PickableBlock, because the second clone is made from it.
            if (source == null || source.PickableBlock == null)
            {
                Plugin.Log.LogError("[Block] Vorlage '" + baseName + "' nicht gefunden oder ohne PickableBlock");
                return false;
            }

            // A fresh holder is made on every Build that gets this far.
            holder = new GameObject("UCHLuckyWheel_Prefabs");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);

            // --- Das platzierte Gegenstueck ---
            GameObject go = UnityEngine.Object.Instantiate(source.gameObject, holder.transform);
            go.name = "LuckyWheelBlock";
            Placeable placeable = go.GetComponent<Placeable>();

            placeable.Name = BlockName;
            placeable.FilterOverride = new Placeable[] { source };

            // The placed clone's own transform serves both as the measuring space and as the
            // collider root, so the art can be fitted to its solid colliders.
            SpriteRenderer newArt = ReplaceArt(placeable.transform, placeable.ArtSprites, "LuckyWheelArt", placeable.transform);
            // When no usable area is found, ReplaceArt returns null before touching the old
            // sprites, and the template's art stays as it is.
            if (newArt != null) placeable.ArtSprites = new SpriteRenderer[] { newArt };

            placeable.gameObject.AddComponent<LuckyWheelTrap>();

            // --- Der aufnehmbare Block ---
            GameObject pickableGO = UnityEngine.Object.Instantiate(source.PickableBlock.gameObject, holder.transform);
            pickableGO.name = "LuckyWheelBlock_Pick";
            PickableBlock pickable = pickableGO.GetComponent<PickableBlock>();

            // Links the clones in both directions, so that neither one still refers to the
            // template's counterpart.
            pickable.placeablePrefab = placeable;
            placeable.PickableBlock = pickable;

            // A pickable without a NetworkIdentity only logs a warning; the block is still built
            // and counts as ready.
            SetAssetId(pickableGO);
            DecoratePickable(pickable);

            PlaceablePrefab = placeable;
            PickablePrefab = pickable;

            Plugin.Log.LogInfo("[Block] Glücksrad-Block erzeugt (Form-Vorlage '" + baseName
                + "' / '" + source.name + "', eigene Grafik: " + (newArt != null ? "ja" : "NEIN, Vorlage-Grafik bleibt")
                + ")");
            return true;
        }

        private static void SetAssetId(GameObject pickableGo)
        {
            NetworkIdentity identity = pickableGo.GetComponent<NetworkIdentity>();
            if (identity == null)
            {
                Plugin.Log.LogWarning("[Block] PickableBlock ohne NetworkIdentity, online wird der Block nicht funktionieren");
                return;
            }
            // The fixed id string is parsed into a NetworkHash128 and written into the private
            // m_AssetId field by reflection.
            AccessTools.Field(typeof(NetworkIdentity), "m_AssetId").SetValue(identity, NetworkHash128.Parse(PickableAssetId));
            Plugin.LogVerbose("[Block] Netzwerk-Kennung gesetzt: " + identity.assetId);
        }

        /// <summary>
        /// Legt eine neue Glücksrad-Grafik über die Fläche der alten Grafik und leert
        /// die alten Sprites. Liefert null, wenn keine brauchbare Fläche gefunden wird.
        /// </summary>
        private static SpriteRenderer ReplaceArt(Transform parent, SpriteRenderer[] oldArt, string name, Transform colliderRoot)
        {
            // Returns null at once for a missing parent or a missing sprite list, leaving the
            // caller's art unchanged.
            if (parent == null || oldArt == null) return null;

            SpriteRenderer first = null;
            bool found = false;
            Vector2 min = Vector2.zero;
            Vector2 max = Vector2.zero;
            // Gathers the four corners of every renderer that has a sprite, mapped into the
            // parent's local space, into one bounding box.
            foreach (SpriteRenderer r in oldArt)
            {
                if (r == null || r.sprite == null) continue;
                if (first == null) first = r;
                Vector2 origin, size;
                // Simple sprites use the sprite's own bounds. Sliced or tiled ones are drawn at
                // r.size, so their origin is found from the pivot: a 100×50 rect with pivot (50,
                // 0) and size (2, 1) gives an origin of (-1, 0).
                if (r.drawMode == SpriteDrawMode.Simple)
                {
                    origin = r.sprite.bounds.min;
                    size = r.sprite.bounds.size;
                }
                else
                {
                    size = r.size;
                    Vector2 pivot = r.sprite.pivot;
                    Rect rect = r.sprite.rect;
                    origin = new Vector2(-pivot.x / rect.width * size.x, -pivot.y / rect.height * size.y);
                }
                for (int corner = 0; corner < 4; corner++)
                {
                    // corner % 2 and corner / 2 step through the rectangle's corners (0,0), (1,0),
                    // (0,1) and (1,1).
                    Vector3 local = new Vector3(origin.x + corner % 2 * size.x, origin.y + corner / 2 * size.y, 0f);
                    Vector2 p = parent.InverseTransformPoint(r.transform.TransformPoint(local));
                    if (!found)
                    {
                        min = max = p;
                        found = true;
                    }
                    else
                    {
                        min = Vector2.Min(min, p);
                        max = Vector2.Max(max, p);
                    }
                }
            }
            Vector2 area = max - min;
            // An area of less than 0.05 units on either side counts as unusable, and nothing is
            // created.
            if (!found || area.x < 0.05f || area.y < 0.05f) return null;

            GameObject artGO = new GameObject(name);
            // first is not null here, because found is only set after at least one renderer with a
            // sprite has been seen.
            artGO.layer = first.gameObject.layer;
            artGO.transform.SetParent(parent, false);
            Vector3 firstLocal = parent.InverseTransformPoint(first.transform.position);
            // Centres the new art on the measured box and keeps the depth of the first old sprite.
            artGO.transform.localPosition = new Vector3((min.x + max.x) / 2f, (min.y + max.y) / 2f, firstLocal.z);
            SpriteRenderer renderer = artGO.AddComponent<SpriteRenderer>();

            Texture2D tex;
            Rect body;
            if (WheelGraphics.TryGetCustomBlock(out tex, out body))
            {
                Vector2 solidMin, solidMax;
                if (colliderRoot != null && TryGetSolidRect(colliderRoot, parent, out solidMin, out solidMax))
                {
                    float solidWidth = solidMax.x - solidMin.x;
                    // body is a normalized rect, because it also serves as a normalized pivot. The
                    // pixels-per-unit value makes the body part of the texture span exactly the
                    // solid width: a 200 px wide texture with body.width 0.5 over a solid width of
                    // 2 gives 50, so the 100 body pixels cover 2 units.
                    float ppu = body.width * tex.width / solidWidth;
                    // The pivot sits at the top centre of the body. The position set next puts
                    // that pivot at the top centre of the solid box, so texture above body.yMax
                    // reaches above the block and texture below body.yMin reaches below it.
                    renderer.sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(body.center.x, body.yMax), ppu);
                    artGO.transform.localPosition = new Vector3((solidMin.x + solidMax.x) / 2f, solidMax.y, firstLocal.z);
                    Plugin.Log.LogInfo(string.Format("[Block] Eigenes Blockbild: feste Fläche {0:F2} x {1:F2}, ", solidWidth, solidMax.y - solidMin.y)
                        + string.Format("Bildkörper {0:F2} x {1:F2}, ", body.width * tex.width / ppu, body.height * tex.height / ppu)
                        + string.Format("ragt {0:F2} darüber und {1:F2} darunter hinaus", (1f - body.yMax) * tex.height / ppu, body.yMin * tex.height / ppu));
                }
                else
                {
                    // Without a collider fit, the larger of the two ratios keeps the whole texture
                    // inside the area: a 256×128 texture on a 2×2 area gives max(128, 64) = 128,
                    // which draws it at 2×1 units.
                    float ppu = Mathf.Max(tex.width / area.x, tex.height / area.y);
                    renderer.sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), ppu);
                }
                renderer.sprite.name = "LuckyWheelBlockCustom";
            }
            else
            {
                // Without a custom image, a generated sprite is requested for the measured width
                // and height.
                renderer.sprite = WheelGraphics.GetBlockSprite(area.x, area.y);
            }
            // Material and sorting come from the first old sprite, so the new art draws where that
            // sprite did.
            renderer.sharedMaterial = first.sharedMaterial;
            renderer.sortingLayerID = first.sortingLayerID;
            renderer.sortingOrder = first.sortingOrder;

            // The old renderers are kept but lose their sprites, so only the new art shows.
            foreach (SpriteRenderer r in oldArt)
                if (r != null) r.sprite = null;

            Plugin.LogVerbose(string.Format("[Block] Grafik '{0}' ersetzt, Fläche {1:F2} x {2:F2}", name, area.x, area.y));
            return renderer;
        }

        /// <summary>
        /// Umriss der festen (nicht auslösenden) Collider im Raum von 'space'.
        /// Bevorzugt das Kind 'SolidCollider', sonst alle Collider unter 'root'.
        /// </summary>
        private static bool TryGetSolidRect(Transform root, Transform space, out Vector2 min, out Vector2 max)
        {
            // The outputs are zeroed first, so they hold defined values even when false is
            // returned.
            min = max = Vector2.zero;
            // A child named SolidCollider limits the search to its subtree. Colliders on inactive
            // objects are included.
            Transform solid = root.Find("SolidCollider");
            Collider2D[] colliders = (solid != null ? solid : root).GetComponentsInChildren<Collider2D>(true);
            bool found = false;
            foreach (Collider2D col in colliders)
            {
                // Trigger colliders are skipped, so only solid shapes shape the box.
                if (col == null || col.isTrigger) continue;
                Vector2[] points;
                BoxCollider2D box = col as BoxCollider2D;
                if (box != null)
                {
                    Vector2 half = box.size / 2f;
                    points = new Vector2[]
                    {
                        box.offset - half,
                        box.offset + half,
                        box.offset + new Vector2(-half.x, half.y),
                        box.offset + new Vector2(half.x, -half.y)
                    };
                }
                else
                {
                    PolygonCollider2D poly = col as PolygonCollider2D;
                    if (poly != null)
                    {
                        // Polygon points are shifted by the collider's offset, to match the box
                        // and circle points, which already include it.
                        points = poly.points;
                        for (int i = 0; i < points.Length; i++)
                            points[i] += poly.offset;
                    }
                    else
                    {
                        CircleCollider2D circle = col as CircleCollider2D;
                        // Collider types other than box, polygon and circle add nothing.
                        if (circle == null) continue;
                        Vector2 radius = new Vector2(circle.radius, circle.radius);
                        // A circle contributes two opposite corners of its bounding square.
                        points = new Vector2[] { circle.offset - radius, circle.offset + radius };
                    }
                }
                foreach (Vector2 point in points)
                {
                    // Each point goes from the collider's local space through world space into the
                    // target space, so the rotation and scale of both transforms are applied.
                    Vector2 p = space.InverseTransformPoint(col.transform.TransformPoint(point));
                    if (!found)
                    {
                        min = max = p;
                        found = true;
                    }
                    else
                    {
                        min = Vector2.Min(min, p);
                        max = Vector2.Max(max, p);
                    }
                }
            }
            if (found)
            {
                Plugin.LogVerbose(string.Format("[Block] Feste Fläche aus {0}: x {1:F2}..{2:F2}, y {3:F2}..{4:F2}",
                    solid != null ? "'SolidCollider'" : "allen Collidern", min.x, max.x, min.y, max.y));
            }
            // A box of 0.05 units or less on either side gives false, even though min and max are
            // filled in.
            return found && max.x - min.x > 0.05f && max.y - min.y > 0.05f;
        }

        /// <summary>Ersetzt die Grafik des aufnehmbaren Blocks und setzt ein Glücksrad-Symbol darüber.</summary>
        private static void DecoratePickable(PickableBlock pickable)
        {
            SpriteRenderer first = null;
            if (pickable.ArtSprites != null)
            {
                foreach (SpriteRenderer r in pickable.ArtSprites)
                {
                    if (r != null)
                    {
                        first = r;
                        break;
                    }
                }
            }
            // Without any art renderer, the pickable keeps its cloned look and gets no icon.
            if (first == null) return;

            // The art is measured in the space of the first renderer's parent, or in the
            // pickable's own space if that renderer has no parent.
            Transform parent = first.transform.parent != null ? first.transform.parent : pickable.transform;
            // No collider root is passed, so the pickable's art is sized to its old sprite area
            // only.
            SpriteRenderer replaced = ReplaceArt(parent, pickable.ArtSprites, "LuckyWheelArt", null);
            // If replacement failed, the icon is placed relative to the original renderer instead.
            SpriteRenderer basis = replaced != null ? replaced : first;

            GameObject iconGO = new GameObject("LuckyWheelIcon") { layer = basis.gameObject.layer };
            iconGO.transform.SetParent(parent, false);
            // The icon sits 0.9 units above the art in the parent's local space, at 55% scale.
            iconGO.transform.localPosition = basis.transform.localPosition + new Vector3(0f, 0.9f, 0f);
            iconGO.transform.localScale = Vector3.one * 0.55f;
            SpriteRenderer icon = iconGO.AddComponent<SpriteRenderer>();
            // The wheel sprite is drawn with the trap's death-field and coin-field counts.
            icon.sprite = WheelGraphics.GetWheelSprite(LuckyWheelTrap.DeathFieldCount, LuckyWheelTrap.CoinFieldCount);
            icon.sharedMaterial = basis.sharedMaterial;
            icon.sortingLayerID = basis.sortingLayerID;
            // A sorting order 10 higher puts the icon above the art on the same sorting layer.
            icon.sortingOrder = basis.sortingOrder + 10;

            // With new art, the list becomes just the new art and the icon. Otherwise the icon is
            // appended to a copy of the old list, so the old renderers stay listed.
            if (replaced != null)
            {
                pickable.ArtSprites = new SpriteRenderer[] { replaced, icon };
                return;
            }
            SpriteRenderer[] old = pickable.ArtSprites;
            SpriteRenderer[] extended = new SpriteRenderer[old.Length + 1];
            Array.Copy(old, extended, old.Length);
            extended[old.Length] = icon;
            pickable.ArtSprites = extended;
        }
    }
}
