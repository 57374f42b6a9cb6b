/*
 * Drives the orthographic world camera. Mouse wheel, mouse drag, one-finger drag and two-finger
 * pinch set a wanted zoom (orthographic size) and a wanted position. LateUpdate then eases the
 * real camera toward those targets every frame. Every setter clamps zoom to minZoom..maxZoom and
 * clamps the position so the whole view stays inside cameraRect. The enabled instance is published
 * as currentIsoCam, and a speed passed to SetWantedZoomAndPosition starts a locked transition that
 * frees the camera once it arrives.
 */
using System;
using UnityEngine;
using iTween = iTweenable.iTween;

namespace Bellanor
{
	public class IsoCamera : MonoBehaviour
	{
		public enum CameraMode
		{
			Free,
			Locked
		}

		/// <summary>
		/// Set in OnEnable and cleared in OnDisable; the asserts there expect at most one enabled
		/// instance at a time.
		/// </summary>
		private static IsoCamera _currentIsoCam = null;
		public Camera _isoCamera;
		private Vector2 _startTouchMove;
		private Vector3 _startTouchMoveCam;
		private bool _cameraMoving = false;

		public float minZoom = 12;
		public float maxZoom = 30;

		public float mouseSpeed = 8.0f;

		public float zoomSpeed = 10;
		private bool _inTransition = false;
		/// <summary>
		/// World-space bounds the visible area must stay within; x and y are the minimum corner.
		/// </summary>
		public Rect cameraRect = new Rect(0f, 0f, 1280f, 800f);
		public CameraMode cameraMode = CameraMode.Free;
		private CameraAspectRatio _camAspectRatio;

		/// <summary>
		/// zoomSpeed saved at Start and restored when a speed-overridden transition ends.
		/// </summary>
		private float _speedToRestore = -1;

		private float _startZoom; //The zoom when the pinch/zoom gesture started
		private float _startPinchDistance; //The distance between the 2 fingers when the pinch/zoom gesture started

		public bool ForceCameraLock = false;

	    private float _wantedZoom;
	    private Vector3 _wantedPosition;

		/// <summary>
		/// Every assignment fires onWantedZoomChange with the new value, including the first one
		/// made in Start.
		/// </summary>
		public float wantedZoom
		{
			get
			{
				return _wantedZoom;
			}
			set
			{
				_wantedZoom = value;
				Bellanor.Utils.Fire(onWantedZoomChange, _wantedZoom);
			}
		}

	    public Action<float> onWantedZoomChange;
	    
	    public static IsoCamera currentIsoCam { 
			get 
			{
				return _currentIsoCam;
			}
		}
		public Vector3 position 
		{
			get 
			{
				return _isoCamera.transform.position;
			}
		}

	    public float zoom
	    {
	        get { return _isoCamera.orthographicSize; }
	    }

	    public void OnEnable()
		{
			Debug.Assert(_currentIsoCam == null);
			_currentIsoCam = this;
		}

		public void OnDisable()
		{
			Debug.Assert(_currentIsoCam == this);
			_currentIsoCam = null;
		}

		void Start()
		{
			// Targets start at the camera's current state so the easing in LateUpdate holds still
			// until input arrives.
			wantedZoom = _isoCamera.orthographicSize;
			_wantedPosition = _isoCamera.transform.position;
			_speedToRestore = zoomSpeed;

			// Adds a CameraAspectRatio, which applies the WindowManager ratio to the camera on
			// this GameObject.
			_camAspectRatio = gameObject.AddComponent<CameraAspectRatio>();
	    }

