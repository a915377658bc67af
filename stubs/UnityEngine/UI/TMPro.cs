// Stand-in for TMPro text and input (TMP_Text, TextMeshProUGUI, TMP_InputField), written from the plug-in's calls.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        MidlineLeft = 513,
        Center = 514
    }

    /// <summary>Holds its text and style; nothing is drawn.</summary>
    public partial class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.MidlineLeft;
    }

    public partial class TextMeshProUGUI : TMP_Text
    {
    }

    /// <summary>
    /// Setting text to a new value raises onValueChanged. The field is focused while it is the event
    /// system's selected object; onEndEdit is raised by whoever ends an edit.
    /// </summary>
    public partial class TMP_InputField : Selectable
    {
        public enum ContentType
        {
            Standard = 0,
            IntegerNumber = 2
        }

        [System.Serializable]
        public partial class OnChangeEvent : UnityEvent<string>
        {
        }

        [System.Serializable]
        public partial class SubmitEvent : UnityEvent<string>
        {
        }

        private string m_Text = "";

        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public ContentType contentType { get; set; } = ContentType.Standard;
        public int characterLimit { get; set; }
        public bool isFocused => EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        public string text
        {
            get { return m_Text; }
            set
            {
                string v = value ?? "";
                if (m_Text == v)
                    return;
                m_Text = v;
                onValueChanged.Invoke(v);
            }
        }
    }
}
