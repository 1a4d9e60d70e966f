// Stand-in for the engine's UI, events, text and input packages (UnityEngine.UI,
// UnityEngine.Events, TMPro, UnityEngine.InputSystem): controls that hold their values and notify
// their listeners, and a keyboard whose keys the host presses. Nothing is drawn or laid out.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public abstract class UnityEventBase
    {
        internal List<Delegate> listeners = new();

        /// <summary>A cloned event keeps the listeners, as Unity does for serialized events.</summary>
        internal UnityEventBase Copy()
        {
            var copy = (UnityEventBase)MemberwiseClone();
            copy.listeners = new List<Delegate>(listeners);
            return copy;
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => listeners.Add(call.action);

        public void Invoke()
        {
            foreach (Action listener in listeners.ToArray()) listener();
        }
    }

    public class UnityEvent<T> : UnityEventBase
    {
        public void AddListener(UnityAction<T> call) => listeners.Add(call.action);

        public void Invoke(T arg)
        {
            foreach (Action<T> listener in listeners.ToArray()) listener(arg);
        }
    }

    /// <summary>The game's delegate type, made from a System.Action.</summary>
    public sealed class UnityAction
    {
        internal readonly Action action;
        UnityAction(Action action) => this.action = action;
        public static implicit operator UnityAction(Action action) => new(action);
    }

    public sealed class UnityAction<T>
    {
        internal readonly Action<T> action;
        UnityAction(Action<T> action) => this.action = action;
        public static implicit operator UnityAction<T>(Action<T> action) => new(action);
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = new(1, 1, 1, 1);
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic { }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        public bool interactable { get; set; } = true;
        public Transition transition { get; set; } = Transition.ColorTint;

        /// <summary>Host: a player's click, which reaches only an active, enabled and interactable control.</summary>
        public void Click()
        {
            if (interactable && enabled && gameObject.activeInHierarchy) OnClick();
        }

        protected virtual void OnClick() { }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new();

        protected override void OnClick() => onClick.Invoke();
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }

        bool _isOn;

        public ToggleEvent onValueChanged { get; set; } = new();

        public bool isOn
        {
            get => _isOn;
            set => Set(value, true);
        }

        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        protected override void OnClick() => isOn = !isOn;

        void Set(bool value, bool notify)
        {
            if (_isOn == value) return;
            _isOn = value;
            if (notify) onValueChanged.Invoke(value);
        }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }

        float _value;

        public SliderEvent onValueChanged { get; set; } = new();
        /// <summary>
        /// Setting minValue, maxValue or wholeNumbers here leaves the current value as it was,
        /// while in Unity's Slider each of these setters clamps the value again (and rounds it for
        /// wholeNumbers) and notifies listeners when it changes.
        /// </summary>
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        public RectTransform fillRect { get; set; }

        /// <summary>Kept within the range, and whole when wholeNumbers is set.</summary>
        public float value
        {
            get => _value;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(float value) => Set(value, false);

        void Set(float value, bool notify)
        {
            value = Math.Max(minValue, Math.Min(maxValue, value));
            if (wholeNumbers) value = MathF.Round(value);
            if (_value == value) return;
            _value = value;
            if (notify) onValueChanged.Invoke(value);
        }
    }

    public class ScrollRect : MonoBehaviour
    {
        public RectTransform content { get; set; }
        /// <summary>
        /// This is only a stored number here: it neither follows the content nor moves it, unlike
        /// Unity's ScrollRect, which reads and sets it from the content's position.
        /// </summary>
        public float verticalNormalizedPosition { get; set; } = 1f;
    }

    public class LayoutGroup : MonoBehaviour { }

    public class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public bool childControlWidth { get; set; }
        public bool childControlHeight { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained, PreferredSize }

        public FitMode verticalFit { get; set; }
    }

    public class LayoutElement : MonoBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minHeight { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
        public float flexibleHeight { get; set; } = -1;
    }

    public static class LayoutRebuilder
    {
        /// <summary>Layout is not rebuilt here.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}

namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.Object { }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, UpperCase = 16 }

    public enum TextAlignmentOptions { BottomLeft, MidlineRight }

    public class TextMeshProUGUI : Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public UnityEngine.Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        /// <summary>
        /// The default here is BottomLeft, the enum's first member, while TextMesh Pro's own
        /// default alignment is TopLeft.
        /// </summary>
        public TextAlignmentOptions alignment { get; set; }
        public UnityEngine.Vector4 margin { get; set; }
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class KeyControl
    {
        readonly Keyboard _keyboard;
        readonly Key _key;

        internal KeyControl(Keyboard keyboard, Key key)
        {
            _keyboard = keyboard;
            _key = key;
        }

        public bool wasPressedThisFrame => _keyboard.pressed == _key;
    }

    public class Keyboard
    {
        /// <summary>
        /// Only one key can be pressed per frame here, and a second Press before the next frame
        /// replaces the first; the Input System tracks every key separately.
        /// </summary>
        Key _next;
        internal Key pressed;

        /// <summary>
        /// Never null here, unlike the Input System's Keyboard.current, which is null while no
        /// keyboard is present.
        /// </summary>
        public static Keyboard current { get; } = new();

        public KeyControl this[Key key] => key == Key.None ? throw new ArgumentOutOfRangeException(nameof(key)) : new KeyControl(this, key);
        public KeyControl escapeKey => this[Key.Escape];

        /// <summary>Host: the key is pressed during the next frame.</summary>
        public void Press(Key key) => _next = key;

        internal void BeginFrame()
        {
            pressed = _next;
            _next = Key.None;
        }
    }
}
