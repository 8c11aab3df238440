// Stand-in for the Unity engine (not Unity's code): UI components as holders of their data, button
// clicks, the event system's selection, and UnityEvent.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay }
    public enum TextAnchor { MiddleLeft, MiddleCenter }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToArray()) call();
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public class Image : Graphic { }

    /// <summary>Lets its canvas take pointer clicks; the host's clicks go only through a canvas that has one.</summary>
    public class GraphicRaycaster : Behaviour { }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public Font font { get; set; }
    }

    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        public bool interactable { get; set; } = true;

        /// <summary>Runs onClick when the button's object is active and it is interactable.</summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (isActiveAndEnabled && interactable) onClick.Invoke();
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        public PointerEventData(EventSystem eventSystem) { }
    }

    public class EventSystem : MonoBehaviour
    {
        /// <summary>The last enabled one.</summary>
        public static EventSystem current => Runtime.FindAll<EventSystem>().LastOrDefault(e => e.enabled);
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }
}
