// Stand-in for UnityEngine.EventSystems (EventSystem, its input module, EventTrigger, pointer data), written from the plug-in's calls.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    /// <summary>Holds the selected object; the last enabled one is current.</summary>
    public partial class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected)
        {
            currentSelectedGameObject = selected;
        }

        protected virtual void OnEnable()
        {
            current = this;
        }

        protected virtual void OnDisable()
        {
            if (current == this)
                current = null;
        }
    }

    /// <summary>The input module an EventSystem needs; here pointer events reach EventTrigger directly.</summary>
    public partial class StandaloneInputModule : MonoBehaviour
    {
    }

    public partial class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }

    public partial class PointerEventData : BaseEventData
    {
        public Vector2 position { get; set; }
        public Camera pressEventCamera { get; }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }
    }

    public enum EventTriggerType
    {
        PointerDown = 2,
        Drag = 5
    }

    /// <summary>Runs the entries registered for an event when the pointer delivers it.</summary>
    public partial class EventTrigger : MonoBehaviour
    {
        [System.Serializable]
        public partial class TriggerEvent : UnityEvent<BaseEventData>
        {
        }

        [System.Serializable]
        public partial class Entry
        {
            public EventTriggerType eventID;
            public TriggerEvent callback = new TriggerEvent();
        }

        public List<Entry> triggers { get; set; } = new List<Entry>();

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            Execute(EventTriggerType.PointerDown, eventData);
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            Execute(EventTriggerType.Drag, eventData);
        }

        private void Execute(EventTriggerType id, BaseEventData eventData)
        {
            foreach (Entry entry in triggers.ToArray())
            {
                if (entry.eventID == id && entry.callback != null)
                    entry.callback.Invoke(eventData);
            }
        }
    }
}
