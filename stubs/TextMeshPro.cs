// Stand-in for TextMeshPro (TMPro) and the uGUI Graphic it builds on: the text component that the
// lobby badges and the server list use, holding what is set on it.
using UnityEngine;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public bool maskable { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }
}
namespace TMPro
{
    public enum TextOverflowModes { Overflow, Ellipsis }
    public enum TextAlignmentOptions { Left = 513, Center = 514 }
    public sealed class TMP_FontAsset : ScriptableObject { }
    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public bool richText { get; set; } = true;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public TextAlignmentOptions alignment { get; set; }
    }
}
