// A stand-in for the Unity engine's immediate-mode GUI: what GUI and GUILayout draw becomes lines of
// the text screen that StandInPlayer prints, and typed lines click, toggle, choose and type.
namespace UnityEngine
{
    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Vector2
    {
        public float x, y;
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color gray { get { return new Color(0.5f, 0.5f, 0.5f, 1); } }
        public static Color white { get { return new Color(1, 1, 1, 1); } }
        public static Color red { get { return new Color(1, 0, 0, 1); } }
    }

    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture2D
    {
        public readonly int width;
        public readonly int height;
        public TextureWrapMode wrapMode;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// Does nothing in this stub, where Unity stores the pixel for the next Apply.
        /// </summary>
        public void SetPixel(int x, int y, Color color)
        {
        }

        public void Apply()
        {
        }
    }

    public class GUIStyle
    {
        public bool wordWrap;
    }

    public class GUISkin
    {
        public GUIStyle box = new GUIStyle();
    }

    public class GUILayoutOption
    {
    }

    public static class GUI
    {
        public static GUISkin skin = new GUISkin();

        /// <summary>
        /// Draws nothing here: only text reaches the screen in this stub.
        /// </summary>
        public static void DrawTexture(Rect position, Texture2D image)
        {
        }

        public static void Box(Rect position, string text)
        {
            StandInPlayer.Draw(StandInPlayer.Plain(text));
        }

        public static bool Button(Rect position, string text)
        {
            // The position is ignored, so the button appears as a line of the text screen like a
            // GUILayout button.
            return GUILayout.Button(text);
        }
    }

    public static class GUILayout
    {
        /// <summary>
        /// Layout options are accepted and ignored, unlike in Unity, where they size the control.
        /// </summary>
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
        public static GUILayoutOption MinHeight(float minHeight) { return new GUILayoutOption(); }
        public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption(); }

        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition) { return scrollPosition; }
        public static void EndScrollView() { }
        public static void FlexibleSpace() { }
        public static void Space(float pixels) { }

        public static void BeginHorizontal()
        {
            StandInPlayer.BeginHorizontal();
        }

        public static void EndHorizontal()
        {
            StandInPlayer.EndHorizontal();
        }

        public static void Label(string text)
        {
            StandInPlayer.Draw(StandInPlayer.Plain(text));
        }

        public static void Box(string text, params GUILayoutOption[] options)
        {
            StandInPlayer.Draw(StandInPlayer.Plain(text));
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            string label = StandInPlayer.Plain(text);
            StandInPlayer.Draw("[" + label + "]");
            return StandInPlayer.Clicked(label);
        }

        public static bool Toggle(bool value, string text)
        {
            StandInPlayer.Draw((value ? "[x] " : "[ ] ") + text);
            return StandInPlayer.Clicked(text) ? !value : value;
        }

        /// <summary>
        /// xCount is ignored, and every choice is drawn on one line. A typed line equal to a
        /// choice's text selects it, and the last match wins.
        /// </summary>
        public static int SelectionGrid(int selected, string[] texts, int xCount)
        {
            string[] shown = new string[texts.Length];
            for (int i = 0; i < texts.Length; i++)
            {
                if (StandInPlayer.Clicked(texts[i])) selected = i;
            }
            for (int i = 0; i < texts.Length; i++)
            {
                shown[i] = (i == selected ? "(o) " : "( ) ") + texts[i];
            }
            StandInPlayer.Draw(string.Join("  ", shown));
            return selected;
        }

        public static string TextField(string text, params GUILayoutOption[] options)
        {
            return StandInPlayer.TextField(text);
        }
    }
}
