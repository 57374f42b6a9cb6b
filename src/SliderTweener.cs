/*
 * Drives a UI slider from a Tweener: each Update writes the tween's current value, cast to float,
 * into the slider.
 */
using System;
using UnityEngine.UI;

namespace Bellanor
{
    /// <summary>
    /// Animates the value of a UI slider.
    /// </summary>
    public class SliderTweener : Tweener
    {
        private Slider _target;

        public SliderTweener(Slider slider, double startingValue)
        {
            _target = slider;
            Init(slider, startingValue);
        }

        protected override void Update()
        {
            // Unity's overloaded comparison also treats a destroyed slider as null, so nothing is
            // written once it is gone.
            if (_target != null)
            {
                _target.value = (float)Current;
            }
        }
    }
}
