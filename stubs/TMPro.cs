// Stand-in for TextMeshPro's UI text: a text component that holds its text and style.
using System;
using UnityEngine;

namespace TMPro
{
    /// <summary>
    /// Enums and a text component that only store text and style; unlike TextMeshPro, nothing is
    /// laid out or drawn.
    /// </summary>
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow }
    public enum TextAlignmentOptions { TopLeft, BottomLeft, MidlineLeft }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1 }

    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text { get; set; }
        public Color color { get; set; } = Color.white;
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool richText { get; set; } = true;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool enableAutoSizing { get; set; }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform { get { return transform as RectTransform; } }
        /// <summary>The nearest canvas this text is drawn on.</summary>
        public Canvas canvas { get { return GetComponentInParent<Canvas>(); } }
    }
}
