/*
 * On start, pushes this object's camera bounds and zoom limits into the active IsoCamera, which
 * must already be enabled.
 */
using UnityEngine;

namespace Bellanor
{
    public class IsoCameraSettingsOverwriter : MonoBehaviour 
    {
        public Rect cameraRect = new Rect(-35, 25, 110, 60);
        public float minZoom = 12;
        public float maxZoom = 30;

        public void Start ()
        {
            IsoCamera.currentIsoCam.SetOverwriteSettings(cameraRect, minZoom, maxZoom);
        }
    }
}
