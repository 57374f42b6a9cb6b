/*
 * Holds a worker's synced skill values, one long field per entry of DISCIPLINES, and derives pay,
 * reset cost, tier, unlock state and level cap. Static data is fetched by Uid and kept once found,
 * and user modifiers decide unlock and maximum level. Discipline access goes by reflection,
 * turning each name in DISCIPLINES into a public field on this class and on WorkerData.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System;

namespace Bellanor
{
	[NetworkObjectMetaData]
	public class Worker : BaseNpc
	{
		/// <summary>
		/// Each name must equal a public field on Worker and on WorkerData; otherwise GetField
		/// returns null and reading it throws. List order sets the order of every discipline
		/// enumeration.
		/// </summary>
		public static readonly List<string> DISCIPLINES = new List<string>() 
		{ 
			"metalworking" ,
			"woodworking" ,
			"textileworking", 
			"alchemy" ,
			"channeling" ,
			"weaponcrafting" ,
			"armormaking" ,
			"craftsmanship" ,
			"jewelry" ,
			"enchanting" ,
			"tinkering", 
			"mastery" 
		};

		[NetworkObjectAttributeAlias("free")]
		public Field<long> free;

		[NetworkObjectAttributeAlias("earned")]
		public long earned;

		[NetworkObjectAttributeAlias("metalworking")]
		public long metalworking;

		[NetworkObjectAttributeAlias("woodworking")]
		public long woodworking;

		[NetworkObjectAttributeAlias("textileworking")]
		public long textileworking;

		[NetworkObjectAttributeAlias("alchemy")]
		public long alchemy;

		[NetworkObjectAttributeAlias("channeling")]
		public long channeling;

		[NetworkObjectAttributeAlias("weaponcrafting")]
		public long weaponcrafting;

		[NetworkObjectAttributeAlias("armormaking")]
		public long armormaking;

		[NetworkObjectAttributeAlias("craftsmanship")]
		public long craftsmanship;

		[NetworkObjectAttributeAlias("jewelry")]
		public long jewelry;

		[NetworkObjectAttributeAlias("enchanting")]
		public long enchanting;

		[NetworkObjectAttributeAlias("tinkering")]
		public long tinkering;

		[NetworkObjectAttributeAlias("mastery")]
		public long mastery;

		/// <summary>
		/// Cached only after a non-null lookup; a failed lookup is retried on the next read.
		/// </summary>
		WorkerData _data;
		public WorkerData data
		{
			get
			{
				if(_data == null)
				{
					_data = Game.instance.data.FindWorker(Uid);
				}
				return _data;
			}
		}

		public override long nextLevelXp 
		{
			get 
			{
				// Convert.ToInt64 rounds the scaled requirement to the nearest whole number
				// instead of truncating.
				return Convert.ToInt64(Game.instance.data.GetWorkerLevel(Level.value + 1).xp * data.xpScale);
			}
		}

		public long maxLevel
		{
			get
			{
				// Key is Uid plus "_max_level"; with no entry the cap reads as 0.
				if(Game.instance.user.Modifier.value.ContainsKey(Uid + "_max_level"))
				{
					return Convert.ToInt64(Game.instance.user.Modifier.value[Uid + "_max_level"]);
				}
				return 0;
			}
		}

		public bool isUnlocked
		{
			get
			{
				// Only string entries of the "workers" modifier list are compared with Uid.
				return (Game.instance.user.Modifier.value["workers"] as List<object>).OfType<String>().Contains(Uid);
			}
		}

		public WorkerUnlockData unlock
		{
			get
			{
				return Game.instance.data.FindWorkerUnlock(Uid, Level.value);
			}
		}

		public long pay
		{
			get
			{
				long result = data.payBase;
				// Level 1 adds 0, giving payBase; e.g. payBase 100, payScale 0.5, power 2 at level
				// 3 adds 2² × 100 × 0.5 = 200, so 300 before rounding to a nice number.
				result += (long)Mathf.Floor(Mathf.Pow(Level.value - 1, Game.instance.data.Constants.hireLevelPower) * data.payBase * data.payScale);//salary incurred by leveling up 
				return Utils.roundToNiceNumber(result);
			}
		}

		public long resetCost
		{
			get
			{
				// Floors pay × workerResetSkillsFactor.
				return (long)Mathf.Floor(pay * Game.instance.data.Constants.workerResetSkillsFactor);
			}
		}

		public int tier
		{
			get
			{
				// Thresholds are inclusive upper bounds; e.g. xpScale 1.3 gives tier 3, and
				// anything above 2 gives 5.
				if(data.xpScale <= 1f)
				{
					return 1;
				}
				if(data.xpScale <= 1.2f)
				{
					return 2;
				}
				if(data.xpScale <= 1.5f)
				{
					return 3;
				}
				if(data.xpScale <= 2f)
				{
					return 4;
				}

				return 5;
			}
		}

		public IEnumerable<KeyValuePair<string, long>> Disciplines
		{
			get
			{
				foreach(string disc in DISCIPLINES)
				{
					FieldInfo info = GetType().GetField(disc);

					// The unboxing cast requires each discipline field to be a long.
					yield return new KeyValuePair<string, long>(disc, (long)info.GetValue(this));
				}
			}
		}

		public IEnumerable<string> SpecificDisciplines
		{
			get
			{
				foreach(string disc in DISCIPLINES)
				{
					FieldInfo info = GetType().GetField(disc);

					// Only disciplines with a positive value are yielded.
					if((long)info.GetValue(this) > 0)
						yield return disc;
				}
			}
		}

		public IEnumerable<string> OrderedDisciplines
		{
			get
			{
				// Positive disciplines come first in list order, then the rest, each name yielded
				// once.
				var specific = new List<string>();
				foreach(string disc in SpecificDisciplines)
				{
					specific.Add(disc);
					yield return disc;
				}

				foreach(string disc in DISCIPLINES)
				{
					if(!specific.Contains(disc))
						yield return disc;
				}
			}
		}

		public long GetDiscipline(string discipline)
		{
			// Names outside DISCIPLINES read as 0 without reflection.
			if(DISCIPLINES.Contains(discipline))
			{
				FieldInfo info = GetType().GetField(discipline);

				return (long)info.GetValue(this);
			}
			return 0;
		}

		public bool HasDisciplinesBeenChanged
		{
			get
			{
				foreach(var disc in Disciplines)
				{
					FieldInfo dataInfo = data.GetType().GetField(disc.Key);
					// WorkerData's discipline fields are unboxed as int, so they must be int; the
					// first differing value returns true.
					if((int)dataInfo.GetValue(data) != GetDiscipline(disc.Key))
					{
						return true;
					}
				}
				return false;
			}
		}

		public bool HasDisciplineBeenChanged(string discipline)
		{
			FieldInfo dataInfo = data.GetType().GetField(discipline);
			return (int)dataInfo.GetValue(data) != GetDiscipline(discipline);
		}

		public string headTextureName
		{
			get
			{
				return Uid + "_head";
			}
		}
	}
}
