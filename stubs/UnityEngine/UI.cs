// Stand-in for the Unity engine API, written for this repository (the engine itself is not rebuilt).
// UI components as plain holders of what is set on them; nothing is drawn or laid out. Events fire
// as in Unity: Button.onClick on a click, Toggle and Slider onValueChanged when their value changes.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
	/// <summary>Root of a UI hierarchy (nothing is drawn).</summary>
	public sealed class Canvas : Behaviour
	{
	}

	/// <summary>Alpha and interaction switches for a UI subtree; interactable=false makes the Selectables below it not interactable.</summary>
	public sealed class CanvasGroup : Behaviour
	{
		float m_alpha = 1f;

		public float alpha
		{
			get { return m_alpha; }
			set { m_alpha = Mathf.Clamp01(value); }
		}

		public bool interactable { get; set; } = true;

		public bool blocksRaycasts { get; set; } = true;
	}

	/// <summary>Per-element render state of UI graphics (its alpha).</summary>
	public sealed class CanvasRenderer : Component
	{
		float m_alpha = 1f;

		public void SetAlpha(float alpha) { m_alpha = alpha; }

		public float GetAlpha() { return m_alpha; }
	}
}

namespace UnityEngine.UI
{
	[RequireComponent(typeof(CanvasRenderer))]
	public abstract class Graphic : UIBehaviour
	{
		Color m_color = Color.white;
		Material m_material;
		static Material s_defaultMaterial;

		public virtual Color color
		{
			get { return m_color; }
			set { m_color = value; }
		}

		/// <summary>The material set, or a shared blank "UI/Default" material.</summary>
		public virtual Material material
		{
			get
			{
				if (m_material != null)
					return m_material;
				if (s_defaultMaterial == null)
					s_defaultMaterial = new Material(Shader.Find("UI/Default"));
				return s_defaultMaterial;
			}
			set { m_material = value; }
		}

		public virtual bool raycastTarget { get; set; } = true;

		public RectTransform rectTransform { get { return transform as RectTransform; } }

		public virtual void SetNativeSize() { }
	}

	public class Image : Graphic
	{
		public enum Type
		{
			Simple,
			Tiled = 2,
			Filled = 3,
		}

		float m_fillAmount = 1f;

		public Sprite sprite { get; set; }

		public Type type { get; set; }

		public float fillAmount
		{
			get { return m_fillAmount; }
			set { m_fillAmount = Mathf.Clamp01(value); }
		}

		/// <summary>Sizes the rect to the sprite's pixel size.</summary>
		public override void SetNativeSize()
		{
			if (sprite == null || rectTransform == null)
				return;
			var r = sprite.rect;
			rectTransform.anchorMax = rectTransform.anchorMin;
			rectTransform.sizeDelta = new Vector2(r.width, r.height);
		}
	}

	public class RawImage : Graphic
	{
		public Texture texture { get; set; }
	}

	public class Text : Graphic
	{
		string m_text = "";

		public virtual string text
		{
			get { return m_text; }
			set { m_text = value ?? ""; }
		}

		public int fontSize { get; set; } = 14;
	}

	/// <summary>Base of interactive controls.</summary>
	public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler
	{
		public bool interactable { get; set; } = true;

		Graphic m_targetGraphic;

		// on a blank prefab the graphic its prefab would have set is a blank Image
		public Graphic targetGraphic
		{
			get
			{
				if (m_targetGraphic == null && gameObject.m_isPlaceholder)
					m_targetGraphic = gameObject.GetComponent<Image>();
				return m_targetGraphic;
			}
			set { m_targetGraphic = value; }
		}

		/// <summary>interactable, and not switched off by a CanvasGroup on this object or above.</summary>
		public virtual bool IsInteractable()
		{
			if (!interactable)
				return false;
			for (var t = transform; t != null; t = t.parent)
			{
				foreach (var g in t.gameObject.GetComponents<CanvasGroup>())
				{
					if (g.enabled && !g.interactable)
						return false;
				}
			}
			return true;
		}

		public virtual void OnPointerDown(PointerEventData eventData) { }

		public virtual void OnPointerUp(PointerEventData eventData) { }

		public virtual void OnPointerEnter(PointerEventData eventData) { }

		public virtual void OnPointerExit(PointerEventData eventData) { }
	}

	public class Button : Selectable, IPointerClickHandler
	{
		[Serializable]
		public class ButtonClickedEvent : UnityEvent
		{
		}

		ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

		public ButtonClickedEvent onClick
		{
			get { return m_OnClick; }
			set { m_OnClick = value; }
		}

		/// <summary>A left click on an active, interactable button invokes onClick.</summary>
		public virtual void OnPointerClick(PointerEventData eventData)
		{
			if (eventData != null && eventData.button != PointerEventData.InputButton.Left)
				return;
			if (!IsActive() || !IsInteractable())
				return;
			m_OnClick.Invoke();
		}
	}

	public class Toggle : Selectable, IPointerClickHandler
	{
		[Serializable]
		public class ToggleEvent : UnityEvent<bool>
		{
		}

		bool m_IsOn;
		ToggleGroup m_Group;

		public ToggleEvent onValueChanged = new ToggleEvent();

		/// <summary>Membership in a group: turning one toggle on turns the others off.</summary>
		public ToggleGroup group
		{
			get { return m_Group; }
			set
			{
				if (m_Group != null)
					m_Group.Unregister(this);
				m_Group = value;
				if (m_Group != null && IsActive())
				{
					m_Group.Register(this);
					if (m_IsOn)
						m_Group.NotifyOn(this, true);
				}
			}
		}

