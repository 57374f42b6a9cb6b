/*
 * Tutorial-style objectives that each report whether they are complete through Update and give
 * display text through GetDescription. The worker objective parses a "uid=level" string, checks
 * the worker's level, and rebuilds its text only when the worker's XP changes. The player
 * objective compares the user's level with a parsed target. The unlock objective searches the
 * inventory for a recipe unlock whose bonus matches the given uid, and it builds its text inside
 * Update, so Update must run before GetDescription returns anything but null.
 */
using System;
using UnityEngine;

namespace Bellanor
{
	abstract class IObjective
	{
		public abstract bool Update();
		public abstract string GetDescription();
	}

	class LevelUpWorkerObjective : IObjective
	{
		string _text;
		string _workerUid;
		Worker _worker;
		/// <summary>
		/// -1 stays the target if parsing fails, which makes Update complete at once for any level
		/// of 0 or more.
		/// </summary>
		long _levelTarget = -1;
		long _lastXp = -1;
		long _startXp = -1;
		
		public LevelUpWorkerObjective(string workerNameAndLevel)
		{
			string[] split = workerNameAndLevel.Split('=');
			
			Debug.Assert(split.Length == 2);

			_workerUid = split[0];
			
			bool valid = Int64.TryParse(split[1], out _levelTarget);
			
			Debug.Assert(valid);

			_worker = Game.instance.user.FindWorkerByUid(_workerUid);
			_startXp = _worker.Xp;
		}
		
		public override string GetDescription ()
		{
			// The text is cached and rebuilt only when XP changed and has not dropped below the XP
			// seen at construction. With nextLevelXp 500 and Xp 320, the remaining value shown is
			// 180.
			if(_lastXp != _worker.Xp)
			{
				if(_worker.Xp >= _startXp)
				{
					_text = string.Format(Game.instance.text.GetText("tutorial_levelup_worker_desc"), _worker.data.name, _levelTarget, _worker.nextLevelXp - _worker.Xp);
					_lastXp = _worker.Xp;
				}
			}
			return _text;
		}
		
		public override bool Update()
		{
			return _worker.Level >= _levelTarget;
		}
	}
	
	class LevelUpPlayerObjective : IObjective
	{
		string _text;
		long _levelTarget = -1;
		
		public LevelUpPlayerObjective(string level, string description)
		{
			bool valid = Int64.TryParse(level, out _levelTarget);
			
			Debug.Assert(valid);
			
			_text = Game.instance.text.GetText(description);
		}
		
		public override string GetDescription ()
		{
			return _text;
		}
		
		public override bool Update()
		{
			return Game.instance.user.Level >= _levelTarget;
		}
	}

	class UnlockItemObjective : IObjective
	{
		string _text;
		string _desc;
		InventoryItem _ii;
		ItemUnlockData _unlockData;
		long _lastCrafted = -1;

		public UnlockItemObjective(string itemUid, string description)
		{

			foreach(InventoryItem ii in Game.instance.user.Inventory)
			{
                // Unlock slots 1 to 5 are probed, and empty slots return null.
                for (long i = 1; i < 6; i++)
                {
                    ItemUnlockData iud = ii.GetUnlock(i);
                    if (iud != null)
                    {
                        if(iud.bonus == itemUid)
					    {
						    _ii = ii;
						    _unlockData = iud;
						    // The break leaves only the slot loop, so a matching unlock on a later
						    // inventory item replaces an earlier match.
						    break;
					    }
                    }
                }
            }
			_desc = Game.instance.text.GetText(description);
		}

		public override string GetDescription ()
		{
			return _text;
		}

		public override bool Update()
		{
			if(_unlockData != null)
			{
				if(_unlockData.type == ItemUnlockData.Type.Recipe)
				{
					// With required 10 and Crafted 7, remaining is 3, and the objective completes
					// once Crafted reaches 10.
					long remaining = _unlockData.required - _ii.Crafted;
					if(_ii.Crafted != _lastCrafted)
					{
						string currentItemName = _ii.itemData.name;
						string newItemName = Game.instance.data.items[_unlockData.bonus].name;
						_text = string.Format(_desc, newItemName, remaining, currentItemName);
						_lastCrafted = _ii.Crafted;
					}
					return remaining < 1;
				}
			}
			// If no matching recipe unlock was found, the objective reports itself complete with
			// this fixed text.
			_text = "wrong objective, see a programmer";
			return true;
		}
	}
}
