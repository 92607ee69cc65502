// Stand-in for the Unity engine's 2D graphics and physics shapes (UnityEngine.CoreModule,
// ImageConversionModule, Physics2DModule): textures held as pixels, PNG decoding handed on to
// StbImageSharp, sprites, sprite renderers and 2D colliders with their world boxes. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteDrawMode { Simple, Sliced, Tiled }

    public class Material : Object { }

    /// <summary>Pixels in rows, row 0 at the bottom.</summary>
    public class Texture2D : Object
    {
        Color[] pixels;
        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        /// <summary>
        /// format and mipChain are ignored: every texture holds one level of Color pixels. Unity
        /// allocates the texture in the given format and can add a mip chain.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) => Resize(width, height);

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color[w * h];
        }

        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        public void SetPixels(Color[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels: wrong number of pixels");
            colors.CopyTo(pixels, 0);
        }
        public Color32[] GetPixels32() => pixels.Select(c => (Color32)c).ToArray();
        /// <summary>
        /// Does nothing here, since pixels live only in the array. Unity's Apply uploads them to
        /// the GPU.
        /// </summary>
        public void Apply() { }
    }

    /// <summary>
    /// LoadImage is a plain static method here. Unity declares it as an extension method, so
    /// tex.LoadImage(data) also compiles there.
    /// </summary>
    public static class ImageConversion
    {
        /// <summary>Decodes a PNG (or another image StbImageSharp reads) into the texture; false for bytes that are no image.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            ImageResult img;
            try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null || img.Width <= 0 || img.Height <= 0) return false;
            tex.Resize(img.Width, img.Height);
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int i = ((img.Height - 1 - y) * img.Width + x) * 4;
                    tex.SetPixel(x, y, new Color32(img.Data[i], img.Data[i + 1], img.Data[i + 2], img.Data[i + 3]));
                }
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>In pixels from the rect's bottom left corner.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        /// <summary>In units, around the pivot.</summary>
        public Bounds bounds => new Bounds((rect.size / 2f - pivot) / pixelsPerUnit, rect.size / pixelsPerUnit);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite
        {
            texture = texture,
            rect = rect,
            pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
            pixelsPerUnit = pixelsPerUnit
        };
    }

    public class SpriteRenderer : Component
    {
        static readonly List<string> sortingLayers = new List<string> { "Default" };
        Vector2 slicedSize;

        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public SpriteDrawMode drawMode { get; set; }
        public Material sharedMaterial { get; set; }
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }

        /// <summary>Sorting layers are numbered in the order their names are first used.</summary>
        public string sortingLayerName
        {
            get => sortingLayerID >= 0 && sortingLayerID < sortingLayers.Count ? sortingLayers[sortingLayerID] : "";
            set
            {
                if (!sortingLayers.Contains(value)) sortingLayers.Add(value);
                sortingLayerID = sortingLayers.IndexOf(value);
            }
        }

        /// <summary>Simple: the sprite's size; Sliced and Tiled: the size set.</summary>
        public Vector2 size
        {
            get => drawMode == SpriteDrawMode.Simple && sprite != null ? (Vector2)sprite.bounds.size : slicedSize;
            set => slicedSize = value;
        }

        /// <summary>The world box of the drawn sprite.</summary>
        public Bounds bounds
        {
            get
            {
                if (sprite == null) return new Bounds(transform.position, Vector3.zero);
                Vector2 s = size, origin = drawMode == SpriteDrawMode.Simple
                    ? (Vector2)sprite.bounds.min
                    : new Vector2(-sprite.pivot.x / sprite.rect.width * s.x, -sprite.pivot.y / sprite.rect.height * s.y);
                return Collider2D.WorldBox(transform, new Vector2[] { origin, origin + s, origin + new Vector2(s.x, 0f), origin + new Vector2(0f, s.y) });
            }
        }
    }

    public abstract class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }
        internal abstract Vector2[] Outline();
        /// <summary>The world box of the shape.</summary>
        public Bounds bounds => WorldBox(transform, Outline().Select(p => p + offset).ToArray());

        internal static Bounds WorldBox(Transform t, Vector2[] local) =>
            Bounds.Around(local.Select(p => t.TransformPoint(p)).ToArray());
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = new Vector2(1f, 1f);
        internal override Vector2[] Outline() => new[] { size / -2f, size / 2f, new Vector2(size.x, -size.y) / 2f, new Vector2(-size.x, size.y) / 2f };
    }

    public class PolygonCollider2D : Collider2D
    {
        Vector2[] shape = { new Vector2(-0.5f, -0.5f), new Vector2(0.5f, -0.5f), new Vector2(0.5f, 0.5f), new Vector2(-0.5f, 0.5f) };
        /// <summary>A copy each way, as the engine gives it.</summary>
        public Vector2[] points { get => (Vector2[])shape.Clone(); set => shape = (Vector2[])value.Clone(); }
        internal override Vector2[] Outline() => points;
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;
        internal override Vector2[] Outline() => new[] { new Vector2(-radius, -radius), new Vector2(radius, radius), new Vector2(radius, -radius), new Vector2(-radius, radius) };
    }
}
