/*
 * Abstract base state that adds nothing to State; StateVisit derives from it.
 */
using UnityEngine;
using Bellanor;

namespace Bellanor
{
    public abstract class StateShopstory : State
    {
        protected StateShopstory()
        {
        }
        
    }
}