		/// <summary>Setting a new value invokes onValueChanged (and switches off the others of the group).</summary>
		public bool isOn
		{
			get { return m_IsOn; }
			set { Set(value, true); }
		}

		internal void Set(bool value, bool sendCallback)
		{
			if (m_IsOn == value)
				return;
			m_IsOn = value;
			if (m_Group != null && IsActive())
			{
				if (m_IsOn || !m_Group.AnyOn())
				{
					m_IsOn = true;
					m_Group.NotifyOn(this, sendCallback);
				}
			}
			if (sendCallback)
				onValueChanged.Invoke(m_IsOn);
		}

		/// <summary>A left click on an active, interactable toggle flips isOn.</summary>
		public virtual void OnPointerClick(PointerEventData eventData)
		{
			if (eventData != null && eventData.button != PointerEventData.InputButton.Left)
				return;
			if (!IsActive() || !IsInteractable())
				return;
			isOn = !isOn;
		}

		internal override void EngineOnEnable()
		{
			base.EngineOnEnable();
			if (m_Group != null)
			{
				m_Group.Register(this);
				if (m_IsOn)
					m_Group.NotifyOn(this, false);
			}
		}

		internal override void EngineOnDisable()
		{
			if (m_Group != null)
				m_Group.Unregister(this);
			base.EngineOnDisable();
		}
	}

	/// <summary>Keeps at most one of its toggles on (and, as in Unity by default, one stays on once any was on).</summary>
	public class ToggleGroup : UIBehaviour
	{
		[NonSerialized]
		readonly List<Toggle> m_Toggles = new List<Toggle>();

		internal void Register(Toggle toggle)
		{
			if (!m_Toggles.Contains(toggle))
				m_Toggles.Add(toggle);
		}

		internal void Unregister(Toggle toggle) { m_Toggles.Remove(toggle); }

		internal void NotifyOn(Toggle toggle, bool sendCallback)
		{
			foreach (var t in m_Toggles.ToArray())
			{
				if (t != toggle)
					t.Set(false, sendCallback);
			}
		}

		internal bool AnyOn()
		{
			foreach (var t in m_Toggles)
				if (t.isOn)
					return true;
			return false;
		}
	}

	public class Slider : Selectable
	{
		[Serializable]
		public class SliderEvent : UnityEvent<float>
		{
		}

		float m_Value;
		float m_MinValue;
		float m_MaxValue = 1f;

		public SliderEvent onValueChanged = new SliderEvent();

		public float minValue
		{
			get { return m_MinValue; }
			set
			{
				m_MinValue = value;
				Set(m_Value);
			}
		}

		public float maxValue
		{
			get { return m_MaxValue; }
			set
			{
				m_MaxValue = value;
				Set(m_Value);
			}
		}

		/// <summary>Clamped to [minValue, maxValue]; a change invokes onValueChanged.</summary>
		public virtual float value
		{
			get { return m_Value; }
			set { Set(value); }
		}

		void Set(float input)
		{
			var v = m_MinValue <= m_MaxValue ? Mathf.Clamp(input, m_MinValue, m_MaxValue) : Mathf.Clamp(input, m_MaxValue, m_MinValue);
			if (m_Value == v)
				return;
			m_Value = v;
			onValueChanged.Invoke(v);
		}
	}

	public class Scrollbar : Selectable
	{
		float m_Value;
		float m_Size = 0.2f;

		/// <summary>Clamped to [0, 1].</summary>
		public float value
		{
			get { return m_Value; }
			set { m_Value = Mathf.Clamp01(value); }
		}

		/// <summary>Clamped to [0, 1].</summary>
		public float size
		{
			get { return m_Size; }
			set { m_Size = Mathf.Clamp01(value); }
		}
	}

	public class ScrollRect : UIBehaviour
	{
		public RectTransform content { get; set; }

		/// <summary>0 = left; kept as set (no layout).</summary>
		public float horizontalNormalizedPosition { get; set; }

		/// <summary>1 = top; kept as set (no layout).</summary>
		public float verticalNormalizedPosition { get; set; } = 1f;
	}

	public class InputField : Selectable
	{
		public delegate char OnValidateInput(string text, int charIndex, char addedChar);

		string m_Text = "";

		public OnValidateInput onValidateInput { get; set; }

		public string text
		{
			get { return m_Text; }
			set { m_Text = value ?? ""; }
		}
	}

	public class Dropdown : Selectable
	{
		[Serializable]
		public class OptionData
		{
			public OptionData(string text, Sprite image)
			{
				this.text = text;
				this.image = image;
			}

			public string text { get; set; }

			public Sprite image { get; set; }
		}
	}

	public class Mask : UIBehaviour
	{
		public RectTransform rectTransform { get { return transform as RectTransform; } }
	}

	public class VerticalLayoutGroup : UIBehaviour
	{
		public float spacing { get; set; }

		public bool childForceExpandWidth { get; set; } = true;

		public bool childForceExpandHeight { get; set; } = true;
	}

	public class ContentSizeFitter : UIBehaviour
	{
		public enum FitMode
		{
			Unconstrained,
			PreferredSize = 2,
		}

		public FitMode horizontalFit { get; set; }

		public FitMode verticalFit { get; set; }
	}

	public class AspectRatioFitter : UIBehaviour
	{
		public float aspectRatio { get; set; } = 1f;
	}

	public class LayoutElement : UIBehaviour
	{
		public float preferredWidth { get; set; } = -1f;
	}
}
