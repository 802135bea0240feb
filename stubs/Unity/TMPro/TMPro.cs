// Stand-in for TextMesh Pro (TMPro): texts, the input field with its input validator, and the dropdown, with no
// renderer. Typing goes through TMP_InputField.Append, which the host calls for each character.
// TMP_DigitValidator and TMP_PhoneNumberValidator are the project's own (src/TMPro).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : Graphic
    {
        [SerializeField] string m_text = string.Empty;

        public virtual string text
        {
            get => m_text;
            set => m_text = value ?? string.Empty;
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    /// <summary>
    /// A custom input filter. Validate receives the field's text, the caret position and the typed character; it
    /// inserts the character into text itself (moving pos) and returns it, or returns '\0' to reject it.
    /// </summary>
    public abstract class TMP_InputValidator : ScriptableObject
    {
        public abstract char Validate(ref string text, ref int pos, char ch);
    }

    public class TMP_InputField : Selectable
    {
        [SerializeField] string m_Text = string.Empty;
        [SerializeField] TMP_InputValidator m_InputValidator;

        public string text
        {
            get => m_Text;
            set => m_Text = value ?? string.Empty;
        }

        public TMP_InputValidator inputValidator
        {
            get => m_InputValidator;
            set => m_InputValidator = value;
        }

        /// <summary>
        /// Types one character at the end of the text. With a validator, the text becomes what the validator made
        /// of it, unless it returned '\0' (rejected); without one, the character is appended.
        /// </summary>
        public void Append(char input)
        {
            if (m_InputValidator == null)
            {
                m_Text += input;
                return;
            }
            string candidate = m_Text;
            int pos = candidate.Length;
            if (m_InputValidator.Validate(ref candidate, ref pos, input) == '\0') return;
            m_Text = candidate ?? string.Empty;
        }
    }

    public class TMP_Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            [SerializeField] string m_Text;

            public OptionData() { }

            public OptionData(string text) => m_Text = text;

            public string text
            {
                get => m_Text;
                set => m_Text = value;
            }
        }

        [Serializable]
        public class DropdownEvent : UnityEvent<int> { }

        [SerializeField] List<OptionData> m_Options = new();
        [SerializeField] int m_Value;
        [SerializeField] DropdownEvent m_OnValueChanged = new();

        public List<OptionData> options
        {
            get => m_Options;
            set => m_Options = value;
        }

        public DropdownEvent onValueChanged
        {
            get => m_OnValueChanged;
            set => m_OnValueChanged = value;
        }

        public int value
        {
            get => m_Value;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(int input) => Set(input, false);

        /// <summary>The value is kept within the options when there are any; an unchanged value raises nothing.</summary>
        void Set(int input, bool sendCallback)
        {
            if (m_Options.Count > 0) input = Math.Clamp(input, 0, m_Options.Count - 1);
            if (m_Value == input) return;
            m_Value = input;
            if (sendCallback) m_OnValueChanged.Invoke(m_Value);
        }
    }
}
