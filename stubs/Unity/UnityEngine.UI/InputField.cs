// Stand-in for Unity's UnityEngine.UI.InputField: text kept to its limit and validation; changes and end of edit fire its events.
using System;
using System.Text;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class InputField : Selectable
    {
        public enum ContentType
        {
            Standard,
            Autocorrected,
            IntegerNumber,
            DecimalNumber,
            Alphanumeric,
            Name,
            EmailAddress,
            Password,
            Pin,
            Custom
        }

        public enum CharacterValidation
        {
            None,
            Integer,
            Decimal,
            Alphanumeric,
            Name,
            EmailAddress
        }

        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        [SerializeField] private string m_Text = "";
        [SerializeField] private ContentType m_ContentType;
        private OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        private SubmitEvent m_OnEndEdit = new SubmitEvent();

        /// <summary>0 means no limit.</summary>
        [field: SerializeField] public int characterLimit { get; set; }
        [field: SerializeField] public CharacterValidation characterValidation { get; set; }
        public bool isFocused { get; private set; }

        /// <summary>Setting a content type sets the validation that goes with it.</summary>
        public ContentType contentType
        {
            get { return m_ContentType; }
            set
            {
                m_ContentType = value;
                // Only the validation follows the content type here. Unity also sets the line,
                // input and keyboard types from it, and hides the typed text for Password and Pin.
                switch (value)
                {
                    case ContentType.IntegerNumber:
                    case ContentType.Pin:
                        characterValidation = CharacterValidation.Integer;
                        break;
                    case ContentType.DecimalNumber:
                        characterValidation = CharacterValidation.Decimal;
                        break;
                    case ContentType.Alphanumeric:
                        characterValidation = CharacterValidation.Alphanumeric;
                        break;
                    case ContentType.Name:
                        characterValidation = CharacterValidation.Name;
                        break;
                    case ContentType.EmailAddress:
                        characterValidation = CharacterValidation.EmailAddress;
                        break;
                    case ContentType.Custom:
                        break;
                    default:
                        characterValidation = CharacterValidation.None;
                        break;
                }
            }
        }

        public OnChangeEvent onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }

        /// <summary>The older name of onValueChanged: the same event.</summary>
        public OnChangeEvent onValueChange
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }

        public SubmitEvent onEndEdit
        {
            get { return m_OnEndEdit; }
            set { m_OnEndEdit = value; }
        }

        /// <summary>
        /// Characters the validation refuses are dropped and the rest is cut at characterLimit, as
        /// typing would; a change fires onValueChanged.
        /// </summary>
        public string text
        {
            get { return m_Text; }
            set
            {
                string v = Filter(value ?? "");
                if (m_Text == v)
                {
                    return;
                }
                m_Text = v;
                m_OnValueChanged.Invoke(m_Text);
            }
        }

        /// <summary>Gives the field the focus at once (Unity waits a frame).</summary>
        public void ActivateInputField()
        {
            if (IsActive() && IsInteractable())
            {
                isFocused = true;
            }
        }

        /// <summary>Ends the edit of a focused field: onEndEdit fires with the text.</summary>
        public void DeactivateInputField()
        {
            if (!isFocused)
            {
                return;
            }
            isFocused = false;
            m_OnEndEdit.Invoke(m_Text);
        }

        private string Filter(string input)
        {
            var sb = new StringBuilder();
            foreach (char c in input)
            {
                if (characterLimit > 0 && sb.Length >= characterLimit)
                {
                    break;
                }
                if (Accepts(sb.ToString(), c))
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        private bool Accepts(string before, char c)
        {
            switch (characterValidation)
            {
                case CharacterValidation.Integer:
                    return char.IsAsciiDigit(c) || (c == '-' && before.Length == 0);
                case CharacterValidation.Decimal:
                    return char.IsAsciiDigit(c) || (c == '-' && before.Length == 0) || (c == '.' && !before.Contains('.'));
                case CharacterValidation.Alphanumeric:
                    return char.IsAsciiLetterOrDigit(c);
                // Name validation here only lets characters through or drops them, keeping their
                // case. Unity's Name validation also capitalises the first letter of each word.
                case CharacterValidation.Name:
                    return char.IsLetter(c) || c == ' ' || c == '\'' || c == '-';
                case CharacterValidation.EmailAddress:
                    return char.IsAsciiLetterOrDigit(c) || (c == '@' && !before.Contains('@')) || "!#$%&'*+-/=?^_`{|}~.".IndexOf(c) >= 0;
                default:
                    return true;
            }
        }
    }
}
