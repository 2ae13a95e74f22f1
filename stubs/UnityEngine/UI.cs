// Stand-in for UnityEngine.UI and TextMeshPro: coloured graphics and text whose preferred size follows its lines.
using UnityEngine;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = new(1f, 1f, 1f, 1f);

        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => (RectTransform)transform;
    }

    public sealed class Image : Graphic
    {
    }
}

namespace TMPro
{
    public enum FontStyles
    {
        Normal = 0,
    }

    public enum TextAlignmentOptions
    {
        Center = 514,
    }

    public sealed class TMP_FontAsset : UnityEngine.Object
    {
    }

    /// <summary>
    /// Measures text in pixels: each character is half the font size wide and each line is
    /// 1.25 times the font size high.
    /// </summary>
    public sealed class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        private const float CharacterWidth = 0.5f;
        private const float LineHeight = 1.25f;

        public string text { get; set; } = "";

        public TMP_FontAsset? font { get; set; }

        public Material? fontSharedMaterial { get; set; }

        public float fontSize { get; set; } = 36f;

        public FontStyles fontStyle { get; set; }

        public TextAlignmentOptions alignment { get; set; }

        public bool enableWordWrapping { get; set; } = true;

        public float preferredWidth => Lines.Max(line => line.Length) * fontSize * CharacterWidth;

        public float preferredHeight => Lines.Length * fontSize * LineHeight;

        private string[] Lines => text.Split('\n');

        /// <summary>
        /// The preferred sizes are measured when read, so there is no mesh to rebuild.
        /// </summary>
        public void ForceMeshUpdate()
        {
        }
    }
}
