// Stand-in for Unity (Texture, Texture2D, RenderTexture, Sprite, Font, GL, Graphics, ScreenCapture, render requests):
// written from the game's calls; draws nothing, keeps pixels, and a read of the screen is a blank image.
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 }
    public enum FilterMode { Bilinear = 1 }
    public enum TextureWrapMode { Clamp = 1 }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        static Texture2D white;
        Color32[] pixels;
        public TextureFormat format { get; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; this.format = format;
            // The mipChain argument is ignored, and no mipmaps exist.
            pixels = new Color32[width * height];
        }
        public static Texture2D whiteTexture => white ??= Filled(4, 4, 255, TextureFormat.RGBA32);
        internal static Texture2D Filled(int w, int h, byte v, TextureFormat format)
        {
            var t = new Texture2D(w, h, format, false);
            Array.Fill(t.pixels, new Color32(v, v, v, 255));
            return t;
        }
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, pixels.Length);
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            for (int y = 0; y < (int)source.height && destY + y < height; y++)
                for (int x = 0; x < (int)source.width && destX + x < width; x++)
                    pixels[(destY + y) * width + destX + x] = new Color32(0, 0, 0, 255);
        }
        public byte[] EncodeToPNG() => Png.Encode(width, height, format != TextureFormat.RGB24, pixels);
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Only the size is kept. The depth and format arguments are dropped, while Unity keeps
        /// both on the texture.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; }
        public void Create() { }
        public void Release() { }
    }

    public sealed class Sprite : Object
    {
        Vector2 pivotNormal = new Vector2(.5f, .5f);
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; } = new Rect(0, 0, 100, 100);
        public float pixelsPerUnit { get; private set; } = 100f;
        public Bounds bounds => new Bounds(
            new Vector3((.5f - pivotNormal.x) * rect.width, (.5f - pivotNormal.y) * rect.height, 0f) / pixelsPerUnit,
            new Vector3(rect.width, rect.height, 0f) / pixelsPerUnit);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
            SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default) =>
            new Sprite { texture = texture, rect = rect, pivotNormal = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public class Font : Object { }

    public static class GL
    {
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f) { }
    }

    public static class Graphics
    {
        /// <summary>
        /// Blit copies nothing here, while Unity draws the source, through the material if one is
        /// given, into dest.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat = null) { }
        public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix) { }
    }

    public static class ScreenCapture
    {
        /// <summary>
        /// Unity saves the rendered frame at the end of the frame. This writes a black, alpha-free
        /// PNG of screen size at once.
        /// </summary>
        public static void CaptureScreenshot(string filename) =>
            File.WriteAllBytes(filename, Texture2D.Filled(Screen.width, Screen.height, 0, TextureFormat.RGB24).EncodeToPNG());
    }

    static class Png
    {
        static readonly uint[] crcTable = new uint[256];
        static Png()
        {
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                crcTable[n] = c;
            }
        }

        internal static byte[] Encode(int w, int h, bool alpha, Color32[] px)
        {
            int n = alpha ? 4 : 3, o = 0;
            var raw = new byte[(w * n + 1) * h];
            for (int y = h - 1; y >= 0; y--)
            {
                raw[o++] = 0;
                for (int x = 0; x < w; x++)
                {
                    var c = px[y * w + x];
                    raw[o++] = c.r; raw[o++] = c.g; raw[o++] = c.b;
                    if (alpha) raw[o++] = c.a;
                }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) zs.Write(raw);
            var header = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(header, w);
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), h);
            header[8] = 8; header[9] = (byte)(alpha ? 6 : 2);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var b = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(b, data.Length); s.Write(b);
            var typed = new byte[4 + data.Length];
            Encoding.ASCII.GetBytes(type, typed);
            data.CopyTo(typed, 4);
            s.Write(typed);
            uint crc = 0xFFFFFFFFu;
            foreach (var x in typed) crc = crcTable[(crc ^ x) & 0xFF] ^ (crc >> 8);
            BinaryPrimitives.WriteUInt32BigEndian(b, crc ^ 0xFFFFFFFFu); s.Write(b);
        }
    }
}

namespace UnityEngine.Sprites
{
    public static class DataUtility
    {
        public static Vector4 GetOuterUV(Sprite s)
        {
            var t = s.texture; var r = s.rect;
            return t ? new Vector4(r.xMin / t.width, r.yMin / t.height, r.xMax / t.width, r.yMax / t.height) : new Vector4(0, 0, 1, 1);
        }
    }
}

namespace UnityEngine.Rendering
{
    public abstract class RenderPipeline
    {
        /// <summary>
        /// Unity renders the camera for the request, into its destination texture for a
        /// SingleCameraRequest. Here nothing is drawn.
        /// </summary>
        public static void SubmitRenderRequest<RequestData>(Camera camera, RequestData data) { }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class UniversalRenderPipeline : RenderPipeline
    {
        public class SingleCameraRequest { public RenderTexture destination; }
    }
}
