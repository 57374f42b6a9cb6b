/*
 * Letterboxes or pillarboxes the camera on this object so its viewport keeps a fixed
 * width-to-height ratio, first taken from WindowManager at start. It registers itself with
 * Bootstrap while alive so the ratio can be updated later; a ratio of 0 restores the full screen.
 */
using UnityEngine;

namespace Bellanor
{
	public class CameraAspectRatio : MonoBehaviour
	{

		// Use this for initialization
		void Start()
		{
			UpdateRatio(WindowManager.instance.forceApsctRatio);
			Bellanor.Bootstrap.RegisterObject(Bellanor.Bootstrap.ObjectCacheType.ActiveCameraApsectRatio, this);
		}

	    void OnDestroy()
	    {
	        Bellanor.Bootstrap.UnRegisterObject(Bellanor.Bootstrap.ObjectCacheType.ActiveCameraApsectRatio, this);
	    }

		public void UpdateRatio(float ratio)
		{
	        if (ratio == 0f)
	        {
	            camera.rect = new Rect(0f, 0f, 1f, 1f);
	        }
	        else
	        {
	            float currentScreenaspect = (float)Screen.width / (float)Screen.height;
	            if (currentScreenaspect > ratio)
	            {
	                // Screen wider than the ratio gives side bars. E.g. a 16:9 screen (1.778) with
	                // ratio 4:3 (1.333) gives destAspect 0.25, so the viewport spans x 0.125 to
	                // 0.875 at full height.
	                float destAspect = 1f - ((ratio) / currentScreenaspect);
	                camera.rect = new Rect(destAspect / 2, 0, 1 - destAspect, 1);
	            }
	            else
	            {
	                float destAspect = 1f - ((currentScreenaspect) / ratio);
	                camera.rect = new Rect(0, destAspect / 2, 1, 1 - destAspect);
	            }
	        }
		}
	}
}
