/*
 * Builds and caches the sprites for the lucky wheel, its pointer, its coin, the placeable block
 * and a one-pixel helper. For most of them it first looks for a PNG of a fixed name in a
 * 'textures' folder beside the DLL or next to the DLL itself, and otherwise draws one pixel by
 * pixel into a point-filtered texture. Sprites are sized in world units, so a custom image of any
 * resolution comes out as large as the drawn one. Custom block art may come with a block.txt whose
 * body rectangle and wheel_x feed WheelOffsetFraction, and RimFraction measures how far the opaque
 * part of a wheel image reaches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace UCHLuckyWheel
{
    /// <summary>
    /// Grafik-Werkzeug: entweder die eingebauten, erzeugten Bilder oder eigene
    /// PNGs aus dem Ordner 'textures' neben der DLL.
    /// </summary>
    internal static class WheelGraphics
    {
        /// <summary>Radius des Rads in Welteinheiten</summary>
        internal const float WheelRadius = 0.9f;

        /// <summary>
        /// Side length in pixels of the drawn wheel; 128 pixels spanning 2 × WheelRadius = 1.8
        /// units is about 71.1 pixels per unit.
        /// </summary>
        private const int Size = 128;

        private static readonly Color DeathColor = new Color(0.85f, 0.15f, 0.15f);
        private static readonly Color CoinColor = new Color(0.25f, 0.75f, 0.3f);
        private static readonly Color NeutralColorA = new Color(0.2f, 0.5f, 0.8f);
        private static readonly Color NeutralColorB = new Color(0.55f, 0.6f, 0.68f);
        private static readonly Color LineColor = new Color(0.1f, 0.1f, 0.1f);
        private static readonly Color Gold = new Color(1f, 0.82f, 0.2f);
        private static readonly Color GoldDark = new Color(0.8f, 0.55f, 0.1f);

        /// <summary>
        /// Loaded or drawn wheels, keyed by deathFields * 10 + coinFields.
        /// </summary>
        private static readonly Dictionary<int, Sprite> wheelSprites = new Dictionary<int, Sprite>();
        private static Sprite pointerSprite;
        private static Sprite coinSprite;
        private static Sprite pixelSprite;
        /// <summary>
        /// File names LoadCustom has already reported, so each gets at most one 'not found' or
        /// 'loaded' message.
        /// </summary>
        private static readonly HashSet<string> reported = new HashSet<string>();

        private static string PluginDir
        {
            // Folder of the loaded plugin assembly, or '.' when GetDirectoryName yields null.
            get { return Path.GetDirectoryName(typeof(WheelGraphics).Assembly.Location) ?? "."; }
        }

        /// <summary>eigene PNG suchen: erst im Ordner 'textures', dann direkt neben der DLL</summary>
        internal static string FindFile(string file)
        {
            // The 'textures' subfolder wins when both copies exist; null means neither place has
            // the file.
            string sub = Path.Combine(Path.Combine(PluginDir, "textures"), file);
            if (File.Exists(sub))
            {
                return sub;
            }
            string flat = Path.Combine(PluginDir, file);
            return File.Exists(flat) ? flat : null;
        }

        /// <summary>eigene PNG laden, oder null (mit Hinweis im LogOutput einmal je Datei)</summary>
        private static Texture2D LoadCustom(string file)
        {
            try
            {
                string p = FindFile(file);
                if (p == null)
                {
                    // The set is shared with the success message below, so a name logs at most one
                    // of the two.
                    if (reported.Add(file))
                    {
                        Plugin.Log.LogWarning("[Grafik] '" + file + "' nicht gefunden (weder in 'textures' noch neben der DLL), es wird die eingebaute Grafik benutzt");
                    }
                    return null;
                }
                // The 2×2 size is only a start; LoadImage resizes the texture to the PNG's own
                // size.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // A decode failure is not recorded in the set, so it warns again on every call.
                if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(p)))
                {
                    Plugin.Log.LogWarning("[Grafik] '" + file + "' konnte nicht gelesen werden, es wird die eingebaute Grafik benutzt");
                    return null;
                }
                // Point filtering and clamping match NewTexture, so custom and drawn art scale
                // alike.
                tex.filterMode = FilterMode.Point;
                tex.wrapMode = TextureWrapMode.Clamp;
                if (reported.Add(file))
                {
                    Plugin.Log.LogInfo(string.Format("[Grafik] Eigene Grafik geladen: {0} ({1} x {2})", file, tex.width, tex.height));
                }
                return tex;
            }
            catch (Exception e)
            {
                // Any read or decode exception ends as a warning and null, which sends the caller
                // to the drawn image.
                Plugin.Log.LogWarning("[Grafik] Fehler beim Laden von '" + file + "': " + e.Message);
                return null;
            }
        }

        private static Sprite FullSprite(Texture2D tex, Vector2 pivot, float unitsWide, string name)
        {
            // Pixels per unit is the width divided by the wanted width in units, so the sprite is
            // unitsWide units wide: a 256-pixel wheel at 1.8 units gets about 142 pixels per unit.
            var sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), pivot, tex.width / unitsWide);
            sprite.name = name;
            return sprite;
        }

        private static Texture2D NewTexture(int w, int h)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            return tex;
        }

        /// <summary>
        /// Rad-Sprite mit vier Vierteln: deathFields rot fuer den Tod, coinFields gruen
        /// mit Muenze, der Rest farbig neutral.
        /// </summary>
        internal static Sprite GetWheelSprite(int deathFields, int coinFields)
        {
            // Example: one death field and two coin fields give key 12 and the file name
            // wheel_1_2.png.
            int key = deathFields * 10 + coinFields;
            Sprite cached;
            // The null check also skips entries whose sprite Unity has destroyed, since a
            // destroyed object compares equal to null.
            if (wheelSprites.TryGetValue(key, out cached) && cached != null)
            {
                return cached;
            }

            // eigene Grafiken: 'wheel_<tot>_<muenze>.png', z.B. wheel_1_2.png,
            // Mittelpunkt in der Mitte des Kreises
            Texture2D custom = LoadCustom(string.Format("wheel_{0}_{1}.png", deathFields, coinFields));
            if (custom != null)
            {
                var sc = FullSprite(custom, new Vector2(0.5f, 0.5f), WheelRadius * 2f, "LuckyWheel_" + key);
                wheelSprites[key] = sc;
                return sc;
            }

            var tex = NewTexture(Size, Size);
            var pixels = new Color[Size * Size];
            // Center 63.5 and outer radius 63 pixels; pixels farther out stay transparent.
            const float center = (Size - 1) / 2f;
            float outer = Size / 2f - 1f;
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    float dx = x - center;
                    float dy = y - center;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    Color c;
                    if (dist > outer)
                    {
                        c = Color.clear;
                    }
                    else if (dist > outer - 4f || dist < 6f || Mathf.Abs(dx) < 1.5f || Mathf.Abs(dy) < 1.5f)
                    {
                        // Dark pixels form the 4-pixel outer rim, a hub of radius 6 and a
                        // 3-pixel-wide cross along both axes that splits the quarters.
                        c = LineColor;
                    }
                    else
                    {
                        // Atan2 measures counter-clockwise from the +x axis and texture row 0 is
                        // at the bottom, so quarter 0 is upper right, 1 upper left, 2 lower left
                        // and 3 lower right; Min guards an angle that rounds to 360.
                        float angle = Mathf.Atan2(dy, dx) * Mathf.Rad2Deg;
                        if (angle < 0f)
                        {
                            angle += 360f;
                        }
                        int quadrant = Mathf.Min((int)(angle / 90f), 3);
                        // Fields fill quarters in order: deathFields 1 and coinFields 2 give
                        // quarter 0 red, quarters 1 and 2 green with coins, quarter 3 neutral.
                        // Counts adding up to four or more leave no neutral quarter.
                        if (quadrant < deathFields)
                        {
                            c = DeathColor;
                        }
                        else if (quadrant < deathFields + coinFields)
                        {
                            // Muenze in der Viertelmitte
                            float coinAngle = (quadrant * 90f + 45f) * Mathf.Deg2Rad;
                            // The coin sits on the quarter's middle angle at 0.55 of the radius,
                            // about 34.7 pixels out: gold within 9 pixels, a dark-gold ring to
                            // 11.5.
                            float cx = Mathf.Cos(coinAngle) * outer * 0.55f;
                            float cy = Mathf.Sin(coinAngle) * outer * 0.55f;
                            float cdx = dx - cx;
                            float cdy = dy - cy;
                            float coinDist = Mathf.Sqrt(cdx * cdx + cdy * cdy);
                            c = coinDist < 9f ? Gold : (coinDist < 11.5f ? GoldDark : CoinColor);
                        }
                        else
                        {
                            // Neutral quarters alternate color by parity, so neighbouring neutral
                            // quarters differ.
                            c = (quadrant % 2 == 0) ? NeutralColorA : NeutralColorB;
                        }
                    }
                    pixels[y * Size + x] = c;
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            // 128 / 1.8 pixels per unit makes the drawn wheel 1.8 units wide, the same as a custom
            // one.
            var sprite = Sprite.Create(tex, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f), Size / (WheelRadius * 2f));
            sprite.name = "LuckyWheel_" + key;
            wheelSprites[key] = sprite;
            return sprite;
        }

        /// <summary>Zeiger oben am Rad: kleines Dreieck, Spitze nach unten</summary>
        internal static Sprite PointerSprite
        {
            get
            {
                if (pointerSprite != null)
                {
                    return pointerSprite;
                }
                // eigene Grafik: pointer.png, Spitze unten, Mittelpunkt der unteren Kante
                Texture2D custom = LoadCustom("pointer.png");
                if (custom != null)
                {
                    // 0.4 units wide, pivot at bottom middle where the tip of a custom pointer
                    // should be.
                    pointerSprite = FullSprite(custom, new Vector2(0.5f, 0f), 0.4f, "LuckyWheelPointer");
                    return pointerSprite;
                }
                var tex = NewTexture(32, 32);
                var pixels = new Color[32 * 32];
                for (int y = 0; y < 32; y++)
                {
                    // y = 0 unten; Breite wächst nach oben hin an
                    float half = (y / 31f) * 16f;
                    // Half width runs from 0 at the tip (y = 0) to 16 at y = 31, so the rows form
                    // a triangle pointing down.
                    for (int x = 0; x < 32; x++)
                    {
                        float off = Mathf.Abs(x - 15.5f);
                        if (off > half)
                        {
                            pixels[y * 32 + x] = Color.clear;
                        }
                        else
                        {
                            // Pixels within 2.5 of the slanted sides and the top three rows form
                            // the dark outline, the rest is white.
                            pixels[y * 32 + x] = (off > half - 2.5f || y > 28) ? LineColor : Color.white;
                        }
                    }
                }
                tex.SetPixels(pixels);
                tex.Apply();
                // Pivot unten Mitte, an der Spitze
                pointerSprite = Sprite.Create(tex, new Rect(0f, 0f, 32, 32), new Vector2(0.5f, 0f), 80f);
                pointerSprite.name = "LuckyWheelPointer";
                return pointerSprite;
            }
        }

        /// <summary>
        /// Erzeugter Block: violetter Farbverlauf, goldener Rand mit abgerundeten Ecken
        /// und eine Reihe von Zierkreisen in der Mitte. Je breiter der Block, desto mehr
        /// Zierkreise; ihre Größe hängt nur von der Höhe ab.
        /// </summary>
        internal static Sprite GetBlockSprite(float width, float height)
        {
            // auf ganze Pixel geklemmt; 1 Pixel = 1/64 Einheit
            int pw = Mathf.Clamp(Mathf.RoundToInt(width * 64f), 16, 512);
            // Example: width 2, height 1 give 128 × 64 pixels and key 128064; ph stays below 1000,
            // so each size has its own key.
            int ph = Mathf.Clamp(Mathf.RoundToInt(height * 64f), 16, 512);
            int key = pw * 1000 + ph;
            Sprite cached;
            if (blockSprites.TryGetValue(key, out cached) && cached != null)
            {
                return cached;
            }

            var violetLight = new Color(0.47f, 0.24f, 0.72f);
            var violetDark = new Color(0.26f, 0.12f, 0.45f);
            var cream = new Color(1f, 0.97f, 0.85f);

            var tex = NewTexture(pw, ph);
            var pixels = new Color[pw * ph];

            // For 128 × 64: gold rim about 7 pixels, corner radius 12 after the cap, circle radius
            // about 10.9, cells round(128 / 45.7) = 3, each about 42.7 wide.
            float gold = Mathf.Max(3f, ph * 0.11f);   // Breite des goldenen Rands
            float corner = Mathf.Min(ph * 0.22f, 12f); // abgerundete Ecken
            float inset = ph * 0.17f;                  // Radius der Zierkreise
            // mehr Zierstücke, je breiter der Block gezogen wird – das Muster bleibt gleich groß
            int cells = Mathf.Max(2, Mathf.RoundToInt(pw / (inset * 4.2f)));
            float cell = pw / (float)cells;
            float midY = (ph - 1f) / 2f;

            for (int y = 0; y < ph; y++)
            {
                for (int x = 0; x < pw; x++)
                {
                    // Abstand zu den Ecken, von denen nur die abgerundeten zählen
                    float cx = Mathf.Max(corner - x, x - (pw - 1 - corner), 0f);
                    // cx and cy are nonzero only in the corner-wide bands at the left/right and
                    // bottom/top edges; only where both are nonzero can cornerDist exceed corner
                    // and cut the pixel away.
                    float cy = Mathf.Max(corner - y, y - (ph - 1 - corner), 0f);
                    float cornerDist = Mathf.Sqrt(cx * cx + cy * cy);

                    Color c;
                    if (cornerDist > corner)
                    {
                        c = Color.clear; // ausgeschnittene Ecke
                    }
                    else
                    {
                        float edge = Mathf.Min(Mathf.Min(x, pw - 1 - x), Mathf.Min(y, ph - 1 - y));
                        // In the corner bands the rim follows the arc; elsewhere it is the
                        // distance to the nearest edge. Where only one of cx and cy is nonzero
                        // both give the same value, so the rim has no seam.
                        float rimDist = (cx > 0f || cy > 0f) ? corner - cornerDist : edge;
                        if (rimDist < 2f)
                        {
                            c = LineColor; // dünner, scharfer Rahmen
                        }
                        else if (rimDist < gold)
                        {
                            c = (rimDist < gold - 1.5f) ? Gold : GoldDark; // goldener Rand
                        }
                        else
                        {
                            // Farbverlauf von dunklem Violett (unten) nach hellerem Violett (oben)
                            c = Color.Lerp(violetDark, violetLight, y / (float)(ph - 1));
                            // Zierkreise: abwechselnd golden und hell, mit dunklem Rand
                            int zone = Mathf.Clamp((int)(x / cell), 0, cells - 1);
                            // Clamp keeps the last pixels in the last cell when rounding leaves a
                            // remainder; ph is at least 16, so the gradient above never divides by
                            // zero.
                            float segCx = (zone + 0.5f) * cell;
                            float d = Mathf.Sqrt((x - segCx) * (x - segCx) + (y - midY) * (y - midY));
                            if (d < inset)
                            {
                                // The rim branches come first, so circles never paint over the
                                // frame.
                                c = (d > inset - 1.5f) ? LineColor : ((zone % 2 == 0) ? Gold : cream);
                            }
                        }
                    }
                    pixels[y * pw + x] = c;
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();

            // 'width' Einheiten breit
            var sprite = Sprite.Create(tex, new Rect(0f, 0f, pw, ph), new Vector2(0.5f, 0.5f), pw / width);
            sprite.name = "LuckyWheelBlock_" + key;
            blockSprites[key] = sprite;
            return sprite;
        }

        private static readonly Dictionary<int, Sprite> blockSprites = new Dictionary<int, Sprite>();
        private static Texture2D customBlock;
        /// <summary>
        /// Set on the first call, so block.png and block.txt are looked for once and a missing
        /// block.png stays missing.
        /// </summary>
        private static bool customBlockChecked;
        /// <summary>
        /// Body as fractions of the image, x to the right and y upward; the default is the whole
        /// image.
        /// </summary>
        private static Rect customBlockBody = new Rect(0f, 0f, 1f, 1f);
        /// <summary>
        /// NaN until block.txt sets wheel_x.
        /// </summary>
        private static float customWheelX = float.NaN;

        /// <summary>eigene Block-Grafik block.png, mit dem Körper-Bereich aus block.txt</summary>
        internal static bool TryGetCustomBlock(out Texture2D tex, out Rect body)
        {
            if (!customBlockChecked)
            {
                customBlockChecked = true;
                customBlock = LoadCustom("block.png");
                if (customBlock != null)
                {
                    // block.txt is read only when block.png loaded; without it the whole image is
                    // the body.
                    customBlockBody = ReadBody(FindFile("block.txt"));
                }
            }
            tex = customBlock;
            body = customBlockBody;
            return customBlock != null;
        }

        /// <summary>
        /// Wie weit die Rad-Position (wheel_x) rechts von der Mitte des Block-Körpers liegt,
        /// geteilt durch dessen Breite. Ohne eigene Grafik oder ohne wheel_x: 0.
        /// </summary>
        internal static float WheelOffsetFraction
        {
            get
            {
                Rect body;
                Texture2D tex;
                if (!TryGetCustomBlock(out tex, out body) || float.IsNaN(customWheelX))
                {
                    return 0f;
                }
                // Example: body from 0.1 to 0.9 and wheel_x 0.7 give (0.7 - 0.5) / 0.8 = 0.25.
                return (customWheelX - body.center.x) / body.width;
            }
        }

        /// <summary>Anteil der Sprite-Größe, den der deckende Teil des Rad-Bildes entlang
        /// der Mittellinien füllt, zwischen 0,3 und 1.</summary>
        internal static float RimFraction(Sprite sprite)
        {
            if (sprite == null)
            {
                return 1f;
            }
            float cached;
            if (rimFractions.TryGetValue(sprite, out cached))
            {
                return cached;
            }
            float frac = 1f;
            try
            {
                Texture2D tex = sprite.texture;
                // GetPixels32 reads the whole texture, which matches every sprite built here since
                // each covers its full texture; a texture that can't be read throws and frac stays
                // 1.
                Color32[] pixels = tex.GetPixels32();
                int w = tex.width;
                int h = tex.height;
                int cx = w / 2;
                int cy = h / 2;
                int left = 0;
                int right = w - 1;
                int top = 0;
                int bottom = h - 1;
                // von den Rändern her bis zum ersten deckenden Pixel (entlang der Mittellinien)
                while (left < cx && pixels[cy * w + left].a < 128)
                {
                    left++;
                }
                while (right > cx && pixels[cy * w + right].a < 128)
                {
                    right--;
                }
                while (top < cy && pixels[top * w + cx].a < 128)
                {
                    top++;
                }
                while (bottom > cy && pixels[bottom * w + cx].a < 128)
                {
                    bottom--;
                }
                // Each scan stops at the first pixel with alpha 128 or more, or at the center, so
                // a fully transparent line still ends with a width of one pixel.
                float fx = (right - left + 1) / (float)w;
                float fy = (bottom - top + 1) / (float)h;
                // For the drawn 128-pixel wheel the scans stop at 1 and 126, giving 126 / 128 ≈
                // 0.98 on both axes; the 0.3 floor catches mostly transparent center lines.
                frac = Mathf.Clamp((fx + fy) / 2f, 0.3f, 1f);
            }
            catch (Exception e)
            {
                Plugin.LogVerbose("[Grafik] Rand des Rads nicht messbar (" + e.Message + "), nehme volle Bildgröße");
            }
            // Cached per sprite even after a failure, so each sprite is measured once.
            rimFractions[sprite] = frac;
            Plugin.LogVerbose(string.Format("[Grafik] '{0}': sichtbarer Rand bei {1:P0} der Bildgröße", sprite.name, frac));
            return frac;
        }

        private static readonly Dictionary<Sprite, float> rimFractions = new Dictionary<Sprite, float>();

        /// <summary>block.txt: Block-Körper als Anteile am Bild, eine Zeile 'schlüssel=wert' je Wert</summary>
        private static Rect ReadBody(string path)
        {
            float left = 0f;
            float right = 1f;
            float top = 1f;
            float bottom = 0f;
            try
            {
                if (path !=null && File.Exists(path))
                {
                    foreach (string raw in File.ReadAllLines(path))
                    {
                        // Lines starting with '#' or without '=' are skipped, as are values that
                        // don't parse and unknown keys.
                        string line = raw.Trim();
                        int eq = line.IndexOf('=');
                        if (line.StartsWith("#") || eq < 0)
                        {
                            continue;
                        }
                        string key = line.Substring(0, eq).Trim();
                        float value;
                        // Invariant culture needs a dot as decimal point, e.g. body_left=0.1,
                        // whatever the system locale.
                        if (!float.TryParse(line.Substring(eq + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                        {
                            continue;
                        }
                        switch (key)
                        {
                            case "body_left": left = value; break;
                            case "body_right": right = value; break;
                            case "body_top": top = value; break;
                            case "body_bottom": bottom = value; break;
                            // wheel_x goes straight into the static field, not into the returned
                            // Rect.
                            case "wheel_x": customWheelX = value; break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Grafik] block.txt nicht lesbar: " + e.Message);
            }
            // A body narrower or lower than 0.01, including swapped edges, falls back to the whole
            // image.
            if (right - left < 0.01f || top - bottom < 0.01f)
            {
                return new Rect(0f, 0f, 1f, 1f); // nichts Sinnvolles: ganzes Bild
            }
            // MinMaxRect takes bottom before top because y grows upward: left 0.1, bottom 0.2,
            // right 0.9, top 0.8 give x 0.1, y 0.2, width 0.8, height 0.6.
            return Rect.MinMaxRect(left, bottom, right, top);
        }

        /// <summary>Weißer Einzelpixel, Pivot unten Mitte</summary>
        internal static Sprite PixelSprite
        {
            get
            {
                if (pixelSprite == null)
                {
                    var tex = NewTexture(1, 1);
                    tex.SetPixel(0, 0, Color.white);
                    tex.Apply();
                    // One pixel per unit makes the sprite one unit square, so a transform's scale
                    // is its size in units; the bottom-middle pivot makes it grow upward from its
                    // position.
                    pixelSprite = Sprite.Create(tex, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0f), 1f);
                    pixelSprite.name = "LuckyWheelPixel";
                }
                return pixelSprite;
            }
        }

        /// <summary>
        /// Muenze: eigene coin.png oder eine erzeugte goldene Muenze.
        /// </summary>
        internal static Sprite CoinSprite
        {
            get
            {
                if (coinSprite != null)
                {
                    return coinSprite;
                }
                // eigene Muenzgrafik coin.png, 0,5 Einheiten breit, Mittelpunkt in der Bildmitte
                Texture2D custom = LoadCustom("coin.png");
                if (custom != null)
                {
                    // 0.5 units wide, the same size as the drawn coin.
                    coinSprite = FullSprite(custom, new Vector2(0.5f, 0.5f), 0.5f, "LuckyWheelCoin");
                    return coinSprite;
                }
                var tex = NewTexture(48, 48);
                var pixels = new Color[48 * 48];
                const float center = 23.5f;
                for (int y = 0; y < 48; y++)
                {
                    for (int x = 0; x < 48; x++)
                    {
                        float d = Mathf.Sqrt((x - center) * (x - center) + (y - center) * (y - center));
                        Color c;
                        // Radius bands from outside in: transparent beyond 23, dark outline to 20,
                        // gold to 13, dark gold in the middle.
                        if (d > 23f)
                        {
                            c = Color.clear;
                        }
                        else if (d > 20f)
                        {
                            c = LineColor;
                        }
                        else if (d > 13f)
                        {
                            c = Gold;
                        }
                        else
                        {
                            c = GoldDark;
                        }
                        pixels[y * 48 + x] = c;
                    }
                }
                tex.SetPixels(pixels);
                tex.Apply();
                // rund, 48 Pixel, 0,5 Einheiten breit
                coinSprite = Sprite.Create(tex, new Rect(0f, 0f, 48, 48), new Vector2(0.5f, 0.5f), 96f);
                coinSprite.name = "LuckyWheelCoin";
                return coinSprite;
            }
        }
    }
}
