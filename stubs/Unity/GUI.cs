// Stand-in for Unity's IMGUI and event system. The repaint keeps what was drawn, so a host can
// read what the last frame showed; other events draw nothing, as in Unity.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, Repaint = 7, Layout = 8, Used = 12 }

    public class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public int button { get; set; }
        public Vector2 mousePosition { get; set; }
        public void Use() => type = EventType.Used;
    }

    public class GUIContent
    {
        public GUIContent(string text) => this.text = text;
        public string text { get; }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyleState normal { get; } = new();
        public RectOffset border { get; } = new(0, 0, 0, 0);
        public RectOffset padding { get; } = new(6, 6, 3, 3);

        // 7 pixels a character and 16 a line, the size of the default font.
        public Vector2 CalcSize(GUIContent content)
        {
            var lines = content.text.Split('\n');
            return new Vector2(lines.Max(l => l.Length) * 7 + padding.horizontal, lines.Length * 16 + padding.vertical);
        }
    }

    public class GUISkin
    {
        public GUIStyle box { get; } = new();
    }

    public static class GUI
    {
        // As in Unity, the skin can be read only while OnGUI runs.
        public static GUISkin skin => InGui ? Skin : throw new ArgumentException("You can only call GUI functions from inside OnGUI.");
        private static readonly GUISkin Skin = new();
        internal static bool InGui;

        // The host's: what the last repaint drew, a texture or a box's text with its rect.
        public static readonly List<(Rect Rect, Texture Texture, string Text)> Drawn = new();

        private static bool Painting => Event.current?.type == EventType.Repaint;

        public static void DrawTexture(Rect rect, Texture texture)
        {
            if (Painting) Drawn.Add((rect, texture, null));
        }

        public static void Box(Rect rect, string text)
        {
            if (Painting) Drawn.Add((rect, null, text));
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }

        private void Awake() => current = this;

        // No UI of the game's is here to be under the pointer.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsPointerOverGameObject() => false;
    }
}
