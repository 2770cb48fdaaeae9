// Stand-in for TextMeshPro's TMP_InputField: an editable text field (focus, text, change/submit/end-edit events); the host types into the focused one.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Selecting or clicking the field focuses it (isFocused); pointer down selects it whatever its
    /// navigation mode. Deselecting, or Escape (the cancel event) while focused, ends the edit (onEndEdit).
    /// Text shows in textComponent; placeholder shows while the text is empty. Characters come from
    /// the host (SimulateTyping), which types into the focused field and can submit it (onSubmit, then
    /// onEndEdit, and the field loses focus), as Enter does in Unity.
    /// </summary>
    public class TMP_InputField : Selectable, IPointerClickHandler, ISubmitHandler, ICancelHandler
    {
        public enum ContentType
        {
            Standard,
            IntegerNumber,
            Alphanumeric,
            Password,
            Pin,
        }

        public class OnChangeEvent : UnityEvent<string>
        {
        }

        public class SubmitEvent : UnityEvent<string>
        {
        }

        private static TMP_InputField s_Focused;

        internal static void ResetFocus()
        {
            s_Focused = null;
        }

        private string _text = string.Empty;
        private TMP_Text _textComponent;
        private Graphic _placeholder;

        public TMP_Text textComponent
        {
            get => _textComponent;
            set
            {
                _textComponent = value;
                UpdateLabel();
            }
        }

        public Graphic placeholder
        {
            get => _placeholder;
            set
            {
                _placeholder = value;
                UpdateLabel();
            }
        }

        /// <summary>0 means no limit.</summary>
        public int characterLimit { get; set; }

        public ContentType contentType { get; set; } = ContentType.Standard;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();

        public bool isFocused => s_Focused == this && IsActive();

        /// <summary>Setting the text applies the character limit and content type, then raises onValueChanged when it changed.</summary>
        public string text
        {
            get => _text;
            set => SetTextInternal(value, true);
        }

        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable())
            {
                return;
            }

            s_Focused = this;
        }

        public void DeactivateInputField()
        {
            if (s_Focused != this)
            {
                return;
            }

            s_Focused = null;
            onEndEdit.Invoke(_text);
        }

        /// <summary>
        /// Host side (no Unity counterpart): appends text to the focused field (as typed keys would) and,
        /// when submit is true, submits it. False when no field is focused.
        /// </summary>
        public static bool SimulateTyping(string typed, bool submit = true)
        {
            TMP_InputField f = s_Focused;
            if (f == null || !f.IsActive() || !f.IsInteractable())
            {
                return false;
            }

            f.SetTextInternal(f._text + (typed ?? string.Empty), true);
            if (submit)
            {
                f.onSubmit.Invoke(f._text);
                f.DeactivateInputField();
            }

            return true;
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }

            ActivateInputField();
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsInteractable() && EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            }
        }

        public virtual void OnCancel(BaseEventData eventData)
        {
            DeactivateInputField();
        }

        /// <summary>Submit on an unfocused field focuses it, as Enter on a selected field does in Unity.</summary>
        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!isFocused)
            {
                ActivateInputField();
            }
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }

        protected override void OnDisable()
        {
            if (s_Focused == this)
            {
                s_Focused = null;
            }

            base.OnDisable();
        }

        private void SetTextInternal(string value, bool notify)
        {
            string v = Filter(value ?? string.Empty);
            if (characterLimit > 0 && v.Length > characterLimit)
            {
                v = v.Substring(0, characterLimit);
            }

            if (v == _text)
            {
                return;
            }

            _text = v;
            UpdateLabel();
            if (notify)
            {
                onValueChanged.Invoke(_text);
            }
        }

        private string Filter(string s)
        {
            if (contentType != ContentType.Alphanumeric && contentType != ContentType.IntegerNumber && contentType != ContentType.Pin)
            {
                return s;
            }

            var sb = new System.Text.StringBuilder(s.Length);
            foreach (char c in s)
            {
                bool ok = contentType == ContentType.Alphanumeric ? char.IsLetterOrDigit(c) : char.IsDigit(c);
                if (ok)
                {
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }

        private void UpdateLabel()
        {
            if (_textComponent != null)
            {
                _textComponent.text = contentType == ContentType.Password || contentType == ContentType.Pin
                    ? new string('*', _text.Length)
                    : _text;
            }

            if (_placeholder != null)
            {
                _placeholder.enabled = _text.Length == 0;
            }
        }
    }
}
