/*
 * Plays particle effects that carry collected coins, gems, items, resources and XP from where they
 * happen toward on-screen targets, and attaches effects to buildings, modules and AIs. FxTarget
 * components register under a name, and methods that look a target up by name return without
 * playing anything when none is registered. Most fly-to effects come from a pool keyed by asset
 * name plus an optional id. Positions usually go world to screen on one camera, then screen to
 * world on another, so an effect starts where its source appears on screen.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using ParticlePlayground;

namespace Bellanor
{
public class FxManager : MonoBehaviour
{
	/// <summary>
	/// Asset names of the building effects; SetParentAndPos also names each clone after its asset,
	/// which is how the boost methods find it again.
	/// </summary>
	const string BUILDING_SPAWN = "BuildingFxSpawn";
	const string BUILDING_LEVEL_UP = "BuildingFxLevelUp";
	const string BUILDING_ALMOST_COMPLETE = "BuildingFxAlmostComplete";
	const string BUILDING_ROOT = "FxRoot";
	const string BUILDING_DETAIL_INVEST = "Building_Invest_Fx";
	const string BUILDING_DETAIL_LEVEL_UP = "Building_Level_Up_Fx";

	/// <summary>
	/// Cap on particles per StoreResource effect; with the default 25, storing 100 units emits 25
	/// particles.
	/// </summary>
	public int MaxResourcesParticles = 25;

	/// <summary>
	/// Lists only grow; an instance counts as free while its GameObject is inactive.
	/// </summary>
	Dictionary<string, List<PlaygroundParticlesC>> _fxPool = new Dictionary<string, List<PlaygroundParticlesC>>();
	Dictionary<string, FxTarget> _fxTarget = new Dictionary<string, FxTarget>();

	public void RegisterFxTarget(string targetId, FxTarget fxTarget)
	{
		// Debug.Assert does not stop execution, so a duplicate id still replaces the earlier
		// target.
		Debug.Assert(!_fxTarget.ContainsKey(targetId));
		_fxTarget[targetId] = fxTarget;
	}

	public void UnRegisterFxTarget(string targetId, FxTarget fxTarget)
	{
		// Removal goes by id alone; the passed target is not compared with the stored one.
		if (_fxTarget.ContainsKey(targetId))
		{
			_fxTarget.Remove(targetId);
		}
	}

	/// <summary>
	/// Returns null for unknown names, which callers take as a reason to skip the effect.
	/// </summary>
	FxTarget GetFxTarget(string targetName)
	{
		if (_fxTarget.ContainsKey(targetName))
			return _fxTarget[targetName];

		return null;
	}

	public void ShutDownFx()
	{
		// Enumerating a Transform yields its direct children, so each child of the library's
		// reference transform is deactivated, freeing pooled instances among them for reuse.
		foreach (var t in PlaygroundC.referenceTransform)
		{
			t.gameObject.SetActive(false);
		}
	}

	PlaygroundParticlesC AllocFxFromPool(string fxName, string fxId = "")
	{
		// Different ids give separate pools of one asset, e.g. CollectGemsFx with id Gems uses key
		// CollectGemsFxGems, so instances retextured for one purpose are not shared with another.
		var fxNameKey = fxName + fxId;
		if (!_fxPool.ContainsKey(fxNameKey))
		{
			_fxPool[fxNameKey] = new List<PlaygroundParticlesC>();
		}

		var fxPool = _fxPool[fxNameKey];
		PlaygroundParticlesC res = null;

		// alloc available
		foreach(var fx in fxPool)
		{
			// The first inactive instance in list order is reused.
			if(!fx.gameObject.activeInHierarchy)
			{
				res = fx;
				break;
			}
		}

		// pool empty
		if(res == null)
		{
			// Clones by asset name, not by key, so every pool of one asset holds copies of the
			// same prefab.
			res = Game.instance.assets.CloneGameObject<PlaygroundParticlesC>(fxName);
			fxPool.Add(res);
		}

		res.gameObject.SetActive(true);
		return res;
	}

	public void StoreItem(string name, RectTransform sourceTransform, Sprite sprite)
	{
		// Any exception during setup is swallowed and never reaches the caller.
		try {
            FxTarget chestTarget = GetFxTarget(FxTarget.CHEST_TARGET_NAME);
            if (chestTarget == null)
				return;

            var fx = AllocFxFromPool("CollectItemFx");
            chestTarget.RegisterEmitter(fx);

			// The first manipulator takes the target's transform; every fly-to method below uses
			// this same step.
			ManipulatorObjectC manipulator = fx.manipulators[0];
			manipulator.transform.transform = chestTarget.transform;
            fx.transform.position = sourceTransform.transform.position;
            fx.particleCount = 1;

            // Starts half a unit right and one unit down from the source.
            fx.transform.position += new Vector3(0.5f, -1f, 0);
            Game.instance.assets.SetTextureFromSprite(sprite, fx.particleSystem.renderer.material);
		} catch { }
	}

	public void GiveXp(string name, RectTransform sourceTransform, RectTransform targetTransform)
	{
		var fx = AllocFxFromPool("CollectXpWorkerFx");
		// The caller gives the destination transform directly; no FxTarget is involved, so no
		// arrival event is subscribed.
		fx.manipulators[0].transform.transform = targetTransform.transform;
		fx.transform.position = sourceTransform.transform.position;
	}

    public void GemsFxToGemsTarget(int numGems, Vector3 pos, Camera camera)
    {
        var gemsTarget = GetFxTarget(FxTarget.GEMS_TARGET_NAME);
        if (gemsTarget == null)
            return;

        // The world point goes to the screen through the scene camera, then back to world through
        // the popup canvas camera; the final z is replaced with one below the target's.
        var screenPos = camera.WorldToScreenPoint(pos);
        var canvas = WindowManager.instance.stacksManager.popupStack.baseCanvas;
        var popupWorldCamera = canvas.worldCamera;
        var screenToWorldPos = popupWorldCamera.ScreenToWorldPoint(screenPos);

        var fx = AllocFxFromPool("CollectGemsFx", "Gems");
		fx.particleCount = numGems;
		gemsTarget.RegisterEmitter(fx);
        fx.manipulators[0].transform.transform = gemsTarget.transform;
        fx.transform.position = new Vector3(screenToWorldPos.x, screenToWorldPos.y, gemsTarget.transform.position.z - 1);
		fx.gameObject.SetActive(true);
    }

    public void ItemsFxToStorageTarget(int numItems, Sprite sprite, Vector3 pos, Camera camera)
    {
        var chestTarget = GetFxTarget(FxTarget.CHEST_TARGET_NAME);
        if (chestTarget == null)
            return;

        // Same conversion through the base canvas camera; the item sprite replaces the particle
        // texture, and the CollectItemFx pool is shared with StoreItem.
        var screenPos = camera.WorldToScreenPoint(pos);
        var baseCanvasRenderer = WindowManager.instance.baseCanvas;
        var baseWorldCamera = baseCanvasRenderer.worldCamera;
        var screenToWorldPos = baseWorldCamera.ScreenToWorldPoint(screenPos);

        var fx = AllocFxFromPool("CollectItemFx");
        fx.particleCount = numItems;
        chestTarget.RegisterEmitter(fx);
        fx.manipulators[0].transform.transform = chestTarget.transform;
        fx.transform.position = new Vector3(screenToWorldPos.x, screenToWorldPos.y, chestTarget.transform.position.z);
        Game.instance.assets.SetTextureFromSprite(sprite, fx.particleSystem.renderer.material);
        fx.gameObject.SetActive(true);
	}

	public void RouletteFxToRouletteUI(int numFx, Sprite sprite, Vector3 pos, Camera worldCamera, Canvas baseCanvas, System.Action onFxTarget)
	{
		var rouletteTarget = GetFxTarget(FxTarget.ROULETTE_SPIN_TARGET_NAME);
		if (rouletteTarget == null)
			return;

		// The caller supplies both cameras instead of the window manager's canvases.
		var screenPos = worldCamera.WorldToScreenPoint(pos);
		var baseWorldCamera = baseCanvas.worldCamera;
		var screenToWorldPos = baseWorldCamera.ScreenToWorldPoint(screenPos);

		var fx = AllocFxFromPool("CollectRouletteFx");
		fx.particleCount = numFx;
		// The target stores onFxTarget and calls it on each arrival after the collision animation,
		// but only if this emitter was not already registered.
		rouletteTarget.RegisterEmitter(fx, onFxTarget);
		fx.manipulators[0].transform.transform = rouletteTarget.transform;
		fx.transform.position = new Vector3(screenToWorldPos.x, screenToWorldPos.y, rouletteTarget.transform.position.z);
		Game.instance.assets.SetTextureFromSprite(sprite, fx.particleSystem.renderer.material);
		fx.gameObject.SetActive(true);
	}

	public void SellItem(VisitorAI ai)
	{
		if((IsoCamera.currentIsoCam == null) || (ai == null))
		{
			return;
		}
		// Coins start five units above the visitor.
		CoinsFxToCoinsTarget(ai.transform.position + new Vector3(0f, 5f, 0f), IsoCamera.currentIsoCam.camera);
	}

	public void CoinsFxToCoinsTarget(Vector3 pos, Camera camera)
	{
        var coinsTarget = GetFxTarget(FxTarget.COINS_TARGET_NAME);
        if (coinsTarget == null)
            return;

        // particleCount is not set here, so it keeps whatever the prefab or an earlier use left.
        var screenPos = camera.WorldToScreenPoint(pos);

        var canvas = WindowManager.instance.stacksManager.popupStack.baseCanvas;
        var popupWorldCamera = canvas.worldCamera;
        var screenToWorldPos = popupWorldCamera.ScreenToWorldPoint(screenPos);

        var fxSellItem = AllocFxFromPool("SellItemCoinsFx");
        coinsTarget.RegisterEmitter(fxSellItem);
        fxSellItem.manipulators[0].transform.transform = coinsTarget.transform;
        fxSellItem.transform.position = new Vector3(screenToWorldPos.x, screenToWorldPos.y, coinsTarget.transform.position.z);
    }

    public void BuyItem(VisitorAI ai)
    {
        if ((IsoCamera.currentIsoCam == null) || (ai == null))
        {
            return;
        }

        var coinsTarget = GetFxTarget(FxTarget.COINS_TARGET_NAME);
        if (coinsTarget == null)
            return;

        // Reverse direction: the coins target goes world to screen on the popup camera, then to
        // the iso camera's world, so coins fly from the UI to the visitor.
        var popupCanvasRenderer = WindowManager.instance.stacksManager.popupStack.baseCanvas;
        var popupWorldCamera = popupCanvasRenderer.worldCamera;
        var coinsToScreenPos = popupWorldCamera.WorldToScreenPoint(coinsTarget.transform.position);
        var coinsScreenToWorldPos = IsoCamera.currentIsoCam.camera.ScreenToWorldPoint(coinsToScreenPos);

        // Cloned fresh on each call, not taken from the pool.
        var fxSellItem = Game.instance.assets.CloneGameObject<PlaygroundParticlesC>("BuyItemCoinsFx");
        fxSellItem.manipulators[0].transform.transform = ai.AiCoinsTarget.transform;
        fxSellItem.transform.position = new Vector3(coinsScreenToWorldPos.x, coinsScreenToWorldPos.y, ai.AiCoinsTarget.transform.position.z - 2);

        var parentSorting = fxSellItem.gameObject.AddComponent<ParentSorting>();
        parentSorting.sortingParent = ai.gameObject;
        parentSorting.SortingOffset = 1;
    }

	public void StoreResource(Resource resource, Transform root, long numStore)
	{
		try
		{
			if ((IsoCamera.currentIsoCam == null) || (resource == null))
			{
				return;
			}
			// Resource targets are registered under the resource's Uid.
			var resourceTarget = GetFxTarget(resource.Uid);
			if (resourceTarget == null)
				return;

			var screenPos = IsoCamera.currentIsoCam.camera.WorldToScreenPoint(root.position);
			var baseCanvasRenderer = WindowManager.instance.baseCanvas;
            var baseWorldCamera = baseCanvasRenderer.worldCamera;
            var screenToWorldPos = baseWorldCamera.ScreenToWorldPoint(screenPos);

			// Pooled per Uid because each instance keeps the texture set for its resource below.
			var fxSellItem = AllocFxFromPool("CollectResourceFx", resource.Uid);
			ManipulatorObjectC manipulator = fxSellItem.manipulators[0];
			// The long is cast to int and capped: 3 gives 3 particles, 100 gives 25 with the
			// default cap.
			fxSellItem.particleCount = Mathf.Min((int)numStore, MaxResourcesParticles);
			manipulator.transform.transform = resourceTarget.transform;
			resourceTarget.RegisterEmitter(fxSellItem);

			Game.instance.assets.SetTextureFromSprite(resource.Uid, fxSellItem.particleSystem.renderer.material);
			fxSellItem.transform.position = new Vector3(screenToWorldPos.x, screenToWorldPos.y, manipulator.transform.transform.position.z + 1);
		}
		catch { }
	}

	public void StoreSI(InventoryItem SI, Sprite sprite, Transform root, long numStore)
	{
		// Finds an object named after the item's Uid, else DEFAULT_TARGET_SI; that object's name
		// must also be a registered FxTarget name, or nothing plays.
		GameObject go = GameObject.Find(SI.Uid);
		if (go == null)
		{
			go = GameObject.Find("DEFAULT_TARGET_SI");
		}

		if (go != null && sprite != null)
		{
			var siTarget = GetFxTarget(go.name);
            if (siTarget == null)
                return;

            // Projected through the fullscreen stack camera, then into the base canvas camera's
            // world.
            var screenPos = WindowManager.instance.stacksManager.fullscreenStack.baseCamera.WorldToScreenPoint(root.position);

            var baseCanvasRenderer = WindowManager.instance.baseCanvas;
            var baseWorldCamera = baseCanvasRenderer.worldCamera;
            var screenToWorldPos = baseWorldCamera.ScreenToWorldPoint(screenPos);

            var fxSellItem = AllocFxFromPool("CollectResourceFx", SI.Uid);
            ManipulatorObjectC manipulator = fxSellItem.manipulators[0];
			// Unlike StoreResource, the count is not capped.
			fxSellItem.particleCount = (int)numStore;
			manipulator.transform.transform = siTarget.transform;
            siTarget.RegisterEmitter(fxSellItem);

            Game.instance.assets.SetTextureFromSprite(sprite, fxSellItem.particleSystem.renderer.material);
            fxSellItem.transform.position = new Vector3(screenToWorldPos.x, screenToWorldPos.y, manipulator.transform.transform.position.z);
		}
	}

	public void ModuleLevelUp(GameModule gameModule, int size)
	{
		// Removes the upgrade effect, animation and panel before the level-up effect appears.
		ModuleStopUpgrade(gameModule, true);

		// e.g. size 2 loads ModuleLevelUp02.
		ParticleSystemRenderer mod_fx = Game.instance.assets.CloneGameObject<ParticleSystemRenderer>("ModuleLevelUp0" + size);
		mod_fx.transform.SetParent(gameModule.gameObject.transform, false);
		mod_fx.transform.localPosition = GetModuleCenter(gameModule);

		// Pans the iso camera to the effect at the current zoom, passing 5 as the last argument.
		IsoCamera.currentIsoCam.SetWantedZoomAndPosition(IsoCamera.currentIsoCam.zoom,
			mod_fx.transform.position.x, mod_fx.transform.position.y, 5f);
	}

	public void StoreModule(SpriteRenderer moduleSprite)
	{
		if(IsoCamera.currentIsoCam == null)
		{
			return;
		}

		var storeModuleTarget = GetFxTarget(FxTarget.STORE_MODULE_TARGET_NAME);
		if(storeModuleTarget == null)
			return;

		var screenPos = IsoCamera.currentIsoCam.camera.WorldToScreenPoint(moduleSprite.transform.position);
		var baseCanvasRenderer = WindowManager.instance.baseCanvas;
		var baseWorldCamera = baseCanvasRenderer.worldCamera;
		var screenToWorldPos = baseWorldCamera.ScreenToWorldPoint(screenPos);

		var fxSellItem = AllocFxFromPool("CollectItemFx", "module");
        var manipulator = fxSellItem.manipulators[0];
		manipulator.transform.transform = storeModuleTarget.transform;
		storeModuleTarget.RegisterEmitter(fxSellItem);
        Game.instance.assets.SetTextureFromSprite(moduleSprite.sprite, fxSellItem.particleSystem.renderer.material);
		fxSellItem.transform.position = new Vector3(screenToWorldPos.x, screenToWorldPos.y, manipulator.transform.transform.position.z);
	}


	string GetUpgradingFxName(Module module)
	{
		// Order matters: energy bonus or storage selects the rack effect even when a resource is
		// set.
		if (module.Data.energyBonus > 0 || module.Data.storage > 0)
			return "UpgradingModuleFx_Rack0";
		else if (!string.IsNullOrEmpty(module.Data.resource))
			return "UpgradingModuleFx_Bin0";
		else
			return "UpgradingModuleFx_Module0";
	}

	Vector3 GetModuleCenter(GameModule gameModule)
	{
		// Half the footprint along the floor axes, e.g. sizeX 2 and sizeY 1 give xUnitVector + 0.5
		// * yUnitVector; flipped modules mirror x.
		var center = (gameModule.sizeX * Floor.xUnitVector + gameModule.sizeY * Floor.yUnitVector) * 0.5f;
		if (gameModule.flipped)
			center.x *= -1f;

		return center;
	}


	public void ModuleStartUpgrade(GameModule gameModule)
	{
		// The panel is built once per module and never while visiting; later calls only rebuild
		// the effect.
		if (gameModule.upgradeControl == null && !Game.instance.visiting)
		{
			// create the upgrade panel
			gameModule.upgradeControl = Control.Clone<ModuleUpgradeControl>(gameModule.GetComponentInParent<GameModuleRoot>().upgradePrefab, false);
			gameModule.upgradeControl.gameModule = gameModule;
			
			gameModule.upgradeControl.GetComponent<Canvas>().worldCamera = gameModule.isoCamera;

			var rt = gameModule.upgradeControl.GetComponent<RectTransform>();

			// Without an upgradePanelRoot, the panel sits two units above the module center.
			if (gameModule.upgradePanelRoot != null)
				rt.SetParent(gameModule.upgradePanelRoot, false);
			else
			{
				gameModule.upgradeControl.transform.SetParent(gameModule.transform);
				rt.localPosition = GetModuleCenter(gameModule);
				rt.localPosition += new Vector3(0f, 2f, 0f);
			}
		}

		// Clearing first keeps repeated calls from stacking effects.
		Utils.DestroyChildren(gameModule.upgradeFxRoot, true);
		
		var fx_str = "UpgradingModuleFx_{0}x{1}";
		// Tries height by width first, e.g. sizeX 3 and sizeY 2 load UpgradingModuleFx_2x3; a null
		// clone is treated as a missing asset.
		var check_str = string.Format(fx_str, gameModule.sizeY, gameModule.sizeX);

		var go = Game.instance.assets.CloneGameObject<ParticleSystemRenderer>(check_str);
		if (go == null)
		{
			// The fallback asset is turned 180 degrees about y; if it is missing too, the method
			// returns without starting the animation, even if a panel was just created.
			check_str = string.Format(fx_str, gameModule.sizeX, gameModule.sizeY);
			go = Game.instance.assets.CloneGameObject<ParticleSystemRenderer>(check_str);
			if (go == null)
				return;
			go.transform.localEulerAngles = new Vector3(0f, 180f, 0f);
		}

		// Wall-only flipped modules drop the fallback's 180 degree turn.
		if (gameModule.flipped)
		{
			go.transform.localScale = new Vector3(-1f, 1f, 1f);
			if (gameModule.wallOnly)
			{
				go.transform.localEulerAngles = Vector3.zero;
			}
		}

		go.transform.SetParent(gameModule.upgradeFxRoot, false);
		go.transform.localPosition = Vector3.zero;

		gameModule.StartUpgradeAnim();

		var ps = go.GetComponent<ParentSorting>();
		if (ps)
			ps.sortingParent = gameModule.gameObject;
	}

	public void ModuleStopUpgrade(GameModule gameModule, bool destroyPanel)
	{
		// Effects are always cleared; the panel and animation only go when destroyPanel is true
		// and a panel exists.
		Utils.DestroyChildren(gameModule.upgradeFxRoot, true);

		if (destroyPanel)
		{
			if (gameModule.upgradeControl)
			{
				gameModule.StopUpgradeAnim();

				Control.Destroy(gameModule.upgradeControl);
				gameModule.upgradeControl = null;
			}
		}
	}

	public void LevelUpAi(BaseAI ai)
	{
		var go = Game.instance.assets.CloneGameObject<ParticleSystem>("Level_Up_fx");

		go.transform.position = ai.transform.position;

        var parentSorting = go.gameObject.AddComponent<ParentSorting>();
        parentSorting.sortingParent = ai.gameObject;
        parentSorting.SortingOffset = 1;
	}

	public void AiGainXpFromBaseUiCam(Transform source, BaseAI baseAI, long previousXp, long gainXp)
	{
		// The two entry points differ only in which canvas camera projects the source.
		var baseCanvas = WindowManager.instance.baseCanvas;
		AiGainXpInternal(baseCanvas, source, baseAI, previousXp, gainXp);
	}

	public void AiGainXpFromFullScreen(Transform source, BaseAI baseAI, long previousXp, long gainXp)
	{
		var fullScreenBaseCanvas = WindowManager.instance.stacksManager.fullscreenStack.baseCanvas;
		AiGainXpInternal(fullScreenBaseCanvas, source, baseAI, previousXp, gainXp);
	}

	void AiGainXpInternal(Canvas canvas, Transform source, BaseAI baseAI, long previousXp, long gainXp)
	{
		if((IsoCamera.currentIsoCam == null))
		{
			return;
		}

		// Canvas camera to screen, then iso camera to world: XP flies in the game world to the
		// AI's xpTarget, two below it in z.
		var camera = canvas.worldCamera;
		var screenPos = camera.WorldToScreenPoint(source.position);
        var screenToWorldPos = IsoCamera.currentIsoCam.camera.ScreenToWorldPoint(screenPos);

		var fxSellItem = AllocFxFromPool("CollectXpWorkerFx");
		fxSellItem.manipulators[0].transform.transform = baseAI.xpTarget.transform;
        fxSellItem.transform.position = new Vector3(screenToWorldPos.x, screenToWorldPos.y, baseAI.xpTarget.transform.position.z - 2);

		// A new IsoSorting is added on every use, including reused pool instances.
		IsoSorting ps = fxSellItem.gameObject.AddComponent<IsoSorting>();
		ps.ForceSortingOrder = 1000;
	}

	Transform GetBuildingFxRoot(GameObject gameBuilding)
	{
		var origFxRoot = gameBuilding.transform.Find(BUILDING_ROOT);
		if (origFxRoot != null)
			return origFxRoot;

		return gameBuilding.transform;
	}

	public void BuildingSpawn(GameObject gameBuilding)
	{
		SetParentAndPos(gameBuilding, BUILDING_SPAWN);
	}

	public void BuildingPlayLevelUp(GameObject gameBuilding)
	{
		SetParentAndPos(gameBuilding, BUILDING_LEVEL_UP);
	}

	public void BuildingStartBuildingBoost(GameObject gameBuilding)
	{
		var fxRoot = GetBuildingFxRoot(gameBuilding);

		// An existing child with this name means the boost already runs, so the call does nothing.
		var origFxRoot = fxRoot.Find(BUILDING_ALMOST_COMPLETE);
		if (origFxRoot != null)
			return;

		SetParentAndPos(gameBuilding, BUILDING_ALMOST_COMPLETE);
		gameBuilding.GetComponent<GameCityObject>().StartBoostAnim();
	}

	public void BuildingStopBuildingBoost(GameObject gameBuilding)
	{
		var fxRoot = GetBuildingFxRoot(gameBuilding);

		var origFxRoot = fxRoot.Find(BUILDING_ALMOST_COMPLETE);
		// The boost animation stops even when no effect was found.
		if (origFxRoot != null)
			Game.instance.DestroyObject(origFxRoot.gameObject);

		gameBuilding.GetComponent<GameCityObject>().StopBoostAnim();
	}

	public void BuildingDetailInvest(GameObject detailBuildingImage)
	{
		SetParentAndPos(detailBuildingImage, BUILDING_DETAIL_INVEST);
	}

	public void BuildingDetailLevelUp(GameObject detailBuildingImage)
	{
		SetParentAndPos(detailBuildingImage, BUILDING_DETAIL_LEVEL_UP);
	}

	public void SetParentAndPos(GameObject root, string fxName)
	{
		Transform fxRoot = GetBuildingFxRoot(root);
		var fx = Game.instance.assets.CloneGameObject<ParticleSystemRenderer>(fxName);
		
		// false keeps the prefab's local position, rotation and scale under the new parent.
		fx.transform.SetParent(fxRoot, false);
		fx.gameObject.name = fxName;
	}
}
}
