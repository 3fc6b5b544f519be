// Stands in for the Unity engine: Canvas, RectTransform and UnityEngine.UI (CanvasScaler, Graphic, Image,
// RawImage) keep their layout and look; immediate-mode GUI (GUI, GUIStyle, GUIContent, GUISkin) records
// every Box and Label text in GUI.Shown, so a run can print what OnGUI showed. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
    }

    // UI components live on a RectTransform: adding one swaps the object's transform, as the engine does.
    internal static class UiTransform
    {
        public static void Ensure(Component c) { if (c.gameObject != null && !(c.transform is RectTransform)) c.gameObject.AddComponent<RectTransform>(); }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }
        internal override void OnAttached() => UiTransform.Ensure(this);
    }

    public class GUIContent
    {
        public string text { get; set; } = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment; fontSize = other.fontSize; wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();

        // A plain text-metrics estimate: characters half the font size wide, lines 1.2 font sizes high.
        public float CalcHeight(GUIContent content, float width)
        {
            float size = fontSize > 0 ? fontSize : 13f, charWidth = size * 0.5f, lineHeight = size * 1.2f;
            int lines = 0;
            foreach (var line in (content?.text ?? "").Split('\n'))
                lines += wordWrap && width > 0f ? Math.Max(1, (int)Math.Ceiling(line.Length * charWidth / width)) : 1;
            return lines * lineHeight + 6f;
        }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; set; } = new GUIStyle { alignment = TextAnchor.UpperCenter, normal = { textColor = new Color(0.9f, 0.9f, 0.9f, 1f) } };
    }

    public static class GUI
    {
        static GUISkin _skin;
        // Every text a Box or Label showed, in order; the engine never clears it.
        public static readonly List<string> Shown = new List<string>();
        public static GUISkin skin { get { if (_skin == null) _skin = ScriptableObject.CreateInstance<GUISkin>(); return _skin; } set => _skin = value; }
        public static Color color { get; set; } = Color.white;

        /// <summary>
        /// Position and style are ignored and only the text is recorded, with null stored as an
        /// empty string; Unity's GUI would instead draw the text in that rectangle with that style.
        /// </summary>
        public static void Box(Rect position, string text) => Shown.Add(text ?? "");
        public static void Box(Rect position, GUIContent content) => Shown.Add(content?.text ?? "");
        public static void Box(Rect position, string text, GUIStyle style) => Shown.Add(text ?? "");
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Shown.Add(content?.text ?? "");
        public static void Label(Rect position, string text) => Shown.Add(text ?? "");
        public static void Label(Rect position, GUIContent content) => Shown.Add(content?.text ?? "");
        public static void Label(Rect position, string text, GUIStyle style) => Shown.Add(text ?? "");
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Shown.Add(content?.text ?? "");
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }
        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        internal override void OnAttached() => UiTransform.Ensure(this);
    }

    public abstract class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        internal override void OnAttached() => UiTransform.Ensure(this);
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }
}
