/*
 * Holds one starter package offer read by DeSerialize and decides, against the current user,
 * whether it is still valid. isValid needs both checks to pass. The consumed check reads the
 * user's flags. The expiry check applies only to time-limited packages and counts expiry days from
 * the user's creation time. name and description come from the game's text service on each read.
 */
using System;
using System.IO;
using Bellanor;
using UnityEngine;

namespace Bellanor
{
	public class StarterPackageData
	{
		public enum ExpiresType { Unknown, Consumable, TimeLimited }

		public string uid;
		public int priority;
		public string usd;
		public int flag;
		public int expiry;
		public string expiresFrom;

		public int gems;
		public int kreds;
		public int days;
		public int gold;
		public string items;
		public string slots;
		public string blueprints;
		public string modules;
		public string customizations;
		public string hash;

		/// <summary>
		/// Unknown is the default value and also means not yet computed. The first read of
		/// expiresType sets the cached value from expiresFrom, and later reads reuse it.
		/// </summary>
		private ExpiresType _expiresType;
		public ExpiresType expiresType
		{
			get
			{
				if (_expiresType == ExpiresType.Unknown)
				{
					// Only "creation" gives TimeLimited. Any other value, including null or empty,
					// gives Consumable.
					switch (expiresFrom)
					{
						case "creation":
							_expiresType = ExpiresType.TimeLimited;
							break;
						default:
							_expiresType = ExpiresType.Consumable;
							break;
					}
				}

				return _expiresType;
			}
		}

		public bool isValid
		{
			get { return !hasBeenConsumed && !isExpired; }
		}

		public bool hasBeenConsumed
		{
			// A flag of 0 means no flag is tied to the package, so it never counts as consumed.
			get { return flag != 0 && Game.instance.user.Flags.HasFlag(flag); }
		}

		public bool isExpired
		{
			get
			{
				switch (expiresType)
				{
					case ExpiresType.TimeLimited:
						// With expiry 7, the end time is seven days after the user's creation
						// ticks, and it is compared with the local DateTime.Now.
						DateTime endTime = new DateTime(Game.instance.user.Created.Get().Ticks).AddDays(expiry);
						return endTime < DateTime.Now;
				}
				return false;
			}
		}

		public TimeSpan timeLeft
		{
			get
			{
				switch (expiresType)
				{
					// The result turns negative once the end time has passed. Consumable packages
					// always report zero.
					case ExpiresType.TimeLimited:
						DateTime endTime = new DateTime(Game.instance.user.Created.Get().Ticks).AddDays(expiry);
						return endTime - DateTime.Now;
				}
				return TimeSpan.Zero;
			}
		}

		public string name { get { return Game.instance.text.GetStarterPackageName(this); } }

		public string description { get { return Game.instance.text.GetStarterPackageDescription(this); } }

		public void DeSerialize(BinaryReader reader)
		{
			uid = reader.ReadString();
			priority = reader.ReadInt32();
			usd = reader.ReadString();
			flag = reader.ReadInt32();
			expiry = reader.ReadInt32();
			expiresFrom = reader.ReadString();
			gems = reader.ReadInt32();
			kreds = reader.ReadInt32();
			days = reader.ReadInt32();
			gold = reader.ReadInt32();
			items = reader.ReadString();
			slots = reader.ReadString();
			blueprints = reader.ReadString();
			modules = reader.ReadString();
			customizations = reader.ReadString();
			hash = reader.ReadString();
		}
	}
}