	    /// <summary>
	    /// Frames worldRect inside screenRect, where screenRect is read as fractions of the screen.
	    /// The visible height becomes worldRect.height / screenRect.height, and the camera is
	    /// offset so worldRect.position falls at screenRect's centre. E.g. a world height of 10 in
	    /// a screen rect 0.5 high gives a size of 10. A rect centred at x 0.25 on a 2:1 screen is
	    /// 40 units wide, so the camera sits 0.25 × 40 = 10 units right of worldRect.position.
	    /// </summary>
	    public void Zoom(Rect screenRect, Rect worldRect)
	    {
	      
	        float vertical = worldRect.height / screenRect.height;
	        float halfVertical = vertical / 2.0f;

	        float asp = ((float)Screen.width / (float)Screen.height);

	        float horizontal = vertical * asp;

	        float screenPosXOffs = (0.5f - screenRect.center.x) * horizontal;
	        float screenPosYOffs = (0.5f - screenRect.center.y) * vertical;

	        Vector3 cameraPointOffset = new Vector3(screenPosXOffs, screenPosYOffs, 0);

	        Vector3 cameraPointInWorld = new Vector3(worldRect.position.x, worldRect.position.y, _isoCamera.transform.position.z);
	        Vector3 cameraPoint = cameraPointInWorld + cameraPointOffset;

	        SetWantedZoomAndPosition(halfVertical, cameraPoint.x, cameraPoint.y);
	    }

	    void LateUpdate()
		{
			// Only Game input mode moves the camera; otherwise even the smoothing below is
			// skipped.
			if (Game.instance.inputManager.mode != InputManager.Mode.Game)
			{
				return;
			}

			// Wheel and press input made while the pointer is over UI are ignored.
			bool overloped = Game.instance.inputManager.uiIsOver;

			if (cameraMode != CameraMode.Locked && !ForceCameraLock)
			{
				float z = Input.GetAxis("Mouse ScrollWheel");
				if (z != 0 && !overloped)
				{
					// A positive wheel value shrinks the size, zooming in. SetZoom applies the new
					// size at once instead of easing toward it.
					float newZoom = z * -mouseSpeed + _isoCamera.orthographicSize;
					SetZoom(
						newZoom
					);
				}

				float x = 0;
				float y = 0;
				float camX = _isoCamera.transform.localPosition.x;
				float camY = _isoCamera.transform.localPosition.y;

				// A press that starts over UI clears _cameraMoving, which blocks both mouse
				// dragging and touch panning until the next press off the UI.
				if (Input.GetMouseButtonDown(0))
				{
					if (!overloped)
					{
						_startTouchMove = Input.mousePosition;
						_startTouchMoveCam = _isoCamera.transform.localPosition;_cameraMoving = true;
					}
					else
					{
						_cameraMoving = false;
					}
				}

				int touchCount = Input.touches.Length;
				if(touchCount > 0 && _cameraMoving)
				{
					if(touchCount == 1)
					{
						Touch t = Input.touches[0];
						if (t.phase == TouchPhase.Began)
						{
							_startTouchMove = t.position;
							_startTouchMoveCam = _isoCamera.transform.localPosition;
						}
						else if (t.phase == TouchPhase.Moved)
						{
							// The pan offset is the world distance between the rays through the
							// start point and the current point, negated so the ground follows the
							// finger.
							Ray r = _isoCamera.ScreenPointToRay(_startTouchMove);
							Ray tr = _isoCamera.ScreenPointToRay(t.position);
							Vector3 delta = tr.origin - r.origin;
							x = delta.x * -1;
							y = delta.y * -1;

							camX = _startTouchMoveCam.x + x;
							camY = _startTouchMoveCam.y + y;
							SetWantedZoomAndPosition(_isoCamera.orthographicSize, camX, camY);
						}
					}
					else if(touchCount == 2)
					{
						Touch t1 = Input.GetTouch(0);
						Touch t2 = Input.GetTouch(1);
						
						// When one of two fingers lifts, the pan restarts from the remaining
						// finger and the camera's current spot, so the drag continues without a
						// jump.
						if (t1.phase == TouchPhase.Ended || t1.phase == TouchPhase.Canceled)
						{
							_startTouchMove = t2.position;
							_startTouchMoveCam = _isoCamera.transform.localPosition;
							return;
						}
						else if (t2.phase == TouchPhase.Ended || t2.phase == TouchPhase.Canceled)
						{
							_startTouchMove = t1.position;
							_startTouchMoveCam = _isoCamera.transform.localPosition;
							return;
						}
						
						if (t2.phase == TouchPhase.Began)
						{
							_startPinchDistance = (t1.position - t2.position).magnitude;
							_startZoom = _isoCamera.orthographicSize;
						}
						float distance = (t1.position - t2.position).magnitude;
						// The size factor is the squared distance ratio, moved halfway back toward
						// 1. Spreading the fingers to twice the start distance gives 0.25 → 0.625,
						// so size 20 becomes 12.5. Pinching to half the distance gives 4 → 2.5.
						float f = _startPinchDistance / distance;
						f *= f;
						f = (f - 1) * 0.5f + 1;
						float pinchZoom = (_startZoom * f);
						SetWantedZoomAndPosition(
							pinchZoom,
							_isoCamera.transform.position.x, 
							_isoCamera.transform.position.y);
					}
				}
				else if (Input.GetMouseButton(0) && _cameraMoving)
				{
					Ray r = _isoCamera.ScreenPointToRay(_startTouchMove);
					Ray tr = _isoCamera.ScreenPointToRay(Input.mousePosition);
					Vector3 delta = tr.origin - r.origin;
					x = delta.x * -1;
					y = delta.y * -1;

					camX = _startTouchMoveCam.x + x;
					camY = _startTouchMoveCam.y + y;
					SetWantedZoomAndPosition(_isoCamera.orthographicSize, camX, camY);
				}
			}

			// Exponential easing of position and size: with zoomSpeed 10 at 60 fps, each frame
			// closes about a sixth of the remaining gap.
			_isoCamera.transform.localPosition = Vector3.Lerp(_isoCamera.transform.localPosition, _wantedPosition,
				Time.deltaTime * zoomSpeed);
			_isoCamera.orthographicSize = Mathf.Lerp(_isoCamera.orthographicSize, wantedZoom, Time.deltaTime * zoomSpeed);

			if (_inTransition)
			{
				// Unity's Vector3 equality is approximate, so the transition ends once the camera
				// is within a tiny distance of the target. Until then it stays Locked at the
				// overridden speed.
				if (_isoCamera.transform.localPosition == _wantedPosition)
				{
					zoomSpeed = _speedToRestore;
					cameraMode = CameraMode.Free;
					_inTransition = false;
				}
			}
		}

