/*
 * Replaces live rendering with a frozen, blurred still behind the UI. Blur and ResumeNormalRender
 * nest through a counter, so only the outermost pair changes cameras. Blur sends the base and
 * world cameras into a temporary texture that this object's camera blurs into a second texture.
 * Update counts a few frames down and then stops the live cameras, leaving the blurred image on
 * screen. ResumeNormalRender undoes all of it and puts the base camera back on the UI layer.
 */
using UnityEngine;
using UnityEngine.UI;
using iTweenable;
using Bellanor;

namespace Bellanor
{
	[RequireComponent(typeof(Blur))]
	public class CameraBlur : MonoBehaviour
	{
		public RawImage renderImage;
		public RawImage destImage;

		public Camera baseCamera;
	    public Camera tempRenderCamera;
	    public RawImage tempDestImage;
		Blur _blur;

		/// <summary>
		/// Nesting depth of Blur calls; only the 0→1 and 1→0 transitions touch rendering.
		/// </summary>
		int _blurStack = 0;

		int _lastFrameWidth;
		int _lastFrameHeight;
	    RenderTexture _renderTexture;
	    RenderTexture _blurTexture;

	    // Frames left before the cameras are stopped, so the blurred frame gets rendered first.
	    int _stopCameras = -1;

		void Start()
		{
			_blur = GetComponent<Blur>();
		}

		void Update()
		{
	        // -1 means idle. Blur sets this to 3 frames; once it reaches zero the blur texture has
	        // been written, so the live world camera is disabled and destImage replaces
	        // renderImage.
	        if (_stopCameras > 0)
	        {
	            --_stopCameras;

	            if (_stopCameras == 0)
	            {
	                // An empty culling mask makes the base camera draw nothing while frozen;
	                // ResumeNormalRender restores the UI layer.
	                baseCamera.cullingMask = 0;
	                Camera c = GetWorldCamera();
	                if (c != null) c.enabled = false;

					destImage.enabled = true;
					renderImage.enabled = false;
	                _blur.enabled = false;
	                // With no target textures left, _blurTexture keeps the last blurred frame,
	                // which destImage goes on showing.
	                camera.targetTexture = null;
	                baseCamera.targetTexture = null;

	                _stopCameras = -1;


	                tempRenderCamera.enabled = false;
	                tempDestImage.texture = null;
	                tempDestImage.enabled = false;
	            }
	        }
		}

		/// <summary>
		/// Each call adds one level. Only the first level does the work: it routes the base, world
		/// and temporary cameras into _renderTexture, shown through renderImage, and routes this
		/// camera's blurred output into _blurTexture for destImage.
		/// </summary>
		public void Blur()
		{
			_blurStack++;

			if (_blurStack > 1)
			{
				return;
			}

			camera.enabled = true;
			_blur.enabled = true;

	        bool init = false;
	        
	        int cw = (int)camera.pixelWidth;
	        int ch = (int)camera.pixelHeight;
	        // The two textures are reused between calls and only reallocated, after the old pair
	        // is released, when the camera's pixel size has changed.
	        if (_renderTexture == null)
	        {
	            init = true;
	        }
	        else if (_lastFrameWidth != cw || _lastFrameHeight != ch)
	        {
	            init = true;

	            RenderTexture.ReleaseTemporary(_renderTexture);
	            RenderTexture.ReleaseTemporary(_blurTexture);
	        }

	        if (init)
	        {
	            _lastFrameWidth = cw;
	            _lastFrameHeight = ch;
	            _renderTexture = RenderTexture.GetTemporary(_lastFrameWidth, _lastFrameHeight, 0);
	            _blurTexture = RenderTexture.GetTemporary(_lastFrameWidth, _lastFrameHeight, 0);
	        }

			baseCamera.targetTexture = _renderTexture;
			renderImage.texture = baseCamera.targetTexture;

	        renderImage.enabled = true;

	        // Both cameras have to render to this texture in order for the
	        // primary camera to show up.
	        tempDestImage.texture = baseCamera.targetTexture;
	        tempDestImage.enabled = true;
	        tempRenderCamera.enabled = true;

	        Camera wc = GetWorldCamera();
	        if (wc != null)
	        {
	            wc.targetTexture = baseCamera.targetTexture;
	        }

	        // Avoid cull to rect stop.
	        _stopCameras = 3;

			camera.targetTexture = _blurTexture;
			destImage.texture = camera.targetTexture;
			// Kept hidden until Update's countdown swaps it in for renderImage.
			destImage.enabled = false;
		}

		/// <summary>
		/// Must pair with Blur. Rendering is restored only when the counter returns to zero, and an
		/// extra unmatched call clamps the counter at zero and does nothing else.
		/// </summary>
		public void ResumeNormalRender()
		{
			_blurStack--;

			if (_blurStack > 0)
			{
				return;
			}
			else if (_blurStack < 0)
			{
				_blurStack = 0;
				return;
			}

			camera.targetTexture = null;
			baseCamera.targetTexture = null;

			camera.enabled = false;

			Camera wc = GetWorldCamera();
			if (wc != null)
			{
				wc.targetTexture = null;
				wc.enabled = true;
			}

			// The base camera goes back to drawing only the UI layer, undoing the empty mask set
			// while frozen.
			baseCamera.cullingMask = 1 << LayerMask.NameToLayer("UI");
			destImage.enabled = false;
			renderImage.enabled = false;
			_blur.enabled = false;
			tempRenderCamera.enabled = false;
			tempDestImage.texture = null;
			tempDestImage.enabled = false;

	        // Cancels a pending freeze so Update cannot stop the cameras after resuming.
	        _stopCameras = -1;
		}

		/// <summary>
		/// Finds the camera that draws the world: the chest view's camera, then the roulette's
		/// world camera, then the active IsoCamera; returns null if none applies.
		/// </summary>
		Camera GetWorldCamera()
		{
	        ViewLayout layout = Game.instance.views.layout;
			if (layout is LayoutChest)
			{
				return ((layout as LayoutChest).ViewChest.chestCamera).camera;
			}
			else if (layout is LayoutRoulette)
			{
				return (layout as LayoutRoulette).ViewRoulette.worldCamera;
			}
			else if (IsoCamera.currentIsoCam != null)
			{
				return IsoCamera.currentIsoCam.camera;
			}

			return null;
		}
	}
}
