// Stand-in for S1API's NPC appearance wrapper (S1API.Entities.Appearances): keeps the avatar fields and layers set on it.
using System.Collections.Generic;
using UnityEngine;

namespace S1API.Entities.Appearances
{
    public sealed class NPCAppearance
    {
        // Field name -> value (float, Color or asset path).
        public readonly Dictionary<string, object> Fields = new Dictionary<string, object>();
        // Layer slot -> (asset path, tint).
        public readonly Dictionary<string, (string Path, Color Color)> Layers = new Dictionary<string, (string, Color)>();

        public NPCAppearance Set<T>(object value) where T : CustomizationFields.Field
        {
            Fields[typeof(T).Name] = value;
            return this;
        }

        public NPCAppearance WithFaceLayer<T>(string path, Color color) where T : FaceLayerFields.Layer
        {
            Layers["Face." + typeof(T).Name] = (path, color);
            return this;
        }

        public NPCAppearance WithBodyLayer<T>(string path, Color color) where T : BodyLayerFields.Layer
        {
            Layers["Body." + typeof(T).Name] = (path, color);
            return this;
        }
    }

    public static class CustomizationFields
    {
        public abstract class Field { }
        public sealed class Gender : Field { }
        public sealed class Height : Field { }
        public sealed class Weight : Field { }
        public sealed class SkinColor : Field { }
        public sealed class EyeBallTint : Field { }
        public sealed class HairStyle : Field { }
        public sealed class HairColor : Field { }
        public sealed class EyebrowRestingAngle : Field { }
        public sealed class EyebrowRestingHeight : Field { }
        public sealed class EyebrowThickness : Field { }
    }

    public static class FaceLayerFields
    {
        public abstract class Layer { }
        public sealed class Face : Layer { }
    }

    public static class BodyLayerFields
    {
        public abstract class Layer { }
        public sealed class Pants : Layer { }
        public sealed class Shirts : Layer { }
    }
}
