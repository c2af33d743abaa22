// Stand-in for TextMesh Pro: text labels and input fields that hold their text and settings; the
// input field calls its listeners when its text is set or its edit ends. Nothing is drawn.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, MidlineLeft, Midline, MidlineRight, BottomLeft, Bottom, BottomRight }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }
    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4 }

    public class TMP_FontAsset : Object
    {
        public Material material { get; set; }
        public Texture2D atlasTexture { get; set; }
        /// <summary>The characters the font holds; null holds every character.</summary>
        public string characters;
        /// <summary>
        /// Both flags are ignored, so no fallback font is searched and no glyph is added; TextMesh
        /// Pro checks its character table and can search fallbacks or add the glyph to a dynamic
        /// font.
        /// </summary>
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) => characters == null || characters.IndexOf(character) >= 0;
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public bool richText { get; set; } = true;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        /// <summary>One line of the font's size per line of text.</summary>
        public float preferredHeight => fontSize * (1 + text.Split('\n').Length - 1);
        /// <summary>
        /// Does nothing here, while TextMesh Pro regenerates the text mesh.
        /// </summary>
        public void ForceMeshUpdate() { }
    }

    public class TextMeshProUGUI : TMP_Text
    {
        public Color32 outlineColor { get; set; }
        public float outlineWidth { get; set; }
        /// <summary>
        /// Width is estimated at half the font size per character (4 characters at size 36 give
        /// 72), whereas TextMesh Pro measures the laid-out glyphs.
        /// </summary>
        public Bounds textBounds => new Bounds(Vector3.zero, new Vector3(fontSize * 0.5f * text.Length, preferredHeight, 0));
    }

    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        private string current = "";
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public string text { get => current; set { string v = value ?? ""; if (v == current) return; current = v; onValueChanged.Invoke(v); } }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public RectTransform textViewport { get; set; }
        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        public Color caretColor { get; set; }
        public Color selectionColor { get; set; }
        public bool isFocused { get; private set; }
        public bool customCaretColor { get; set; }
        public bool onFocusSelectAll { get; set; } = true;
        public bool restoreOriginalTextOnEscape { get; set; } = true;
        public bool richText { get; set; } = true;
        public bool wasCanceled { get; private set; }
        public void DeactivateInputField(bool clearSelection) { DeactivateInputField(); }
        public void SetTextWithoutNotify(string value) { current = value ?? ""; }
        public void ActivateInputField() { isFocused = true; }
        public void DeactivateInputField() { if (!isFocused) return; isFocused = false; onEndEdit.Invoke(current); }
    }
}
