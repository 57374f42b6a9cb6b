using System;
using UnityEngine;

namespace Bellanor
{
    /// <summary>
    /// Put on the renderer of a Spine body to show it greyed out (locked hero or worker, idle
    /// boss). Disabling or removing the component gives the body back its colours.
    /// </summary>
    public class SpineSaturateMaterialChanger : MonoBehaviour
    {
        /// <summary>
        /// Saturation while enabled: 0 is grey, 1 the original colours.
        /// </summary>
        public float saturation = 0f;

        void OnEnable()
        {
            SetSaturation(saturation);
        }

        void OnDisable()
        {
            SetSaturation(1f);
        }

        void SetSaturation(float value)
        {
            Renderer bodyRenderer = GetComponent<Renderer>();
            if (bodyRenderer != null && bodyRenderer.material != null)
            {
                bodyRenderer.material.SetFloat("_Saturation", value);
            }
        }
    }
}
