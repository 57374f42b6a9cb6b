/*
 * Sends left-mouse input on the isometric world to the topmost InputBehaviour under the pointer.
 * Each frame, InputManager.Update casts a ray through the current IsoCamera and picks the hit with
 * the highest sorting order. It then calls that object's press, click, drag-release or long-press
 * entry point, skipping presses and releases that land on UI, which is found by an EventSystem
 * raycast. InputBehaviour subclasses override the protected OnInput hooks, and every public entry
 * point does nothing while enableInput is false. FocusOnObject limits hits to one object until
 * UnFocus.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using System.Collections.Generic;

namespace Bellanor
{
	public abstract class InputBehaviour : MonoBehaviour
	{
        public const float MOUSE_DRAG_THRESHOLD = 1875;
		public delegate void clickEvent();
		public clickEvent OnMouseUp;
		
		private bool _enableInput = true;
		
		public bool enableInput
		{
			get
			{
				return _enableInput;
			}

			set
			{
				_enableInput = value;
			}
		}

		protected virtual void OnInputMouseDown(){}

		protected virtual void OnInputMouseUpAsButton(){}

		protected virtual void OnInputMouseUpAfterDrag(){}
		
		protected virtual void OnInputLongPress(){}

		protected virtual void Start()
		{
			// Input starts disabled while the game is visiting; this needs Game.instance to exist
			// at Start.
			_enableInput = !Game.instance.visiting;
		}
				
		public void OnMouseUpWithThreshold()
		{
			if(!_enableInput)
			{
				return;
			}

			// The virtual hook runs before the OnMouseUp delegate.
			OnInputMouseUpAsButton();
			
			if(OnMouseUp != null)
			{
				OnMouseUp();
			}
		}

		public void OnMouseUpAfterDrag()
		{
			if(!_enableInput)
			{
				return;
			}
			
			OnInputMouseUpAfterDrag();
		}

        public void OnMouseDownWithThreshold()
		{
			if(!_enableInput)
			{
				return;
			}

			OnInputMouseDown();
		}
		
		public void OnLongPress()
		{
			if(!_enableInput)
			{
				return;
			}
			
			OnInputLongPress();
		}
	}

	public partial class InputManager : MonoBehaviour
    {	
		public enum Mode
		{
			Game,
			UIExclusive,
		}
		
		/// <summary>
		/// Compared with a squared pixel distance, so a move of 25 pixels or more counts as a drag
		/// (25² = 625).
		/// </summary>
		private const float MOUSE_DRAG_THRESHOLD = 625;
		/// <summary>
		/// Seconds the button must be held without moving before a long press fires.
		/// </summary>
		private const float LONG_PRESS_TIME = 0.25f;
		
		protected bool _isMouseDown = false;
		protected Vector3 _startMousePosition;

		public bool uiIsOver
        {
            get
            {
				return _isUiOver;
			}
		}

		private InputBehaviour _focusInput;

        InputBehaviour FindTopMostCollider(Ray worlddPos)
        {
            RaycastHit2D[] hit = Physics2D.GetRayIntersectionAll(worlddPos);
            GameObject selectedGameObject = null;
            // -10000 is only a starting value; the selectedGameObject == null test lets the first
            // ranked hit win whatever its order.
            float selectedGameObjectOrder = -10000;
			
			// if an object is already focused, select it
			if(_focusInput != null)
			{
				// While an object is focused, only the focused behaviour can be returned, and only
				// if the ray hits it; every other object is ignored.
				foreach(RaycastHit2D h in hit)
				{
					InputBehaviour input = h.transform.GetComponentInChildren<InputBehaviour>();
					if(input == _focusInput)
					{
						return input;
					}
				}
				
				// no object selected ?? return null
				return null;
			}
			
			foreach(RaycastHit2D h in hit)
            {	
                IsoSorting iso = h.transform.gameObject.GetComponent<IsoSorting>();
                
                if(iso != null)
                {
					// Isometric objects rank by sortingOrder plus SortingOffset; for example,
					// order 5 with offset 2 gives 7, which beats a plain sprite at order 6.
					float v = iso.sortingOrder + iso.SortingOffset;
					if(selectedGameObject == null || v > selectedGameObjectOrder )
					{
						selectedGameObject = h.transform.gameObject;
						selectedGameObjectOrder = v;
					}
				}
                else
                {
                    // Hits without IsoSorting fall back to their SpriteRenderer order; hits with
                    // neither component are skipped.
                    SpriteRenderer sr = h.transform.gameObject.GetComponent<SpriteRenderer>();
                    if(sr != null)
                    {
                        // Ties keep the earlier hit, because only a strictly greater order
                        // replaces it.
                        if(selectedGameObject == null || sr.sortingOrder > selectedGameObjectOrder)
						{
							selectedGameObject = h.transform.gameObject;
							selectedGameObjectOrder = sr.sortingOrder;
						}
					}
				}
			}
			
			if(selectedGameObject != null)
			{
				// The behaviour may sit on a child of the hit object.
				InputBehaviour input = selectedGameObject.GetComponentInChildren<InputBehaviour>();
				if(input != null)
				{
					return input;
				}
			}
			
			return null;
		}
		
        void LateUpdate()
        {
			// Refreshes the UI flag even in UIExclusive mode or with no camera, the cases where
			// Update returns early.
			if(Input.GetMouseButtonDown(0) || Input.GetMouseButtonUp(0))
			{
	          	_isUiOver = UiIsOver();
			}
		}
		
        void Update()
        {	
			// Read every frame, so a camera switch takes effect at once.
			_worldCamera = IsoCamera.currentIsoCam;
			
			if(_mode == Mode.UIExclusive || _worldCamera == null)
			{
				return;
			}
			
			Ray mouseRayOnScreen = _worldCamera.camera.ScreenPointToRay(Input.mousePosition);
			
            // The UI test is taken only on press and release, not while dragging.
            if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonUp(0))
            {
	          	_isUiOver = UiIsOver();
			}
            
			// if mouse down
			if (Input.GetMouseButtonDown(0) && !_isUiOver)
            {
                // onMouseDownNotOverUi fires before the hit test, whether or not an object is hit.
                Utils.Fire(onMouseDownNotOverUi);
				_isMouseDown = true;
				
				InputBehaviour input = FindTopMostCollider(mouseRayOnScreen);
				if(input != null)
				{
					input.OnMouseDownWithThreshold();
				}
				
				// The start position is recorded only for presses off UI, and HasMouseMoved
				// measures from it.
				_startMousePosition = Input.mousePosition;
            }
            
			// if mouse up and mouse was down
			else if (Input.GetMouseButtonUp(0) && !_isUiOver)
            {
				Utils.Fire(onMouseUpNotOverUi);
				
				InputBehaviour input = FindTopMostCollider(mouseRayOnScreen);
				if(input != null)
				{
				    // A release after moving 25 pixels or more is a drag-release rather than a
				    // click. The object under the release point receives it, and that may not be
				    // the one that was pressed.
				    if(HasMouseMoved())
				    {
				        input.OnMouseUpAfterDrag();
				    }
				    else
				    {
				        input.OnMouseUpWithThreshold();
				    }
				}
				
				_isMouseDown = false;
					
				// Resets the long-press timer for the next press.
				_deltaTime = 0;
			}
			// if mouse is still down and has not moved
			else if(Input.GetMouseButton(0) && !_isUiOver && !HasMouseMoved())
			{
				// Hold time grows only while the pointer stays inside the drag threshold; moving
				// out stops the count but does not reset it.
				_deltaTime += Time.deltaTime;
				if(_deltaTime > LONG_PRESS_TIME)
				{
					InputBehaviour input = FindTopMostCollider(mouseRayOnScreen);
					if(input != null)
					{
						input.OnLongPress();
					}

					// Negative infinity keeps the sum below LONG_PRESS_TIME, so a long press fires
					// once per hold until a release resets the timer to 0.
					_deltaTime = float.NegativeInfinity;
				}
			}
			
			if(Input.GetMouseButtonUp(0))
			{
				// Every release, even one over UI, puts the camera back into free mode.
				_worldCamera.GetComponent<IsoCamera>().cameraMode = IsoCamera.CameraMode.Free;
			}
        }
		
		public void FocusOnObject(GameObject objectToFocus)
        {
			// Only the object itself is searched, not its children; if it has no InputBehaviour,
			// the result is null and nothing is focused.
			_focusInput = objectToFocus.GetComponent<InputBehaviour>();
        }
		
        public void UnFocus()
        {
			_focusInput = null;
        }
    }

    // Utils methods
    public partial class InputManager
    {
		public System.Action onModeChanged;
		public System.Action onMouseUpNotOverUi;
		public System.Action onMouseDownNotOverUi;
		
        private bool _isUiOver;

		private IsoCamera _worldCamera;
		
		private float _deltaTime = 0;
		
		private Mode _mode = Mode.Game;
		public Mode mode
		{
			get
			{
				return _mode;
			}
			
			set
			{
				// onModeChanged fires only when the mode actually changes.
				if(value != _mode)
				{
					_mode = value;
					Utils.Fire(onModeChanged);
				}
			}
		}
        
		private bool UiIsOver()
        {
			// Raycasts against every EventSystem raycaster at the mouse position; any result at
			// all counts as the pointer being over UI.
			PointerEventData cursor = new PointerEventData(EventSystem.current);
            cursor.position = new Vector2(Input.mousePosition.x,Input.mousePosition.y);
            
            List<RaycastResult> objectsHit = new List<RaycastResult>();
			EventSystem.current.RaycastAll(cursor, objectsHit);
			
            return objectsHit.Count>0;

        }
		
		private bool HasMouseMoved()
        {
            Vector3 v = Input.mousePosition - _startMousePosition;
            
            return v.sqrMagnitude >= MOUSE_DRAG_THRESHOLD;
		}
	}
}
