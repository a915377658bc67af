// Stand-in for UnityEngine.UI controls (Button, Toggle, Slider), written from the plug-in's calls.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public partial class Selectable : MonoBehaviour
    {
        public Graphic targetGraphic { get; set; }
    }

    /// <summary>A click is onClick.Invoke().</summary>
    public partial class Button : Selectable
    {
        [System.Serializable]
        public partial class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    /// <summary>Setting isOn to a new value raises onValueChanged at once.</summary>
    public partial class Toggle : Selectable
    {
        [System.Serializable]
        public partial class ToggleEvent : UnityEvent<bool>
        {
        }

        private bool m_IsOn;

        public Graphic graphic { get; set; }
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();

        public bool isOn
        {
            get { return m_IsOn; }
            set
            {
                if (m_IsOn == value)
                    return;
                m_IsOn = value;
                // Unlike Unity's Toggle, this stub only raises the event; it never shows or hides
                // graphic and has no ToggleGroup to notify.
                onValueChanged.Invoke(value);
            }
        }
    }

    /// <summary>
    /// The value is kept within minValue..maxValue (rounded when wholeNumbers); setting it raises
    /// onValueChanged only when it changes. SetValueWithoutNotify never raises it.
    /// </summary>
    public partial class Slider : Selectable
    {
        public enum Direction
        {
            /// <summary>
            /// Unity's Slider.Direction also has RightToLeft, BottomToTop and TopToBottom.
            /// </summary>
            LeftToRight = 0
        }

        [System.Serializable]
        public partial class SliderEvent : UnityEvent<float>
        {
        }

        private float m_MinValue = 0f;
        private float m_MaxValue = 1f;
        private bool m_WholeNumbers;
        private float m_Value;

        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; } = Direction.LeftToRight;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public float minValue
        {
            get { return m_MinValue; }
            set { m_MinValue = value; Set(m_Value, true); }
        }

        public float maxValue
        {
            get { return m_MaxValue; }
            set { m_MaxValue = value; Set(m_Value, true); }
        }

        public bool wholeNumbers
        {
            get { return m_WholeNumbers; }
            set { m_WholeNumbers = value; Set(m_Value, true); }
        }

        public float value
        {
            get { return m_Value; }
            set { Set(value, true); }
        }

        public void SetValueWithoutNotify(float input)
        {
            Set(input, false);
        }

        private void Set(float input, bool sendCallback)
        {
            float v = input < m_MinValue ? m_MinValue : input > m_MaxValue ? m_MaxValue : input;
            if (m_WholeNumbers)
                v = (float)System.Math.Round(v);
            if (v == m_Value)
                return;
            m_Value = v;
            // Unity's Slider also moves fillRect and handleRect whenever the value is set; this
            // stub leaves them untouched.
            if (sendCallback)
                onValueChanged.Invoke(v);
        }
    }
}
