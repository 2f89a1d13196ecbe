// Stand-in for TextMesh Pro's TMPro.TMP_InputField: an editable text value with change and end-edit events (no typing).
using UnityEngine;
using UnityEngine.Events;

namespace TMPro
{
    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        public enum ContentType
        {
            Standard = 0,
            Autocorrected = 1,
            IntegerNumber = 2,
            DecimalNumber = 3,
            Alphanumeric = 4,
            Name = 5,
            EmailAddress = 6,
            Password = 7,
            Pin = 8,
            Custom = 9,
        }

        public enum LineType
        {
            SingleLine = 0,
            MultiLineSubmit = 1,
            MultiLineNewline = 2,
        }

        public class OnChangeEvent : UnityEvent<string>
        {
        }

        public class SubmitEvent : UnityEvent<string>
        {
        }

        private string m_Text = "";

        public string text
        {
            get => m_Text;
            set => SetText(value, true);
        }

        public int characterLimit { get; set; }

        public ContentType contentType { get; set; }

        public LineType lineType { get; set; }

        public TMP_Text textComponent { get; set; }

        public RectTransform textViewport { get; set; }

        public TMP_FontAsset fontAsset { get; set; }

        public bool isFocused { get; private set; }

        public bool wasCanceled { get; private set; }

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        /// <summary>
        /// This only marks the field focused, with no caret, selection or keyboard. Nothing here
        /// clears isFocused, raises onEndEdit or sets wasCanceled, which TextMesh Pro does when
        /// editing ends.
        /// </summary>
        public void ActivateInputField() => isFocused = true;

        private void SetText(string value, bool sendCallback)
        {
            value ??= "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (m_Text == value) return;
            m_Text = value;
            if (textComponent != null) textComponent.text = value;
            if (sendCallback) onValueChanged.Invoke(value);
        }
    }
}
