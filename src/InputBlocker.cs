/*
 * Tutorial overlay that dims the screen except around one target and blocks input outside it.
 * Focus turns a UI rect or a 2D collider into world min and max corners. FocusInternal converts
 * them, sizes four blocker rects, passes the hole to the shader through _Rect, starts a fade-in
 * and can place a pointer. Update runs the fades; UnLock fades out and deactivates, and BlockAll
 * covers everything.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	public class InputBlocker : MonoBehaviour {
		
		public const float INPUT_BLOCKER_DEFAULT_ALPHA = .8f;

		public RectTransform topBlocker;
		public RectTransform bottomBlocker;
		public RectTransform leftBlocker;
		public RectTransform rightBlocker;

		public delegate void OnMouseClick();

		public OnMouseClick onClick;


		public float fadeInSpeed = 6;
		public Image tutorialFocus;

		public RectTransform rootContent;

		public GameObject pointer;
		public Animation pointerAnimation;

		/// <summary>
		/// Inputs of the last FocusInternal call; a repeat with the same values returns early.
		/// UnLock and BlockAll clear _lastCamera so the next focus is applied.
		/// </summary>
		Vector3 _lastMin;
		Vector3 _lastMax;
		Camera _lastCamera;
		Vector3 _lastCameraPos;
		bool _lastBlockAll;

		bool _inFadein;
		bool _inFadeout;
		float _pointerScale;

		float _targetAlpha = INPUT_BLOCKER_DEFAULT_ALPHA;

		public Camera blockerCamera;

		void Awake()
		{
			// Copying the material keeps the colour and _Rect writes below on this overlay instead
			// of the shared asset.
			tutorialFocus.material = ( Instantiate(tutorialFocus.material) as Material);
			if(pointer != null)
			{
				_pointerScale = pointer.transform.localScale.x;
			}
		}

		void Update()
		{
			// Fade-in moves alpha toward _targetAlpha from either side at fadeInSpeed per second,
			// so the default 6 takes 0 to 0.8 in about 0.13 s. The Min/Max clamps land exactly on
			// the target.
			if(_inFadein)
			{
				float alpha = tutorialFocus.material.color.a;
				if(_targetAlpha > alpha)
				{
					alpha = Mathf.Min(alpha + Time.deltaTime * fadeInSpeed, _targetAlpha);
				}
				else
					alpha = Mathf.Max(alpha - Time.deltaTime * fadeInSpeed, _targetAlpha);


				tutorialFocus.material.color = new Color(0, 0, 0, alpha);
				
				if(alpha == _targetAlpha)
					_inFadein = false;
				
			}
			else if(_inFadeout)
			{
				// Fade-out runs at half speed and deactivates the whole overlay when alpha reaches
				// zero.
				float alpha = Mathf.Max(tutorialFocus.material.color.a - Time.deltaTime * fadeInSpeed * .5f, 0);
				tutorialFocus.material.color = new Color(0, 0, 0, alpha);
				
				if(alpha == 0)
				{
					_inFadeout = false;
					gameObject.SetActive(false);
				}
			}
		}

		public void Focus(RectTransform focusRect, Camera controlCamera, bool blockAll, bool showPointer)
		{
			Vector3[] rect =  new Vector3[4];
			// World corners come back as bottom-left, top-left, top-right, bottom-right, so
			// indices 0 and 2 are min and max.
			focusRect.GetWorldCorners(rect);

			FocusInternal(rect[0], rect[2], controlCamera, blockAll, showPointer);
		}

		public void Focus(GameObject objectToFocus, Camera worldCamera, bool blockAll, bool showPointer)
		{
			// ASSUMPTION: objectToFocus has a collider2d
			Debug.Assert(objectToFocus.collider2D != null);
			FocusInternal(objectToFocus.collider2D.bounds.min, objectToFocus.collider2D.bounds.max, worldCamera, blockAll, showPointer);
			Game.instance.inputManager.FocusOnObject(objectToFocus);
		}

		public void ResetBackgroundOpacity() {
			_targetAlpha = INPUT_BLOCKER_DEFAULT_ALPHA;
		}

		public void FocusInternal(Vector3 min, Vector3 max, Camera controlCamera, bool blockAll, bool showPointer)
		{
			if(min == _lastMin && max == _lastMax 
			   &&_lastCamera == controlCamera
			   && _lastCameraPos == controlCamera.transform.position
			   && _lastBlockAll == blockAll)
			{
				return;
			}
		
			tutorialFocus.gameObject.SetActive(true);
			Vector3 screenMin = controlCamera.WorldToScreenPoint(min);
			Vector3 screenMax = controlCamera.WorldToScreenPoint(max);
		
			Vector3 screenViewPortMin = controlCamera.ScreenToViewportPoint(screenMin);
		
			RectTransform rt = this.gameObject.transform as RectTransform;
			// Viewport fractions scaled by this rect's size give local units; a 1000×600 rect with
			// viewport min (0.2, 0.5) gives (200, 300).
			Vector2 inputRectScreenMin = Vector2.Scale(rt.rect.size, new Vector2(screenViewPortMin.x, screenViewPortMin.y));
		
			Vector3 screenViewPortMax = controlCamera.ScreenToViewportPoint(screenMax);
			Vector2 inputRectScreenMax = Vector2.Scale(rt.rect.size, new Vector2(screenViewPortMax.x, screenViewPortMax.y));
		
			float width = screenMax.x - screenMin.x;
			float height = screenMax.y - screenMin.y;
			// Five percent of the target's on-screen width and height, used as padding on the
			// blocker edges.
			float paddingX = 0.05f * width;
			float paddingY = 0.05f * height ;
		
		
			// With blockAll only the top blocker changes, stretched by the root content height;
			// the other three keep their previous sizes.
			if(blockAll)
			{
				topBlocker.offsetMin = new Vector2(0, -rootContent.rect.size.y);
			}
			else
			{
				topBlocker.offsetMin = new Vector2(0,  -(rt.rect.size.y - (inputRectScreenMax.y - paddingY)));
				bottomBlocker.offsetMin = new Vector2(0, inputRectScreenMin.y + paddingY);
				leftBlocker.offsetMax = new Vector2(inputRectScreenMin.x + paddingX, 0);
				rightBlocker.offsetMax = new Vector2(-(rt.rect.size.x - (inputRectScreenMax.x - paddingX)), 0);
			}
		
			//Pass the focus rectangle in viewport space to the shader
			tutorialFocus.material.SetVector("_Rect", new Vector4(screenViewPortMin.x, screenViewPortMin.y, screenViewPortMax.x, screenViewPortMax.y));
		
			// A fade-in starts when the overlay is hidden or fading out. Alpha resets to zero only
			// in the hidden case, so an interrupted fade-out climbs back from its current value.
			if(!gameObject.activeInHierarchy || _inFadeout)
			{
				if(!_inFadeout)
					tutorialFocus.material.color = new Color(0, 0, 0, 0);

				_inFadein = true;
				_inFadeout = false;

				_targetAlpha = INPUT_BLOCKER_DEFAULT_ALPHA;

				gameObject.SetActive(true);
			}

			_lastMin = min;
			_lastMax = max;
			_lastCamera = controlCamera;
			_lastCameraPos = controlCamera.transform.position;
			_lastBlockAll = blockAll;

			if(pointer != null)
			{
				pointer.SetActive(showPointer);

				if(showPointer)
					UpdatePointer(screenViewPortMax, screenViewPortMin, screenMin, screenMax);
			}
		}

		void UpdatePointer(Vector3 viewPortMax, Vector3 viewPortMin, Vector3 bottomLeft, Vector3 topRight)
		{
			float spriteHeight = topRight.y - bottomLeft.y; 

			Vector3 targetScreen = Vector3.zero;
			Vector3 rotation = Vector3.zero;
			Vector3 scale = new Vector3(_pointerScale, _pointerScale, 1);

			// The pointer corner depends on the target's top-right viewport position against 0.8.
			// A max at (0.5, 0.3) puts it at the target's top-right, unrotated. An x of 0.8 or
			// more mirrors it with a negative x scale and anchors it on the bottom-left side.
			if(viewPortMax.x < 0.8f)
			{
				// Point finger on left
				if(viewPortMax.y < 0.8f)
				{
					//bottom left
					targetScreen = topRight;
				}
				else
				{
					//top left
					targetScreen = topRight + new Vector3(0, -spriteHeight, 0);
					rotation = new Vector3(0,0,90);
				}
			}
			else
			{
				//Point finger on right
				if(viewPortMax.y > 0.8f)
				{
					//right top
					targetScreen = bottomLeft;
					scale = new Vector3(-_pointerScale, _pointerScale, 1);
					rotation = new Vector3(0,0,90);
				}
				else
				{
					//right bottom
					targetScreen = bottomLeft + new Vector3(0, spriteHeight, 0);
					scale = new Vector3(-_pointerScale, _pointerScale, 1);
				}
			}
			// The screen point goes back to world through the blocker camera, with z set to −1.
			targetScreen = blockerCamera.ScreenToWorldPoint(targetScreen);
			pointer.transform.position = new Vector3(targetScreen.x, targetScreen.y, -1);
			pointer.transform.localScale = scale;
			pointer.transform.localEulerAngles = rotation;

			pointerAnimation.Play("TutorialPointer", PlayMode.StopAll);
		}
		
		public void UnLock()
		{
			Game.instance.inputManager.UnFocus();
			_inFadeout = true;
			_inFadein = false;

			_lastCamera = null;

			if(pointer != null)
			{
				pointer.SetActive(false);
			}
		}
		
		public void OnClick()
		{
			if(onClick != null)
				onClick();

		}
		
		
		public void BlockAll(float alpha = INPUT_BLOCKER_DEFAULT_ALPHA)
		{
			gameObject.SetActive(true);
			topBlocker.offsetMin = new Vector2(0, -rootContent.rect.size.y);
		
			// All −1 puts the rectangle outside the 0..1 viewport range, so no part of the screen
			// is passed as the focus.
			tutorialFocus.material.SetVector("_Rect", new Vector4(-1, -1, -1, -1));
			_inFadeout = false;
			_inFadein = true;

			_targetAlpha = alpha;
			_lastCamera = null;

			// Alpha 1 is applied at once instead of fading in.
			if(alpha == 1f)
			{
				tutorialFocus.material.color = new Color(0, 0, 0, 1);
			}
		}
		
		public bool IsVisible()
		{
			return gameObject.activeInHierarchy;
		}
	}
}
