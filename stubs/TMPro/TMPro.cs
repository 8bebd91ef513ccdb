// Stand-in for TextMesh Pro's text components (Il2CppTMPro): hold their text and colour, draw nothing.
using UnityEngine;

namespace Il2CppTMPro
{
    public class TMP_Text : MonoBehaviour
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
    }

    public class TextMeshPro : TMP_Text
    {
    }
}
