// Stand-in of Unity's UI (UnityEngine.UI, TMPro, UnityEngine.Events, UnityEngine.EventSystems):
// the controls' values and events as the mod uses them. Nothing is drawn; the game stand-in's "show" prints them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        internal abstract UnityEventBase Copy();
    }

    public class UnityEvent : UnityEventBase
    {
        List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveListener(UnityAction call) => listeners.Remove(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke() { foreach (UnityAction a in listeners.ToList()) a(); }
        internal override UnityEventBase Copy()
        {
            var copy = (UnityEvent)MemberwiseClone();
            copy.listeners = new List<UnityAction>(listeners);
            return copy;
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => listeners.Remove(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke(T0 arg) { foreach (UnityAction<T0> a in listeners.ToList()) a(arg); }
        internal override UnityEventBase Copy()
        {
            var copy = (UnityEvent<T0>)MemberwiseClone();
            copy.listeners = new List<UnityAction<T0>>(listeners);
            return copy;
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : Behaviour
    {
        static EventSystem _current;
        /// <summary>
        /// Where no EventSystem exists, this stub makes one on a new GameObject, unlike Unity,
        /// where current is then null.
        /// </summary>
        public static EventSystem current => _current ? _current : (_current = new GameObject("EventSystem").AddComponent<EventSystem>());
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }
}

namespace UnityEngine
{
    public class Canvas : Behaviour { }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = new Color(1, 1, 1, 1);
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class Selectable : Behaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        /// <summary>A click as the player makes it: nothing happens on a non-interactable button.</summary>
        public void Click() { if (interactable) onClick.Invoke(); }
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        bool _isOn;
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        /// <summary>Fires onValueChanged only when the value changes.</summary>
        public bool isOn
        {
            get => _isOn;
            set { if (_isOn == value) return; _isOn = value; onValueChanged.Invoke(value); }
        }
        public void SetIsOnWithoutNotify(bool value) => _isOn = value;
    }

    public class InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        string _text = "";
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public Graphic placeholder;
        public bool isFocused { get; set; }
        public string text
        {
            get => _text;
            // Unlike Unity's InputField, which also applies its character limit and content
            // validation when text is set, this stub stores the value as given.
            set { value = value ?? ""; if (_text == value) return; _text = value; onValueChanged.Invoke(value); }
        }
        public void SetTextWithoutNotify(string value) => _text = value ?? "";
        /// <summary>
        /// Focus is set at once here, whereas Unity's InputField only becomes focused on the update
        /// after ActivateInputField is called.
        /// </summary>
        public void ActivateInputField() => isFocused = true;
        public void DeactivateInputField() => isFocused = false;
    }

    public class Dropdown : Selectable
    {
        public class OptionData { public string text; public OptionData(string text) { this.text = text; } }
        public class DropdownEvent : UnityEvent<int> { }
        int _value;
        public List<OptionData> options { get; set; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
        /// <summary>Kept within the options, as Unity does; fires onValueChanged only on a change.</summary>
        public int value
        {
            get => _value;
            set
            {
                int v = options.Count == 0 ? 0 : Math.Max(0, Math.Min(value, options.Count - 1));
                if (v == _value) return;
                _value = v;
                onValueChanged.Invoke(v);
            }
        }
        public void ClearOptions() { options.Clear(); _value = 0; }
        public void AddOptions(List<string> texts) => options.AddRange(texts.Select(t => new OptionData(t)));
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        float _value;
        public float minValue { get; set; } = 0f;
        /// <summary>
        /// This defaults to 100 in this stub, unlike Unity's Slider, whose maxValue defaults to 1.
        /// </summary>
        public float maxValue { get; set; } = 100f;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public float value
        {
            get => _value;
            set
            {
                float v = Mathf.Clamp(value, minValue, maxValue);
                if (v == _value) return;
                _value = v;
                onValueChanged.Invoke(v);
            }
        }
    }

    public class ScrollRect : Behaviour
    {
        public RectTransform content;
        /// <summary>
        /// This is only a stored number here, whereas in Unity it is computed from the content and
        /// viewport bounds and setting it moves the content.
        /// </summary>
        public float verticalNormalizedPosition { get; set; }
    }

    public class VerticalLayoutGroup : Behaviour
    {
        public bool childControlWidth { get; set; } = true;
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
    }
}
