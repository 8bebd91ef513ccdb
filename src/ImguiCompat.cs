using UnityEngine;

namespace PSYCHOPATH
{
    /// <summary>
    /// IMGUI texture blitting helpers: draw a Texture2D into a rect, stretched or
    /// aspect-aware, through a GUIStyle background during repaint.
    /// </summary>
    internal static class ImguiCompat
    {
        private static GUIStyle _style;

        /// <summary>Opaque, full-rect Texture2D blit (stretch-to-fill — used for backgrounds).</summary>
        internal static void DrawTexture(Rect position, Texture2D image)
        {
            Blit(position, image);
        }

        /// <summary>Aspect-aware blit. ScaleToFit fits inside `position` (centered); anything else fills + crops (centered).</summary>
        internal static void DrawTexture(Rect position, Texture2D image, ScaleMode scaleMode)
        {
            // The group clips the fill mode's overflow to position; inside it the rect is relative.
            GUI.BeginGroup(position);
            Blit(Fit(new Rect(0f, 0f, position.width, position.height), image, scaleMode), image);
            GUI.EndGroup();
        }

        private static Rect Fit(Rect position, Texture2D image, ScaleMode scaleMode)
        {
            // A null image, stretch mode, or a zero-size texture returns the rect unchanged, which
            // avoids dividing by zero.
            if (image == null || scaleMode == ScaleMode.StretchToFill) return position;
            float iw = image.width;
            float ih = image.height;
            if (iw <= 0 || ih <= 0) return position;

            // The minimum scale fits the whole image; the maximum covers the rect and centres the
            // overflow. For a 200x100 image in a 100x100 rect, fit gives 100x50 at y+25, and fill
            // gives 200x100 at x-50.
            float s = scaleMode == ScaleMode.ScaleToFit
                ? Mathf.Min(position.width / iw, position.height / ih)
                : Mathf.Max(position.width / iw, position.height / ih);
            float w = iw * s;
            float h = ih * s;
            return new Rect(
                position.x + (position.width - w) * 0.5f,
                position.y + (position.height - h) * 0.5f,
                w,
                h);
        }

        private static void Blit(Rect position, Texture2D image)
        {
            if (image == null) return;
            // Draw only during repaint.
            Event current = Event.current;
            if (current == null) return;
            // GUIStyle.Draw only renders in Repaint; layout and input passes skip it.
            if (current.type != EventType.Repaint) return;

            if (_style == null) _style = new GUIStyle();
            _style.normal.background = image;
            Color prev = GUI.backgroundColor;
            // The previous colour is restored so later GUI calls keep their own tint.
            GUI.backgroundColor = Color.white;   // no tint — crisp PNG color
            _style.Draw(position, false, false, false, false);
            GUI.backgroundColor = prev;
        }
    }
}
