// Stand-in for Unity's textures (Texture2D, RenderTexture, Graphics.Blit): pixels kept as Color arrays
// on the CPU; only the members the scripts and the tests call.
using System;

namespace UnityEngine
{
    public enum TextureFormat { RGBAFloat }
    public enum RenderTextureFormat { ARGBFloat }

    public class Texture
    {
        public int width, height;
        internal Color[] m_Pixels;

        protected Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            m_Pixels = new Color[width * height];
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : base(width, height) { }
        public Color[] GetPixels() => (Color[])m_Pixels.Clone();
        public void SetPixels(Color[] colors) { Array.Copy(colors, m_Pixels, m_Pixels.Length); }
        /// <summary>
        /// Apply does nothing in this stub, since SetPixels already writes the only copy of the
        /// pixels, while Unity's Apply uploads the CPU-side pixels to the GPU.
        /// </summary>
        public void Apply() { }

        // Copies the rect of RenderTexture.active to (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var src = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
            {
                Array.Copy(src.m_Pixels, (int)source.x + (y + (int)source.y) * src.width, m_Pixels, destX + (y + destY) * width, (int)source.width);
            }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        public bool enableRandomWrite;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : base(width, height) { }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { Array.Copy(source.m_Pixels, dest.m_Pixels, dest.m_Pixels.Length); }
    }
}
