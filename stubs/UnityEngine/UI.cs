/*
 * Stand-in for Unity's uGUI (UnityEngine.UI) and UnityEvent (UnityEngine.Events): the graphics,
 * the raycaster and the button that the plug-in builds. Nothing is drawn; a click is delivered by
 * calling the button's onClick, as the EventSystem does for a pointer click.
 */
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            listeners.Add(call);
        }

        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToArray())
            {
                call();
            }
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    [RequireComponent(typeof(RectTransform))]
    public class Graphic : Behaviour
    {
        public Color color { get; set; }

        public bool raycastTarget { get; set; }
    }

    public sealed class Image : Graphic
    {
    }

    public sealed class Text : Graphic
    {
        public string text { get; set; }

        public Font font { get; set; }

        public int fontSize { get; set; }

        public TextAnchor alignment { get; set; }
    }

    public sealed class GraphicRaycaster : Behaviour
    {
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Button : Behaviour
    {
        private readonly ButtonClickedEvent clicked = new ButtonClickedEvent();

        public Graphic targetGraphic { get; set; }

        public ButtonClickedEvent onClick
        {
            get { return clicked; }
        }

        public sealed class ButtonClickedEvent : UnityEvent
        {
        }
    }
}
