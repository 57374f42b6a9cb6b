/*
 * Each frame, Update moves the hero toward the next waypoint by speed times the frame time. It
 * snaps onto the waypoint and advances once the waypoint is within one step. After the last
 * waypoint, or when there is no path, GoOut runs the exit sequence.
 */
using System;
using UnityEngine;

namespace Bellanor
{
    /// <summary>
    /// A hero walking through the city map: it shows the hero's mini asset, walks the waypoints
    /// under path (backwards when reverse is set), then raises onAiGoOut and removes itself.
    /// </summary>
    public class CityAI : MonoBehaviour
    {
        public float speed = 2f;

        public string assetName;
        public Transform path;
        public bool reverse;

        public event Action<CityAI> onAiGoOut;

        int _nextWaypoint;

        void Start()
        {
            if (!string.IsNullOrEmpty(assetName))
            {
                GameObject body = Game.instance.assets.CloneGameObject(assetName);
                if (body != null)
                {
                    body.transform.SetParent(transform, false);
                }
            }

            if (path != null && path.childCount > 0)
            {
                transform.position = Waypoint(0).position;
                // The hero already stands on waypoint 0, so it heads for 1; with a single child,
                // Update goes out on the first frame.
                _nextWaypoint = 1;
            }
        }

        Transform Waypoint(int index)
        {
            // With reverse set, index 0 maps to the last child; for 4 children, index 1 gives
            // child 2.
            return path.GetChild(reverse ? path.childCount - 1 - index : index);
        }

        void Update()
        {
            if (path == null || _nextWaypoint >= path.childCount)
            {
                GoOut();
                return;
            }

            Vector3 target = Waypoint(_nextWaypoint).position;
            Vector3 delta = target - transform.position;
            float step = speed * Time.deltaTime;
            // Snapping avoids overshooting: at speed 2 and deltaTime 0.05 the step is 0.1, so a
            // target 0.08 away is reached this frame.
            if (delta.magnitude <= step)
            {
                transform.position = target;
                _nextWaypoint++;
            }
            else
            {
                transform.position = transform.position + delta.normalized * step;
            }
        }

        void GoOut()
        {
            // Disabling keeps Update from calling GoOut again while the object still exists.
            enabled = false;
            var handler = onAiGoOut;
            if (handler != null)
            {
                handler(this);
            }
            Game.instance.DestroyObject(gameObject);
        }
    }
}
