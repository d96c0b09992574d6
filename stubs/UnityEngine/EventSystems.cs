// Stand-in for the Unity engine API, written for this repository (the engine itself is not rebuilt).
// Event system: handler interfaces, event data, EventSystem.current. There is no pointer raycasting;
// the host delivers pointer events by calling the handlers (e.g. button.OnPointerClick(data)).
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
	public interface IEventSystemHandler
	{
	}

	public interface IPointerEnterHandler : IEventSystemHandler
	{
		void OnPointerEnter(PointerEventData eventData);
	}

	public interface IPointerExitHandler : IEventSystemHandler
	{
		void OnPointerExit(PointerEventData eventData);
	}

	public interface IPointerDownHandler : IEventSystemHandler
	{
		void OnPointerDown(PointerEventData eventData);
	}

	public interface IPointerUpHandler : IEventSystemHandler
	{
		void OnPointerUp(PointerEventData eventData);
	}

	public interface IPointerClickHandler : IEventSystemHandler
	{
		void OnPointerClick(PointerEventData eventData);
	}

	public interface IBeginDragHandler : IEventSystemHandler
	{
		void OnBeginDrag(PointerEventData eventData);
	}

	public interface IDragHandler : IEventSystemHandler
	{
		void OnDrag(PointerEventData eventData);
	}

	public interface IEndDragHandler : IEventSystemHandler
	{
		void OnEndDrag(PointerEventData eventData);
	}

	public interface IDropHandler : IEventSystemHandler
	{
		void OnDrop(PointerEventData eventData);
	}

	/// <summary>Base of the UI components.</summary>
	public abstract class UIBehaviour : MonoBehaviour
	{
		public virtual bool IsActive() { return isActiveAndEnabled; }
	}

	public class BaseEventData
	{
		public BaseEventData(EventSystem eventSystem) { }
	}

	/// <summary>A pointer event the host builds and passes to the handlers.</summary>
	public class PointerEventData : BaseEventData
	{
		public enum InputButton
		{
			Left,
		}

		public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

		public Vector2 delta { get; set; }

		public InputButton button { get; set; }
	}

	/// <summary>The most recently enabled one is current.</summary>
	public class EventSystem : UIBehaviour
	{
		static readonly List<EventSystem> s_systems = new List<EventSystem>();

		public static EventSystem current { get { return s_systems.Count > 0 ? s_systems[s_systems.Count - 1] : null; } }

		internal override void EngineOnEnable()
		{
			base.EngineOnEnable();
			s_systems.Remove(this);
			s_systems.Add(this);
		}

		internal override void EngineOnDisable()
		{
			s_systems.Remove(this);
			base.EngineOnDisable();
		}
	}

	public class StandaloneInputModule : UIBehaviour
	{
	}
}
