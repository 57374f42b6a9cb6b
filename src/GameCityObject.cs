using System;
using UnityEngine;

namespace Bellanor
{
    /// <summary>
    /// A building or decoration of the city map. A tap on it (through InputManager, which finds
    /// it by its collider) raises onClick; boostAnimation plays while a city boost is on.
    /// </summary>
    public class GameCityObject : InputBehaviour
    {
        public Animation boostAnimation;

        public ViewCityMap.ObjectInfo buildingInstance;

        public event Action<GameCityObject> onClick;

        public bool isBoosted { get; private set; }

        protected override void OnInputMouseUpAsButton()
        {
            var handler = onClick;
            if (handler != null)
            {
                handler(this);
            }
        }

        public void StartBoostAnim()
        {
            isBoosted = true;
            if (boostAnimation != null)
            {
                boostAnimation.Play();
            }
        }

        public void StopBoostAnim()
        {
            isBoosted = false;
            if (boostAnimation != null)
            {
                boostAnimation.Stop();
            }
        }
    }
}
