/*
 * Stand-in for the engine's immediate-mode GUI (GUI, GUIStyle, GUIContent, GUIUtility, GUISkin)
 * and Font. The renderer is not rebuilt, so nothing is drawn: the calls keep GUI state (colour,
 * matrix, clip stack), and the texts labelled during the current frame's OnGUI pass are kept in
 * GUI.LabelsThisFrame, as a host would read them off the screen.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip, Ellipsis }

    public enum TextAnchor
    {
        UpperLeft, UpperCenter, UpperRight,
        MiddleLeft, MiddleCenter, MiddleRight,
        LowerLeft, LowerCenter, LowerRight
    }

    public sealed class Font : Object
    {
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
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            clipping = other.clipping;
            font = other.font;
            normal.textColor = other.normal.textColor;
        }

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
        public Font font { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();

        /// <summary>
        /// A fixed-pitch estimate: each character 0.6 of the font size wide, lines 1.2 high.
        /// </summary>
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : 13f;
            return new Vector2((content?.text?.Length ?? 0) * size * 0.6f, size * 1.2f);
        }
    }

    public class GUIContent
    {
        public GUIContent(string text) { this.text = text; }

        public string text { get; set; }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle { fontSize = 13, alignment = TextAnchor.UpperLeft, wordWrap = true };
    }

    public static class GUI
    {
        private static readonly List<string> labels = new List<string>();
        private static readonly Stack<Rect> clips = new Stack<Rect>();

        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>
        /// Texts labelled since the current frame's OnGUI pass began.
        /// </summary>
        public static IReadOnlyList<string> LabelsThisFrame => labels;

        internal static void BeginFrame()
        {
            labels.Clear();
            clips.Clear();
            color = Color.white;
            matrix = Matrix4x4.identity;
        }

        public static void Label(Rect position, string text, GUIStyle style) => labels.Add(text);

        public static void DrawTexture(Rect position, Texture image) { }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect,
            Color color, Vector4 borderWidths, Vector4 borderRadiuses) { }

        public static void BeginClip(Rect position) => clips.Push(position);

        public static void EndClip() => clips.Pop();
    }

    public static class GUIUtility
    {
        /// <summary>
        /// Rotates the GUI matrix by angle degrees about pivot, as the engine does.
        /// </summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector3 p = new Vector3(pivotPoint.x, pivotPoint.y, 0f);
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.Euler(0f, 0f, angle), Vector3.one) * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }
}
