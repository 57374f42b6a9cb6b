/*
 * Wraps a placed module's root object. Storing it hands its child sprite to the effects manager
 * before destroying the whole object, and upgrade effects are forwarded to the child GameModule.
 */
using UnityEngine;

namespace Bellanor
{ 
    public class GameModuleRoot : MonoBehaviour   
    {
	    public ModuleUpgradeControl upgradePrefab;

        public GameModuleRoot()
        {
        }

        public void StoreModule()
        {
            Game.instance.fxManager.StoreModule(GetComponentInChildren<SpriteRenderer>());
            Game.instance.DestroyObject (this.gameObject);
        }

        public void PlayUpgradeFx()
        {
            this.GetComponentInChildren<GameModule>().PlayUpgradeFx();
        }
    }
}
