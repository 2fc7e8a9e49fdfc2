// Stand-in for the Unity engine's textures, sprites, fonts and image loader. Not the engine: pixels are
// kept in memory and nothing is drawn; LoadImage decodes PNG and JPEG (with StbImageSharp) only.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Point = 0, Bilinear = 1 }

    public class Texture2D : Object
    {
        private Color32[] m_pixels;

        /// <summary>
        /// Format and mip chain are ignored in this stub, unlike Unity, which builds the texture
        /// with them.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
        }

        public int width { get; private set; }
        public int height { get; private set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            m_pixels = new Color32[w * h];
        }

        /// <summary>Rows run from the bottom of the image up.</summary>
        public Color32[] GetPixels32() => (Color32[])m_pixels.Clone();

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != m_pixels.Length) throw new ArgumentException("SetPixels32 needs width * height colours");
            colors.CopyTo(m_pixels, 0);
        }

        /// <summary>
        /// Empty in this stub; in Unity, Apply uploads the set pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public static class ImageConversion
    {
        /// <summary>Replaces the texture's size and pixels with the PNG or JPEG image; false for anything else.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            bool png = data.Length > 8 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G';
            bool jpeg = data.Length > 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF;
            if (!png && !jpeg) return false;
            ImageResult img;
            try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }

            var px = new Color32[img.Width * img.Height];
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int o = ((img.Height - 1 - y) * img.Width + x) * 4;
                    px[y * img.Width + x] = new Color32(img.Data[o], img.Data[o + 1], img.Data[o + 2], img.Data[o + 3]);
                }
            tex.Resize(img.Width, img.Height);
            tex.SetPixels32(px);
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// Rect, pivot and pixels per unit are ignored in this stub, unlike Unity, which uses them
        /// for the sprite's area and placement.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture };
    }

    public class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font { name = fontname };
    }

    public enum FontStyle { Normal = 0 }
    public enum TextAnchor { UpperLeft = 0, MiddleCenter = 4 }
    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }
    public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }
    public enum RenderMode { ScreenSpaceOverlay = 0 }
}

namespace UnityEngine.AI
{
    public struct NavMeshBuildSettings
    {
        public float agentHeight;
        public float agentRadius;
        public float agentClimb;
    }
}
