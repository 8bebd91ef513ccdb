// Stand-in for UnityEngine's rendering objects (renderers, materials, shaders, textures, sprites, animator): they hold their data and draw nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public Material sharedMaterial;
        private bool _instanced;
        // The mesh's own size and centre (local space); bounds follow the transform.
        public Vector3 localBoundsSize = Vector3.one;
        public Vector3 localBoundsCenter;

        public Material material
        {
            get
            {
                if (!_instanced && sharedMaterial != null)
                {
                    sharedMaterial = new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" };
                    _instanced = true;
                }
                return sharedMaterial;
            }
            set { sharedMaterial = value; _instanced = true; }
        }

        public Bounds bounds
        {
            get
            {
                var t = transform;
                Vector3 s = t.lossyScale, e = Vector3.Scale(s, localBoundsSize) * 0.5f;
                Quaternion q = t.rotation;
                Vector3 ax = q * new Vector3(e.x, 0, 0), ay = q * new Vector3(0, e.y, 0), az = q * new Vector3(0, 0, e.z);
                var ext = new Vector3(Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x), Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y), Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
                return new Bounds(t.TransformPoint(localBoundsCenter), ext * 2f);
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> _byName = new Dictionary<string, Shader>();
        private Shader(string n) { name = n; }
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Any non-empty name gives a shader, created and cached on first request; Unity
            // returns null for a shader it cannot find.
            if (!_byName.TryGetValue(name, out var s) || s == null) _byName[name] = s = new Shader(name);
            return s;
        }
    }

    public class Material : Object
    {
        public Shader shader;
        public int renderQueue = 2000;
        private Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private Dictionary<string, float> _floats = new Dictionary<string, float>();
        private Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        private Dictionary<string, string> _tags = new Dictionary<string, string>();
        private HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; renderQueue = source.renderQueue; name = source.name;
            _colors = new Dictionary<string, Color>(source._colors);
            _floats = new Dictionary<string, float>(source._floats);
            _textures = new Dictionary<string, Texture>(source._textures);
            _tags = new Dictionary<string, string>(source._tags);
            _keywords = new HashSet<string>(source._keywords);
        }

        // The main colour property: URP shaders use _BaseColor, the others _Color.
        private string MainColor => shader != null && shader.name.StartsWith("Universal Render Pipeline") ? "_BaseColor" : "_Color";
        public Color color { get => GetColor(MainColor); set => SetColor(MainColor, value); }

        public void SetColor(string n, Color c) => _colors[n] = c;
        public Color GetColor(string n) => _colors.TryGetValue(n, out var c) ? c : Color.white;
        public void SetFloat(string n, float v) => _floats[n] = v;
        public void SetInt(string n, int v) => _floats[n] = v;
        public void SetOverrideTag(string tag, string val) => _tags[tag] = val;
        public void EnableKeyword(string k) => _keywords.Add(k);
        public void DisableKeyword(string k) => _keywords.Remove(k);
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }

    public class Texture : Object
    {
        internal int _width, _height;
        internal Color32[] _pixels = new Color32[0];
        public virtual int width { get => _width; set => _width = value; }
        public virtual int height { get => _height; set => _height = value; }

        internal void Resize(int w, int h) { _width = w; _height = h; _pixels = new Color32[Math.Max(0, w * h)]; }
    }

    public sealed class Texture2D : Texture
    {
        public TextureFormat format;
        public bool isReadable = true;
        private static Texture2D _white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// mipChain is ignored and pixels are always held as Color32 whatever the format, whereas
        /// Unity allocates mip levels when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.format = format;
            Resize(width, height);
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4) { name = "UnityWhite" };
                    _white.SetPixels32(Array.ConvertAll(new byte[16], _ => new Color32(255, 255, 255, 255)));
                }
                return _white;
            }
        }

        public void SetPixels32(Color32[] px) => _pixels = (Color32[])px.Clone();
        /// <summary>
        /// Does nothing here; Unity uploads pixel changes to the GPU.
        /// </summary>
        public void Apply() { }

        // Copies the active RenderTexture's pixels inside source to (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active;
            // With no active RenderTexture nothing is copied, whereas Unity reads from the screen
            // instead.
            if (rt == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < rt._width && sy < rt._height && dx < _width && dy < _height) _pixels[dy * _width + dx] = rt._pixels[sy * rt._width + sx];
                }
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active;
        public RenderTexture(int width, int height, int depth) { Resize(width, height); }
        /// <summary>
        /// Always a new texture, with format and depth ignored, and ReleaseTemporary destroys it at
        /// once; Unity reuses textures from a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static class Graphics
    {
        // Nearest-sample scaling copy of source into dest.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null) return;
            for (int y = 0; y < dest._height; y++)
                for (int x = 0; x < dest._width; x++)
                {
                    int sx = source._width == 0 ? 0 : x * source._width / dest._width, sy = source._height == 0 ? 0 : y * source._height / dest._height;
                    // Pixels are copied straight across rather than drawn on the GPU with the
                    // source's filtering as Unity does, and a source with no pixels leaves dest
                    // unchanged.
                    if (source._pixels.Length > 0) dest._pixels[y * dest._width + x] = source._pixels[sy * source._width + sx];
                }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector2 pivot;
        public float pixelsPerUnit = 100f;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture != null ? texture.name : "" };
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSig = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // Reads the PNG's size from its IHDR chunk; the texture takes that size (pixel data is not decoded).
        public static bool LoadImage(Texture2D tex, Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte> data) => LoadImage(tex, data, false);
        public static bool LoadImage(Texture2D tex, Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte> data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length < 24) return false;
            for (int i = 0; i < 8; i++) if (data[i] != PngSig[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (w <= 0 || h <= 0) return false;
            // Pixels become a zeroed array of the new size, and JPEG or other non-PNG data is
            // rejected; Unity decodes PNG and JPG pixel data.
            tex.Resize(w, h);
            tex.isReadable = !markNonReadable;
            return true;
        }

        // A real RGBA PNG of the texture's pixels.
        public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte> EncodeToPNG(Texture2D tex)
        {
            if (tex == null) return null;
            int w = tex._width, h = tex._height;
            var raw = new MemoryStream();
            for (int y = h - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < w; x++) { var p = tex._pixels[y * w + x]; raw.WriteByte(p.r); raw.WriteByte(p.g); raw.WriteByte(p.b); raw.WriteByte(p.a); }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) raw.WriteTo(zs);
            var png = new MemoryStream();
            png.Write(PngSig);
            var ihdr = new byte[13];
            WriteBE(ihdr, 0, w); WriteBE(ihdr, 4, h); ihdr[8] = 8; ihdr[9] = 6;
            Chunk(png, "IHDR", ihdr);
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void WriteBE(byte[] b, int o, int v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
        private static void Chunk(Stream s, string type, byte[] data)
        {
            var len = new byte[4]; WriteBE(len, 0, data.Length); s.Write(len);
            var td = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) td[i] = (byte)type[i];
            Array.Copy(data, 0, td, 4, data.Length);
            s.Write(td);
            uint crc = 0xFFFFFFFF;
            foreach (var b in td) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1; }
            var c = new byte[4]; WriteBE(c, 0, (int)~crc); s.Write(c);
        }
    }

    public class Animator : Behaviour { }
}
