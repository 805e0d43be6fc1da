/*
 * Stand-in for Unity's immediate-mode GUI: events, styles, the GUI and GUIUtility calls that the
 * plug-in makes. Nothing is rendered. Coordinates work as in Unity: each window, group and scroll
 * view moves the origin and clips, Event.current.mousePosition is relative to the innermost one,
 * and window functions run after OnGUI returns. During Repaint every text that a Label, Button or
 * TextField draws is recorded with its clipped screen rectangle (EngineLoop.DrawnTexts).
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseMove = 2,
        MouseDrag = 3,
        KeyDown = 4,
        KeyUp = 5,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8,
        Ignore = 11,
        Used = 12
    }

    public sealed class Event
    {
        private EventType eventType;

        public static Event current { get; set; }

        /// <summary>
        /// Setting the type also sets rawType; Use only changes type, so rawType keeps what the
        /// event was.
        /// </summary>
        public EventType type
        {
            get { return eventType; }
            set
            {
                eventType = value;
                rawType = value;
            }
        }

        public EventType rawType { get; private set; }

        public Vector2 mousePosition { get; set; }

        public Vector2 delta { get; set; }

        public int button { get; set; }

        public KeyCode keyCode { get; set; }

        public char character { get; set; }

        public void Use()
        {
            eventType = EventType.Used;
        }

        internal void SetTypeOnly(EventType value)
        {
            eventType = value;
        }
    }

    public class GUIContent
    {
        public GUIContent()
        {
            text = string.Empty;
        }

        public GUIContent(string text)
        {
            this.text = text ?? string.Empty;
        }

        public static GUIContent none
        {
            get { return new GUIContent(); }
        }

        public string text { get; set; }
    }

    /// <summary>
    /// Keeps its settings and estimates text size from the character count and the font size: a
    /// character is 0.55 of the font size wide and a line 1.3 times the font size high (13 when the
    /// size is 0, the default font).
    /// </summary>
    public class GUIStyle
    {
        public GUIStyle()
        {
            padding = new RectOffset();
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            clipping = other.clipping;
            wordWrap = other.wordWrap;
            alignment = other.alignment;
            fontStyle = other.fontStyle;
        }

        public static GUIStyle none
        {
            get { return new GUIStyle(); }
        }

        public int fontSize { get; set; }

        public RectOffset padding { get; set; }

        public TextClipping clipping { get; set; }

        public bool wordWrap { get; set; }

        public TextAnchor alignment { get; set; }

        public FontStyle fontStyle { get; set; }

        private float CharWidth
        {
            get { return (fontSize > 0 ? fontSize : 13) * 0.55f; }
        }

        private float LineHeight
        {
            get { return Mathf.Ceil((fontSize > 0 ? fontSize : 13) * 1.3f); }
        }

        public Vector2 CalcSize(GUIContent content)
        {
            string text = content == null ? string.Empty : content.text;
            return new Vector2(text.Length * CharWidth + padding.horizontal, LineHeight + padding.vertical);
        }

        /// <summary>
        /// Height of the text at this width; with wordWrap, words are packed greedily onto lines
        /// and a word longer than a line is broken across lines.
        /// </summary>
        public float CalcHeight(GUIContent content, float width)
        {
            string text = content == null ? string.Empty : content.text;
            int lines = 1;
            if (wordWrap && text.Length > 0)
            {
                int perLine = Math.Max(1, (int)((width - padding.horizontal) / CharWidth));
                int used = 0;
                foreach (string word in text.Split(' '))
                {
                    int length = word.Length;
                    int needed = used == 0 ? length : used + 1 + length;
                    if (used > 0 && needed > perLine)
                    {
                        lines++;
                        used = length;
                    }
                    else
                    {
                        used = needed;
                    }
                    while (used > perLine)
                    {
                        lines++;
                        used -= perLine;
                    }
                }
            }
            return lines * LineHeight + padding.vertical;
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle();
        public GUIStyle button = new GUIStyle { padding = new RectOffset(6, 6, 3, 3), alignment = TextAnchor.MiddleCenter };
        public GUIStyle box = new GUIStyle { padding = new RectOffset(4, 4, 4, 4) };
        public GUIStyle textField = new GUIStyle { padding = new RectOffset(3, 3, 1, 2), clipping = TextClipping.Clip };
        public GUIStyle window = new GUIStyle { padding = new RectOffset(8, 8, 18, 8) };
    }

    public static class GUIUtility
    {
        private static readonly Dictionary<int, int> idsThisEvent = new Dictionary<int, int>();

        /// <summary>
        /// The control that owns the mouse until release; 0 when none does.
        /// </summary>
        public static int hotControl { get; set; }

        /// <summary>
        /// Gives the same id to the same hint and call order on every event, so a control can
        /// hold hotControl across the events of a drag.
        /// </summary>
        public static int GetControlID(int hint, FocusType focus)
        {
            int count;
            idsThisEvent.TryGetValue(hint, out count);
            idsThisEvent[hint] = count + 1;
            return unchecked(hint * 397 + count + 1);
        }

        public static Vector2 GUIToScreenPoint(Vector2 guiPoint)
        {
            return guiPoint + GUI.Offset;
        }

        internal static void BeginEvent()
        {
            idsThisEvent.Clear();
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private const int ButtonHotControl = -1001;
        private const int WindowDragHotControl = -1002;

        private struct Clip
        {
            public Vector2 Offset;
            public Rect Area;
        }

        private sealed class WindowState
        {
            public Rect? Moved;
            public bool Dragging;
            public Vector2 DragStartMouse;
            public Rect DragStartRect;
        }

        private sealed class PendingWindow
        {
            public int Id;
            public Rect Rect;
            public WindowFunction Function;
        }

        private static readonly Stack<Clip> clips = new Stack<Clip>();
        private static readonly Dictionary<int, WindowState> windows = new Dictionary<int, WindowState>();
        private static readonly List<PendingWindow> pendingWindows = new List<PendingWindow>();
        private static Clip currentClip;
        private static Vector2 screenMouse;
        private static WindowState currentWindow;
        private static Rect currentWindowRect;
        private static Rect? pressedButton;
        private static Rect? focusedTextField;
        private static GUISkin defaultSkin;

        public static Color color { get; set; }

        public static bool enabled { get; set; }

        public static GUISkin skin
        {
            get
            {
                if (defaultSkin == null) defaultSkin = new GUISkin();
                return defaultSkin;
            }
        }

        internal static Vector2 Offset
        {
            get { return currentClip.Offset; }
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            Record(position, text, DrawnKind.Label);
        }

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Record(position, text, DrawnKind.Button);
            return DoButton(position);
        }

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            return Button(position, content == null ? string.Empty : content.text, style);
        }

        /// <summary>
        /// A click inside takes keyboard focus and a click elsewhere drops it. While focused, a
        /// KeyDown with a character appends it and Backspace removes the last one.
        /// </summary>
        public static string TextField(Rect position, string text, GUIStyle style)
        {
            string value = text ?? string.Empty;
            Record(position, value, DrawnKind.TextField);
            Event e = Event.current;
            Rect screen = ToScreen(position);
            if (e.type == EventType.MouseDown && e.button == 0)
            {
                if (enabled && HitTest(position))
                {
                    focusedTextField = screen;
                    e.Use();
                }
                else
                {
                    focusedTextField = null;
                }
            }
            else if (e.type == EventType.KeyDown && focusedTextField.HasValue && SameRect(focusedTextField.Value, screen))
            {
                if (e.keyCode == KeyCode.Backspace)
                {
                    if (value.Length > 0) value = value.Substring(0, value.Length - 1);
                    e.Use();
                }
                else if (e.character != '\0' && !char.IsControl(e.character))
                {
                    value += e.character;
                    e.Use();
                }
            }
            return value;
        }

        public static void SetNextControlName(string name)
        {
        }

        public static void DrawTexture(Rect position, Texture image)
        {
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
        }

        /// <summary>
        /// Queues the window function to run after OnGUI, as Unity does, and returns the rectangle,
        /// moved when a DragWindow drag moved it during the previous event.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style)
        {
            WindowState state;
            if (!windows.TryGetValue(id, out state))
            {
                state = new WindowState();
                windows[id] = state;
            }

            Rect result = clientRect;
            if (state.Moved.HasValue)
            {
                result = state.Moved.Value;
                state.Moved = null;
            }

            pendingWindows.Add(new PendingWindow { Id = id, Rect = result, Function = func });
            return result;
        }

        /// <summary>
        /// A press inside the given area of the current window starts a drag; each drag event then
        /// moves the window by the mouse's travel since the press, until release.
        /// </summary>
        public static void DragWindow(Rect position)
        {
            Event e = Event.current;
            WindowState state = currentWindow;
            if (state == null) return;

            if (e.type == EventType.MouseDown && e.button == 0 && position.Contains(e.mousePosition))
            {
                state.Dragging = true;
                state.DragStartMouse = screenMouse;
                state.DragStartRect = currentWindowRect;
                GUIUtility.hotControl = WindowDragHotControl;
                e.Use();
            }
            else if (state.Dragging && e.type == EventType.MouseDrag)
            {
                Vector2 travel = screenMouse - state.DragStartMouse;
                state.Moved = new Rect(state.DragStartRect.x + travel.x, state.DragStartRect.y + travel.y, state.DragStartRect.width, state.DragStartRect.height);
                e.Use();
            }
            else if (state.Dragging && e.rawType == EventType.MouseUp)
            {
                state.Dragging = false;
                if (GUIUtility.hotControl == WindowDragHotControl) GUIUtility.hotControl = 0;
                e.Use();
            }
        }

        public static void BeginGroup(Rect position)
        {
            Push(currentClip.Offset + new Vector2(position.x, position.y), ToScreen(position));
        }

        public static void EndGroup()
        {
            Pop();
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            return BeginScrollView(position, scrollPosition, viewRect, false, false);
        }

        /// <summary>
        /// A ScrollWheel event over the view moves it 20 px per unit of delta. The position is kept
        /// within the content, and the content's origin moves by it.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            Event e = Event.current;
            if (e.type == EventType.ScrollWheel && HitTest(position))
            {
                scrollPosition += e.delta * 20f;
                e.Use();
            }

            scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0f, Mathf.Max(0f, viewRect.width - position.width));
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, viewRect.height - position.height));
            Vector2 origin = currentClip.Offset + new Vector2(position.x - scrollPosition.x - viewRect.x, position.y - scrollPosition.y - viewRect.y);
            Push(origin, ToScreen(position));
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            Pop();
        }

        /// <summary>
        /// Starts one event for one OnGUI call: the origin is the screen's, nothing clips but the
        /// screen, and the mouse is at the event's screen position.
        /// </summary>
        internal static void BeginEvent(Event e)
        {
            Event.current = e;
            screenMouse = e.mousePosition;
            clips.Clear();
            currentClip = new Clip { Offset = Vector2.zero, Area = new Rect(0f, 0f, Screen.width, Screen.height) };
            enabled = true;
            color = Color.white;
            GUIUtility.BeginEvent();
            pendingWindows.Clear();
        }

        /// <summary>
        /// Runs the queued window functions. A press or wheel outside a window is not that
        /// window's, so the window sees it as Ignore.
        /// </summary>
        internal static void EndEvent(Event e)
        {
            foreach (PendingWindow window in pendingWindows.ToArray())
            {
                EventType original = e.type;
                bool foreign = (original == EventType.MouseDown || original == EventType.ScrollWheel) && !window.Rect.Contains(screenMouse);
                if (foreign) e.SetTypeOnly(EventType.Ignore);
                currentWindow = windows[window.Id];
                currentWindowRect = window.Rect;
                Push(new Vector2(window.Rect.x, window.Rect.y), window.Rect);
                try
                {
                    window.Function(window.Id);
                }
                catch (Exception ex)
                {
                    // Unity logs an exception from a window function and goes on.
                    Console.WriteLine("Exception in window " + window.Id + ": " + ex);
                }
                finally
                {
                    Pop();
                    currentWindow = null;
                    if (foreign && e.type == EventType.Ignore) e.SetTypeOnly(original);
                }
            }
            pendingWindows.Clear();

            // A release that no button took still ends the press.
            if (e.rawType == EventType.MouseUp && pressedButton.HasValue)
            {
                pressedButton = null;
                if (GUIUtility.hotControl == ButtonHotControl) GUIUtility.hotControl = 0;
            }
        }

        internal static void Reset()
        {
            windows.Clear();
            pendingWindows.Clear();
            pressedButton = null;
            focusedTextField = null;
            GUIUtility.hotControl = 0;
        }

        /// <summary>
        /// A press inside while enabled takes the mouse; the release answers true when it comes
        /// back to the same button inside its rectangle.
        /// </summary>
        private static bool DoButton(Rect position)
        {
            Event e = Event.current;
            Rect screen = ToScreen(position);
            if (e.type == EventType.MouseDown && e.button == 0 && enabled && HitTest(position))
            {
                pressedButton = screen;
                GUIUtility.hotControl = ButtonHotControl;
                e.Use();
                return false;
            }

            if (e.type == EventType.MouseUp && pressedButton.HasValue && SameRect(pressedButton.Value, screen))
            {
                pressedButton = null;
                if (GUIUtility.hotControl == ButtonHotControl) GUIUtility.hotControl = 0;
                e.Use();
                return enabled && HitTest(position);
            }

            return false;
        }

        private static bool HitTest(Rect position)
        {
            return position.Contains(Event.current.mousePosition) && currentClip.Area.Contains(screenMouse);
        }

        private static void Record(Rect position, string text, DrawnKind kind)
        {
            if (Event.current.type != EventType.Repaint) return;
            if (string.IsNullOrEmpty(text) && kind != DrawnKind.TextField) return;
            Rect visible = Intersect(ToScreen(position), currentClip.Area);
            if (visible.width < 1f || visible.height < 1f) return;
            EngineLoop.DrawnTexts.Add(new DrawnText(visible, text, kind, enabled));
        }

        private static Rect ToScreen(Rect position)
        {
            return new Rect(position.x + currentClip.Offset.x, position.y + currentClip.Offset.y, position.width, position.height);
        }

        private static void Push(Vector2 offset, Rect screenArea)
        {
            clips.Push(currentClip);
            currentClip = new Clip { Offset = offset, Area = Intersect(currentClip.Area, screenArea) };
            Event.current.mousePosition = screenMouse - offset;
        }

        private static void Pop()
        {
            currentClip = clips.Pop();
            Event.current.mousePosition = screenMouse - currentClip.Offset;
        }

        private static Rect Intersect(Rect a, Rect b)
        {
            float x = Mathf.Max(a.x, b.x);
            float y = Mathf.Max(a.y, b.y);
            return new Rect(x, y, Mathf.Max(0f, Mathf.Min(a.xMax, b.xMax) - x), Mathf.Max(0f, Mathf.Min(a.yMax, b.yMax) - y));
        }

        private static bool SameRect(Rect a, Rect b)
        {
            return Mathf.Abs(a.x - b.x) < 0.5f && Mathf.Abs(a.y - b.y) < 0.5f && Mathf.Abs(a.width - b.width) < 0.5f && Mathf.Abs(a.height - b.height) < 0.5f;
        }
    }
}
