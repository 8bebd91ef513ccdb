// Stand-in for the game's graffiti (Il2CppScheduleOne.Graffiti): spray surfaces holding a drawing of strokes, and their manager.
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.Graffiti
{
    public enum ESprayColor : byte { Black = 0, Red = 1, White = 2, Blue = 3, Green = 4, Yellow = 5 }

    public struct UShort2
    {
        public ushort X;
        public ushort Y;
        public UShort2(ushort x, ushort y) { X = x; Y = y; }
    }

    public struct SprayStroke
    {
        public UShort2 Start;
        public UShort2 End;
        public ESprayColor Color;
        public byte StrokeSize;

        public SprayStroke(UShort2 start, UShort2 end, ESprayColor color, byte strokeSize)
        {
            Start = start; End = end; Color = color; StrokeSize = strokeSize;
        }
    }

    public class SerializedGraffitiDrawing : ScriptableObject
    {
        public int Width;
        public int Height;
        public Il2CppSystem.Collections.Generic.List<SprayStroke> Strokes = new Il2CppSystem.Collections.Generic.List<SprayStroke>();

        public void SetStrokes(Il2CppSystem.Collections.Generic.List<SprayStroke> strokes)
        {
            Strokes = new Il2CppSystem.Collections.Generic.List<SprayStroke>(strokes);
        }
    }

    // A paintable surface. Its drawing is Width x Height pixels laid out from BottomLeftPoint along its right (x) and up (y)
    // axes at PixelSize metres a pixel; BottomLeftPoint.forward is the surface normal. Awake registers it with the GraffitiManager.
    public class WorldSpraySurface : NetworkBehaviour
    {
        public Transform BottomLeftPoint;
        public int Width = 200;
        public int Height = 100;
        public float PixelSize = 0.01f;
        public Il2CppSystem.Guid GUID;
        public System.Collections.Generic.List<SprayStroke> Strokes = new System.Collections.Generic.List<SprayStroke>();

        public int DrawingStrokeCount => Strokes.Count;

        public Vector3 CenterPoint
        {
            get
            {
                Transform b = BottomLeftPoint != null ? BottomLeftPoint : transform;
                return b.position + b.right * (Width * PixelSize * 0.5f) + b.up * (Height * PixelSize * 0.5f);
            }
        }

        protected virtual void Awake()
        {
            var gm = NetworkSingleton<GraffitiManager>.Instance;
            if (gm != null && !gm.WorldSpraySurfaces.Contains(this)) gm.WorldSpraySurfaces.Add(this);
        }

        protected virtual void OnDestroy()
        {
            var gm = NetworkSingleton<GraffitiManager>.Instance;
            if (gm != null) gm.WorldSpraySurfaces.Remove(this);
        }

        public void SetGUID(Il2CppSystem.Guid guid) { GUID = guid; }

        // The player's painting: one stroke onto the drawing.
        public void AddStroke(SprayStroke stroke) { Strokes.Add(stroke); }

        public void ClearDrawing() { Strokes.Clear(); }

        public SerializedGraffitiDrawing GetSerializedDrawing()
        {
            var d = ScriptableObject.CreateInstance<SerializedGraffitiDrawing>();
            d.Width = Width;
            d.Height = Height;
            d.Strokes = new Il2CppSystem.Collections.Generic.List<SprayStroke>(Strokes);
            return d;
        }

        // Replaces the drawing with the serialized one (its size too when it has one).
        public void LoadSerializedDrawing(SerializedGraffitiDrawing drawing, bool forceCreateNew)
        {
            if (drawing == null) return;
            if (drawing.Width > 0 && drawing.Height > 0) { Width = drawing.Width; Height = drawing.Height; }
            Strokes = new System.Collections.Generic.List<SprayStroke>(drawing.Strokes);
        }
    }

    public class GraffitiManager : NetworkSingleton<GraffitiManager>
    {
        public Il2CppSystem.Collections.Generic.List<WorldSpraySurface> WorldSpraySurfaces = new Il2CppSystem.Collections.Generic.List<WorldSpraySurface>();

        protected override void Awake()
        {
            base.Awake();
            foreach (var s in FindObjectsOfType<WorldSpraySurface>(true))
                if (!WorldSpraySurfaces.Contains(s)) WorldSpraySurfaces.Add(s);
        }
    }
}