		/// <summary>
		/// Applies the clamped zoom immediately and re-clamps the current position against the
		/// bounds for that size.
		/// </summary>
		public void SetZoomAndPostion(float zoom, float x, float y)
		{
			Bellanor.CMath.LimitRange<float>(minZoom, ref zoom, maxZoom);
			wantedZoom = zoom;
			_isoCamera.orthographicSize = zoom;
			SetPosition( _isoCamera.transform.localPosition.x, _isoCamera.transform.localPosition.y);
		}

	    /// <summary>
	    /// Replaces the bounds and zoom limits, then re-clamps the wanted zoom and the current
	    /// position so the camera obeys the new limits at once.
	    /// </summary>
	    public void SetOverwriteSettings(Rect rect, float minZoom, float maxZoom)
	    {
	        this.minZoom = minZoom;
	        this.maxZoom = maxZoom;
	        cameraRect = rect;
	        SetZoomAndPostion(wantedZoom, _isoCamera.transform.localPosition.x, _isoCamera.transform.localPosition.y);
	    }

	    public void SetZoom(float zoom)
		{
			Bellanor.CMath.LimitRange<float>(minZoom, ref zoom, maxZoom);
			wantedZoom = zoom;
			_isoCamera.orthographicSize = zoom;
			SetPosition(_isoCamera.transform.localPosition.x, _isoCamera.transform.localPosition.y);
		}

