using System;
using UnityEngine;

namespace Bellanor
{
    /// <summary>
    /// Turns a transform (the roulette wheel) around its y axis; Current is the angle in degrees
    /// and keeps growing past 360, the transform shows it modulo a turn.
    /// </summary>
    public class WheelTweener : Tweener
    {
        private Transform _target;

        public WheelTweener(Transform target, double startingAngle)
        {
            _target = target;
            Init(null, startingAngle);
        }

        protected override void Update()
        {
            if (_target != null)
            {
                Vector3 angles = _target.localEulerAngles;
                _target.localEulerAngles = new Vector3(angles.x, (float)(Current % 360), angles.z);
            }
        }
    }
}
