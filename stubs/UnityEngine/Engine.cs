/*
 * Stand-in for the part of Unity's player loop that the host example drives: it sets the frame's
 * time and input, and sends one IMGUI event to a behaviour's OnGUI. Unity does this itself; here
 * the host calls it, and reads back the texts drawn during Repaint.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public enum DrawnKind
    {
        Label,
        Button,
        TextField
    }

    /// <summary>
    /// One text drawn during Repaint, with the part of its screen rectangle left after clipping.
    /// </summary>
    public struct DrawnText
    {
        public DrawnText(Rect screen, string text, DrawnKind kind, bool enabled)
        {
            Screen = screen;
            Text = text;
            Kind = kind;
            Enabled = enabled;
        }

        public Rect Screen { get; private set; }

        public string Text { get; private set; }

        public DrawnKind Kind { get; private set; }

        /// <summary>
        /// Whether GUI.enabled was set when it was drawn.
        /// </summary>
        public bool Enabled { get; private set; }
    }

    public static class EngineLoop
    {
        /// <summary>
        /// Texts of the latest Repaint, in draw order.
        /// </summary>
        public static readonly List<DrawnText> DrawnTexts = new List<DrawnText>();

        /// <summary>
        /// Starts from an empty scene at frame 0 with no input.
        /// </summary>
        public static void Reset()
        {
            GameObject.ClearScene();
            GUI.Reset();
            Time.frameCount = 0;
            Time.realtimeSinceStartupAsDouble = 0;
            DrawnTexts.Clear();
            SetInput(Vector2.zero, false, false, KeyCode.None);
        }

        /// <summary>
        /// Advances the clock by one frame of the given length.
        /// </summary>
        public static void BeginFrame(float seconds)
        {
            Time.frameCount++;
            Time.realtimeSinceStartupAsDouble += seconds;
        }

        /// <summary>
        /// Sets this frame's input: the mouse at a GUI point (origin top left), whether the left
        /// button is held and whether it went down this frame, and a key pressed this frame.
        /// </summary>
        public static void SetInput(Vector2 guiMouse, bool leftHeld, bool leftPressed, KeyCode keyDown)
        {
            Input.mousePosition = new Vector3(guiMouse.x, Screen.height - guiMouse.y, 0f);
            Input.Held[0] = leftHeld;
            Input.Pressed[0] = leftPressed;
            Input.KeysDown.Clear();
            if (keyDown != KeyCode.None) Input.KeysDown.Add(keyDown);
        }

        /// <summary>
        /// Sends one event to the behaviour's OnGUI, then runs the windows it opened. The event's
        /// mousePosition is in screen GUI coordinates. A Repaint replaces the recorded texts.
        /// </summary>
        public static void SendGUIEvent(MonoBehaviour behaviour, Event e)
        {
            if (e.type == EventType.Repaint) DrawnTexts.Clear();
            GUI.BeginEvent(e);
            behaviour.SendMessage("OnGUI");
            GUI.EndEvent(e);
        }
    }
}
