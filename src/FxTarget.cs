/*
 * Marks an object as the destination of fly-to particle effects, registered with FxManager under
 * targetName while enabled. RegisterEmitter subscribes to an emitter's event at index 1, so each
 * arrival plays the collision animation and a stored callback. Disabling unregisters it and
 * detaches every subscription.
 */
using UnityEngine;

using System;
using System.Collections.Generic;

using ParticlePlayground;

namespace Bellanor
{
public class FxTarget : MonoBehaviour
{
	public Animation onFxCollision;
	public string targetName;
	
	/// <summary>
	/// One entry per emitter, so a reused pooled emitter is not subscribed twice.
	/// </summary>
	Dictionary<PlaygroundParticlesC, PlaygroundEventC> _playgroundEvents = new Dictionary<PlaygroundParticlesC, PlaygroundEventC>();
	System.Action _customOnFxTarget;

	public static string COINS_TARGET_NAME = "Coins";
	public static string GEMS_TARGET_NAME = "Gems";
	public static string CHEST_TARGET_NAME = "Chest";
	public static string STORE_MODULE_TARGET_NAME = "UpgradeShop";
	public static string ROULETTE_SPIN_TARGET_NAME = "RouletteSpins";

	public void OnEnable()
	{
		if(!string.IsNullOrEmpty(targetName))
		{
			Game.instance.fxManager.RegisterFxTarget(targetName, this);
		}
	}

	public void OnDisable()
	{
		Game.instance.fxManager.UnRegisterFxTarget(targetName, this);

		foreach (var item in _playgroundEvents.Values)
		{
			item.particleEvent -= OnFxTarget;
		}
		_customOnFxTarget = null;
		_playgroundEvents.Clear();
	}

	public void SetTargetName(string name)
	{
		targetName = name;
		Game.instance.fxManager.RegisterFxTarget(targetName, this);
	}

	public void RegisterEmitter(PlaygroundParticlesC p, Action customOnFxTarget = null)
	{
		if(_playgroundEvents.ContainsKey(p))
			return;

		_playgroundEvents[p] = PlaygroundC.GetEvent(1, p);
		_playgroundEvents[p].particleEvent += OnFxTarget;
		// The single callback is replaced, even with null, whenever a new emitter registers.
		_customOnFxTarget = customOnFxTarget;
	}

	void OnFxTarget(PlaygroundEventParticle particle)
	{
		onFxCollision.Play();
		Utils.Fire( _customOnFxTarget );
	}
}
}