		/// <summary>
		/// Keeps the half-height (the size) and the half-width (size × aspect) inside cameraRect,
		/// then moves at once. E.g. rect (-35, 25, 110, 60) with size 12 on 16:10 gives a
		/// half-width of 19.2, so x ranges over -15.8..55.8 and y over 37..73. When the view is
		/// larger than the rect, max is raised to min, which pins the camera.
		/// </summary>
		public void SetPosition(float x, float y)
		{
	        float r = _isoCamera.orthographicSize;
	        float asp = (float)Screen.width / (float)Screen.height;
	        float horizontal = r * asp;

	        Vector2 minCamPos = new Vector2(cameraRect.xMin + horizontal, cameraRect.yMin + r);
	        Vector2 maxCamPos = new Vector2(cameraRect.xMax - horizontal, cameraRect.yMax - r);
	        maxCamPos = new Vector2(Mathf.Max(minCamPos.x, maxCamPos.x), Mathf.Max(minCamPos.y, maxCamPos.y));

	        Bellanor.CMath.LimitRange<float>(minCamPos.x, ref x, maxCamPos.x);
			Bellanor.CMath.LimitRange<float>(minCamPos.y, ref y, maxCamPos.y);

			_wantedPosition = new Vector3(x, y, _isoCamera.transform.localPosition.z);
			_isoCamera.transform.localPosition = _wantedPosition;
		}

		/// <summary>
		/// Uses the same clamping as SetPosition but with the requested zoom, and only sets the
		/// targets LateUpdate eases toward. A positive overrideSpeed also locks input until the
		/// target is reached.
		/// </summary>
		public void SetWantedZoomAndPosition(float zoom, float x, float y, float overrideSpeed = -1f)
	    {
	        Bellanor.CMath.LimitRange<float>(minZoom, ref zoom, maxZoom);
	        wantedZoom = zoom;

	        float r = zoom;
	        float asp = (float)Screen.width / (float)Screen.height;
	        float horizontal = r * asp;

	        Vector2 minCamPos = new Vector2(cameraRect.xMin + horizontal, cameraRect.yMin + r);
	        Vector2 maxCamPos = new Vector2(cameraRect.xMax - horizontal, cameraRect.yMax - r);
	        maxCamPos = new Vector2(Mathf.Max(minCamPos.x, maxCamPos.x), Mathf.Max(minCamPos.y, maxCamPos.y));

	        Bellanor.CMath.LimitRange<float>(minCamPos.x, ref x, maxCamPos.x);
			Bellanor.CMath.LimitRange<float>(minCamPos.y, ref y, maxCamPos.y);

			if (overrideSpeed > 0)
			{
				zoomSpeed = overrideSpeed;
				cameraMode = CameraMode.Locked;
				_inTransition = true;
			}
			_wantedPosition = new Vector3(x, y, _isoCamera.transform.localPosition.z);
		}

		/// <summary>
		/// Clamps zoom and position in place against the same bounds, but without raising max to
		/// min.
		/// </summary>
		private void Clip(ref float x, ref float y, ref float zoom)
		{
	        Bellanor.CMath.LimitRange<float>(minZoom, ref zoom, maxZoom);

	        float r = zoom;
	        float asp = (float)Screen.width / (float)Screen.height;
	        float horizontal = r * asp;

	        Vector2 minCamPos = new Vector2(cameraRect.xMin + horizontal, cameraRect.yMin + r);
	        Vector2 maxCamPos = new Vector2(cameraRect.xMax - horizontal, cameraRect.yMax - r);

	        Bellanor.CMath.LimitRange<float>(minCamPos.x, ref x, maxCamPos.x);
			Bellanor.CMath.LimitRange<float>(minCamPos.y, ref y, maxCamPos.y);
		}
	}
}
