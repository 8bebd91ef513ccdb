using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace PSYCHOPATH
{
    /// <summary>
    /// Glass and tint visuals for game props.
    ///
    /// Every renderer gets a FRESH <see cref="Material"/> copied from a cached template and is then colored,
    /// so the shared asset material of other objects is never touched.
    ///
    /// The template uses URP/Lit: a transparent surface for glass, an opaque one for flat tint. Without URP/Lit,
    /// glass falls back to the flat tint.
    /// </summary>
    internal static class PropVisuals
    {
        /// <summary>
        /// A probe result is cached even when it is null, so a missing shader is not searched for
        /// again until ResetForSceneReload.
        /// </summary>
        private static Material _glassBase;   // lazily created template
        private static bool _glassProbed;
        private static Material _flatBase;    // tinted-opaque fallback
        private static bool _flatProbed;

        /// <summary>Ghostly glass.</summary>
        public static void ApplyGlass(GameObject go, Color color, float alpha = 0.45f)
        {
            if (go == null) return;
            var baseMat = ResolveGlassBase();
            if (baseMat == null) { ApplyFlat(go, color); return; }
            try
            {
                var renderers = go.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    var r = renderers[i];
                    if (r == null) continue;
                    try
                    {
                        // URP/Lit reads its tint from _BaseColor. The legacy color property is
                        // also set for shaders that use _Color. With the default alpha, the glass
                        // is 45% opaque.
                        r.material = new Material(baseMat);   // per-renderer instance, shared asset untouched
                        r.material.SetColor("_BaseColor", new Color(color.r, color.g, color.b, alpha));
                        try { r.material.color = new Color(color.r, color.g, color.b, alpha); } catch { }
                    }
                    catch { }
                }
            }
            catch (Exception ex) { PPLog.Warn("PropVisuals.ApplyGlass: " + ex.Message); }
        }

        /// <summary>Non-transparent tint, used when no transparent shader is available.</summary>
        public static void ApplyFlat(GameObject go, Color color)
        {
            if (go == null) return;
            var baseMat = ResolveFlatBase();
            try
            {
                var renderers = go.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    var r = renderers[i];
                    if (r == null) continue;
                    try
                    {
                        // Without a template, reading r.material gives the renderer its own
                        // instance in Unity, so the tint still does not reach the shared asset.
                        if (baseMat != null) r.material = new Material(baseMat);
                        var m = r.material;
                        if (m != null) m.color = color;
                    }
                    catch { }
                }
            }
            catch (Exception ex) { PPLog.Warn("PropVisuals.ApplyFlat: " + ex.Message); }
        }

        /// <summary>Transparent URP/Lit glass template, or null.</summary>
        private static Material ResolveGlassBase()
        {
            if (_glassProbed) return _glassBase;
            _glassProbed = true;
            try
            {
                var shader = Shader.Find("Universal Render Pipeline/Lit");
                if (shader == null)
                {
                    // No URP/Lit: glass falls back to the flat tint.
                    PPLog.Warn("PropVisuals: URP/Lit not found — glass falls back to Flat.");
                    return null;
                }

                // These settings are made in code rather than through the material editor, so the
                // surface type, blend modes, depth write and keywords must all be set together.
                // Setting _Surface alone would not make the material transparent.
                var mat = new Material(shader);
                // URP-Lit transparent surface: alpha blending, no depth write, alpha test off.
                try { mat.SetFloat("_Surface", 1f); } catch { }
                try { mat.SetOverrideTag("RenderType", "Transparent"); } catch { }
                try { mat.SetInt("_SrcBlend", 5); } catch { }                    // UnityEngine.Rendering.BlendMode.SrcAlpha
                try { mat.SetInt("_DstBlend", 10); } catch { }                   // BlendMode.OneMinusSrcAlpha
                try { mat.SetInt("_ZWrite", 0); } catch { }
                // 3000 is Unity's Transparent render queue, which draws the glass after opaque
                // geometry.
                mat.renderQueue = 3000;
                try { mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT"); } catch { }
                try { mat.DisableKeyword("_ALPHATEST_ON"); } catch { }
                // Render both faces.
                try { mat.SetFloat("_Cull", 0f); } catch { }                     // CullMode.Off
                try { mat.SetFloat("_Smoothness", 0.5f); } catch { }
                _glassBase = mat;
                PPLog.Debug("PropVisuals: glass material (URP/Lit transparent) created.");
            }
            catch (Exception ex) { PPLog.Warn("PropVisuals.ResolveGlassBase: " + ex.Message); }
            return _glassBase;
        }

        /// <summary>Opaque tinting base: URP/Lit if it exists.</summary>
        private static Material ResolveFlatBase()
        {
            if (_flatProbed) return _flatBase;
            _flatProbed = true;
            try
            {
                var shader = Shader.Find("Universal Render Pipeline/Lit");
                // The flat template uses URP/Lit defaults, so it stays opaque. If the shader is
                // missing, the renderers keep their own materials and are only recolored.
                if (shader != null) _flatBase = new Material(shader);
            }
            catch { }
            return _flatBase;
        }

        /// <summary>Drops cached template materials so they are created again after a scene reload.</summary>
        public static void ResetForSceneReload()
        {
            // The old templates are not destroyed here. Renderer copies made from them keep their
            // own materials.
            _glassBase = null;
            _glassProbed = false;
            _flatBase = null;
            _flatProbed = false;
        }
    }
}
