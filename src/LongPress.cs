/*
 * Turns pointer down and up events plus a per-frame timer into click, long-press start, long-press
 * end and drag callbacks. OnPointerDown starts the timer, and Update fires onLongPressStart once
 * the timer reaches longPressThreshold. OnPointerUp fires onLongPressEnd if that happened and
 * onClickEvent otherwise, then resets the timer and both flags.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Bellanor
{
	public class LongPress : UIBehaviour, IEventSystemHandler, IPointerDownHandler, IPointerUpHandler, 
	IDragHandler
	{
		private float _deltaTime;
		private bool _isPressing;
		private bool _isLongPressing;

		public System.Action onLongPressStart;
		public System.Action onLongPressEnd;
		public System.Action onClickEvent;
		public System.Action<PointerEventData> onDragEvent;

		/// <summary>
		/// Seconds a press must be held before it counts as a long press.
		/// </summary>
		public float longPressThreshold = 0.5f;

		public bool isLongPressing
		{
			get {
				return _isLongPressing;
			}
		}

		/// <summary>
		/// Disabling ends any press, so a long press always gets its end event, and no click
		/// fires.
		/// </summary>
		protected override void OnDisable ()
		{
			if (_isLongPressing) {
				// OnPointerUp does not read its argument, so null is passed; it fires the end
				// event and resets the state.
				this.OnPointerUp(null);
			} else {
				_isPressing = false;
				_deltaTime = 0.0f;
			}
		}

		#region IDragHandler implementation

		public void OnDrag (PointerEventData eventData)
		{
			// Drags are forwarded only while a long press is active.
			if (onDragEvent != null && _isLongPressing) {
				Utils.Fire<PointerEventData>(onDragEvent, eventData);
			}
		}

		#endregion

		#region IPointerDownHandler implementation

		public void OnPointerDown (PointerEventData eventData)
		{
			_isPressing = true;
			_deltaTime = 0.0f;
		}

		#endregion

		#region IPointerUpHandler implementation

		public void OnPointerUp (PointerEventData eventData)
		{
			if (_isLongPressing) {
				if (onLongPressEnd != null) {
					Utils.Fire(onLongPressEnd);
				}
			} else {
				if (onClickEvent != null) {
					Utils.Fire(onClickEvent);
				}
			}

			_isPressing = false;
			_isLongPressing = false;
			_deltaTime = 0.0f;
		}
		
		#endregion
		void Update()
		{
			if (_isPressing) {

				// The threshold is checked before this frame's time is added, so the start event
				// fires on the first Update after the accumulated time reaches it.
				if (_deltaTime >= longPressThreshold && !_isLongPressing) {
					_isLongPressing = true;
					Utils.Fire (onLongPressStart);
				}

				_deltaTime += Time.deltaTime;
			}
		}
	}
}
