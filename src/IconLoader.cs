using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using UnityEngine;
using Il2CppInterop.Runtime;

namespace PSYCHOPATH
{
    /// <summary>
    /// Resolves image assets so the mod is self-contained:
    ///   1) load an embedded PNG by file name (embedded into the DLL as PSYCHOPATH.assets.&lt;name&gt;);
    ///   2) load a PNG from disk;
    ///   3) save a texture to a PNG on disk.
    /// </summary>
    internal static class IconLoader
    {
        /// <summary>
        /// Keyed by the exact file name. Failed loads are not cached, so a missing resource is
        /// looked up again on every call.
        /// </summary>
        private static readonly Dictionary<string, Sprite> _cache = new Dictionary<string, Sprite>();

        /// <summary>
        /// Decode an embedded PNG (EmbeddedResource in this assembly) into a usable Sprite. Cached per
        /// file name.
        /// </summary>
        public static Sprite Load(string fileName)
        {
            try
            {
                if (string.IsNullOrEmpty(fileName)) return null;
                Sprite cachedSprite;
                // The Unity null check catches a cached sprite that has been destroyed; it is then
                // reloaded and overwritten.
                if (_cache.TryGetValue(fileName, out cachedSprite) && cachedSprite != null) return cachedSprite;
                var asm = typeof(IconLoader).Assembly;
                byte[] bytes;
                // resource is embedded as  assets/<fileName>
                using (var s = asm.GetManifestResourceStream("PSYCHOPATH.assets." + fileName))
                {
                    if (s == null)
                    {
                        PPLog.Warn("IconLoader: embedded resource not found: " + fileName);
                        return null;
                    }
                    using (var ms = new MemoryStream())
                    {
                        s.CopyTo(ms);
                        bytes = ms.ToArray();
                    }
                }
                // 2x2 is a placeholder: LoadImage resizes the texture to the PNG's size. No
                // mipmaps.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(tex, bytes))
                {
                    PPLog.Warn("IconLoader: LoadImage failed for " + fileName);
                    UnityEngine.Object.Destroy(tex);
                    return null;
                }
                // DontUnloadUnusedAsset keeps the texture and sprite through unused-asset unloads,
                // so cached sprites stay valid. Nothing here ever destroys them.
                tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
                var sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
                _cache[fileName] = sprite;
                PPLog.Debug("IconLoader loaded '" + fileName + "' (" + tex.width + "x" + tex.height + ").");
                return sprite;
            }
            catch (Exception ex)
            {
                PPLog.Warn("IconLoader.Load " + fileName + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>Load a PNG from disk by full path into a Sprite.
        /// Returns null if the file is missing or can't decode.</summary>
        public static Sprite LoadFromFile(string fullPath)
        {
            try
            {
                // Not cached: every call makes a new texture and sprite.
                if (string.IsNullOrEmpty(fullPath) || !File.Exists(fullPath)) return null;
                byte[] bytes = File.ReadAllBytes(fullPath);
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(tex, bytes)) { UnityEngine.Object.Destroy(tex); return null; }
                tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
                var sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return sprite;
            }
            catch (Exception ex)
            {
                PPLog.Debug("IconLoader.LoadFromFile: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Save a Texture2D to a PNG on disk, creating the directory if needed. The texture is first
        /// copied into a CPU-readable texture (see <see cref="MakeReadable"/>) so it can be encoded.
        /// </summary>
        public static void SaveTexture(Texture2D tex, string fullPath)
        {
            try
            {
                if (tex == null || string.IsNullOrEmpty(fullPath))
                {
                    PPLog.Warn("SaveTexture: null tex/path.");
                    return;
                }
                // Ensure directory exists.
                string dir = System.IO.Path.GetDirectoryName(fullPath);
                if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                    System.IO.Directory.CreateDirectory(dir);

                Texture2D readTex = MakeReadable(tex);                         // GPU → readable copy
                // If the readable copy fails, the original texture is encoded directly.
                Texture2D outTex = (readTex != null) ? readTex : tex;
                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte> pngBytes
                    = ImageConversion.EncodeToPNG(outTex);
                // free the readable copy immediately
                try { if (readTex != null) UnityEngine.Object.Destroy(readTex); } catch { }

                if (pngBytes == null)
                {
                    PPLog.Warn("SaveTexture: EncodeToPNG returned null.");
                    return;
                }

                // copy the encoded PNG bytes into a managed byte[] for File.WriteAllBytes
                byte[] managedBytes = new byte[pngBytes.Length];
                for (int i = 0; i < pngBytes.Length; i++) managedBytes[i] = pngBytes[i];

                // Any existing file at this path is overwritten.
                System.IO.File.WriteAllBytes(fullPath, managedBytes);
                PPLog.Debug("Saved mugshot PNG -> " + fullPath + " (" + managedBytes.Length + " bytes).");
            }
            catch (Exception ex)
            {
                PPLog.Warn("SaveTexture: " + ex.Message);
            }
        }

        /// <summary>
        /// Copy a texture into a FRESH readable Texture2D by blitting it to a temporary RenderTexture and
        /// reading the pixels back.
        /// </summary>
        private static Texture2D MakeReadable(Texture2D src)
        {
            try
            {
                RenderTexture rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(src, rt);
                // ReadPixels reads from RenderTexture.active, so rt is made active for the read
                // and the previous target is put back afterwards.
                RenderTexture previous = RenderTexture.active;
                RenderTexture.active = rt;
                Texture2D readable = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false);
                readable.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);
                readable.Apply();
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(rt);
                return readable;
            }
            catch (Exception ex)
            {
                PPLog.Debug("MakeReadable: " + ex.Message);
                return null;
            }
        }
    }

    /// <summary>Converts a managed <see cref="Action"/> into an Il2Cpp
    /// <see cref="UnityEngine.Events.UnityAction"/> for use with UnityEvent.AddListener.</summary>
    internal static class Il2CppDelegate
    {
        public static UnityEngine.Events.UnityAction ToUnityAction(Action a)
            => DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(a);
    }

}
