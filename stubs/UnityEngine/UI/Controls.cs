// Stand-in for UnityEngine.UI's controls (Selectable, Button, Toggle, Slider): no input of their own;
// they keep their values and their events really call the listeners. Event objects are per instance
// (made on first use; dropped from a copy in OnEngineAdded), so an Instantiate copy does not share
// the runtime listeners, as in Unity.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class Selectable : UIBehaviour
    {
        public bool interactable = true;
        public Graphic targetGraphic;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        [NonSerialized] ButtonClickedEvent m_OnClick;

        public ButtonClickedEvent onClick
        {
            get => m_OnClick ??= new ButtonClickedEvent();
            set => m_OnClick = value;
        }

        internal override void OnEngineAdded() { base.OnEngineAdded(); m_OnClick = null; }
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }

        public Graphic graphic;
        bool m_IsOn;
        [NonSerialized] ToggleEvent m_OnValueChanged;

        public ToggleEvent onValueChanged
        {
            get => m_OnValueChanged ??= new ToggleEvent();
            set => m_OnValueChanged = value;
        }

        internal override void OnEngineAdded() { base.OnEngineAdded(); m_OnValueChanged = null; }

        /// <summary>Setting a different value calls onValueChanged.</summary>
        public bool isOn
        {
            get => m_IsOn;
            set
            {
                if (m_IsOn == value) return;
                // A change only calls the listeners here, and graphic is left as it is; Unity's
                // Toggle also fades graphic in or out to match the new value.
                m_IsOn = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value) => m_IsOn = value;
    }

    public class Slider : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

        public class SliderEvent : UnityEvent<float> { }

        public RectTransform fillRect;
        public RectTransform handleRect;
        Direction m_Direction = Direction.LeftToRight;
        float m_MinValue;
        float m_MaxValue = 1f;
        float m_Value;
        [NonSerialized] SliderEvent m_OnValueChanged;

        public SliderEvent onValueChanged
        {
            get => m_OnValueChanged ??= new SliderEvent();
            set => m_OnValueChanged = value;
        }

        internal override void OnEngineAdded() { base.OnEngineAdded(); m_OnValueChanged = null; }

        public Direction direction { get => m_Direction; set { m_Direction = value; UpdateVisuals(); } }
        public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value, true); } }
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value, true); } }

        /// <summary>Clamped to [minValue, maxValue]; a change calls onValueChanged.</summary>
        public float value { get => m_Value; set => Set(value, true); }

        public void SetValueWithoutNotify(float input) => Set(input, false);

        void Set(float input, bool notify)
        {
            float v = Mathf.Clamp(input, Mathf.Min(m_MinValue, m_MaxValue), Mathf.Max(m_MinValue, m_MaxValue));
            bool changed = m_Value != v;
            m_Value = v;
            UpdateVisuals();
            if (changed && notify) onValueChanged.Invoke(v);
        }

        /// <summary>The fill stretches from the start edge to the value; the handle sits at the value.</summary>
        void UpdateVisuals()
        {
            float n = Mathf.Approximately(m_MinValue, m_MaxValue) ? 0f : Mathf.InverseLerp(m_MinValue, m_MaxValue, m_Value);
            bool vertical = m_Direction == Direction.BottomToTop || m_Direction == Direction.TopToBottom;
            bool reverse = m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom;
            float at = reverse ? 1f - n : n;
            if (fillRect != null)
            {
                float lo = reverse ? at : 0f, hi = reverse ? 1f : at;
                fillRect.anchorMin = vertical ? new Vector2(0f, lo) : new Vector2(lo, 0f);
                fillRect.anchorMax = vertical ? new Vector2(1f, hi) : new Vector2(hi, 1f);
            }
            if (handleRect != null)
            {
                handleRect.anchorMin = vertical ? new Vector2(0f, at) : new Vector2(at, 0f);
                handleRect.anchorMax = vertical ? new Vector2(1f, at) : new Vector2(at, 1f);
            }
        }
    }
}
