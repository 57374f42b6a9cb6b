/*
 * Holds localized strings grouped by category, loads them from a binary stream and resolves them
 * by keys built from data uids or families. DeSerialize must run before any lookup, since it
 * creates every dictionary. Each public lookup funnels into the private GetText, which records the
 * requested key, swaps known placeholders for live values and marks missing entries. DumpFile
 * merges the recorded keys into a comma-separated file, so keys gathered across runs accumulate.
 */
namespace Bellanor
{
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Text.RegularExpressions;

	public class TextData
	{
		public const string CODE_HASH = "69ec946e44e7944e7d047d896185855a";

		/// <summary>
		/// Produces a replacement value on demand, so placeholders reflect state at lookup time.
		/// </summary>
		private delegate string getString();

	    public Dictionary<string, string> modules;
	    public Dictionary<string, string> improvements;
	    public Dictionary<string, string> items;
	    public Dictionary<string, string> texts;
        public Dictionary<string, string> workers;
        public Dictionary<string, string> customers;
        public Dictionary<string, string> adventures;
        public Dictionary<string, string> quests;
        public Dictionary<string, string> achievements;
        public Dictionary<string, string> dialogs;
        public Dictionary<string, string> gemPackages;
        public Dictionary<string, string> starterPackages;
        public Dictionary<string, string> powers;
        public Dictionary<string, string> temporaryPowers;
		public Dictionary<string, string> shopkeeperCustomization;

		/// <summary>
		/// Serves as a set of every key GetText has been asked for, found or not; the value is
		/// always 1.
		/// </summary>
		private Dictionary<string, int> _usedStrings = new Dictionary<string, int>();

		/// <summary>
		/// Matches a brace-wrapped run of letters and underscores, such as {playerName}.
		/// </summary>
		private readonly Regex _textParamsRx = Utils.CreateRegex("{[_a-zA-Z]+}");
		private Dictionary<string, getString> _repacableTexts;

	    /// <summary>
	    /// The placeholder table is built here, before any lookup can need it.
	    /// </summary>
	    public TextData()
		{
			InitReplacableDictionary();
	    }

	    /// <summary>
	    /// Reads fifteen sections in a fixed order, each a UInt16 count followed by that many name
	    /// and value pairs read with ReadString. The order must match the writer exactly, or every
	    /// later section is misread. Each section holds at most 65535 entries, and a repeated name
	    /// makes Add throw ArgumentException.
	    /// </summary>
	    public void DeSerialize(BinaryReader reader)
	    {
	        ushort modulesSize = reader.ReadUInt16();
	        // The count doubles as the initial capacity, so the dictionary does not grow while it
	        // fills.
	        modules = new Dictionary<string, string>(modulesSize);

	        for (int i = 0; i < modulesSize; ++i)
	        {
	            string name = reader.ReadString();
	            string value = reader.ReadString();

	            modules.Add(name, value);
	        }

	        ushort improvementsSize = reader.ReadUInt16();
	        improvements = new Dictionary<string, string>(improvementsSize);

	        for (int i = 0; i < improvementsSize; ++i)
	        {
	            string name = reader.ReadString();
	            string value = reader.ReadString();

	            improvements.Add(name, value);
	        }

	        ushort itemsSize = reader.ReadUInt16();
	        items = new Dictionary<string, string>(itemsSize);

	        for (int i = 0; i < itemsSize; ++i)
	        {
	            string name = reader.ReadString();
	            string value = reader.ReadString();

	            items.Add(name, value);
	        }

	        ushort textsSize = reader.ReadUInt16();
	        texts = new Dictionary<string, string>(textsSize);

	        for (int i = 0; i < textsSize; ++i)
	        {
	            string name = reader.ReadString();
	            string value = reader.ReadString();

	            texts.Add(name, value);
	        }

	        ushort workersSize = reader.ReadUInt16();
	        workers = new Dictionary<string, string>(workersSize);

	        for (int i = 0; i < workersSize; ++i)
	        {
	            string name = reader.ReadString();
	            string value = reader.ReadString();

	            workers.Add(name, value);
	        }

			ushort customersSize = reader.ReadUInt16();
			customers = new Dictionary<string, string>(customersSize);

			for (int i = 0; i < customersSize; ++i)
			{
				string name = reader.ReadString();
				string value = reader.ReadString();

				customers.Add(name, value);
			}

			ushort adventuresSize = reader.ReadUInt16();
			adventures = new Dictionary<string, string>(adventuresSize);

			for (int i = 0; i < adventuresSize; ++i)
			{
				string name = reader.ReadString();
				string value = reader.ReadString();

				adventures.Add(name, value);
			}

			ushort questsSize = reader.ReadUInt16();
			quests = new Dictionary<string, string>(questsSize);

			for (int i = 0; i < questsSize; ++i)
			{
				string name = reader.ReadString();
				string value = reader.ReadString();

				quests.Add(name, value);
			}

			ushort achievementsSize = reader.ReadUInt16();
			achievements = new Dictionary<string, string>(achievementsSize);

			for (int i = 0; i < achievementsSize; ++i)
			{
				string name = reader.ReadString();
				string value = reader.ReadString();

				achievements.Add(name, value);
			}

			ushort dialogSize = reader.ReadUInt16();
			dialogs = new Dictionary<string, string>(dialogSize);

			for (int i = 0; i < dialogSize; ++i)
			{
				string name = reader.ReadString();
				string value = reader.ReadString();

				dialogs.Add(name, value);
			}

			ushort gemPackagesSize = reader.ReadUInt16();
			gemPackages = new Dictionary<string, string>(gemPackagesSize);

			for (int i = 0; i < gemPackagesSize; ++i)
			{
				string name = reader.ReadString() ;
				string value = reader.ReadString();

				gemPackages.Add(name, value);
			}

            ushort starterPackageSize = reader.ReadUInt16();
            starterPackages = new Dictionary<string, string>(starterPackageSize);

            for (int i = 0; i < starterPackageSize; ++i)
            {
                string name = reader.ReadString();
                string value = reader.ReadString();

                starterPackages.Add(name, value);
            }

            ushort powersSize = reader.ReadUInt16();
            powers = new Dictionary<string, string>(powersSize);

            for (int i = 0; i < powersSize; ++i)
            {
                string name = reader.ReadString();
                string value = reader.ReadString();

                powers.Add(name, value);
            }

            ushort temporaryPowersSize = reader.ReadUInt16();
            temporaryPowers = new Dictionary<string, string>(temporaryPowersSize);

            for (int i = 0; i < temporaryPowersSize; ++i)
            {
                string name = reader.ReadString();
                string value = reader.ReadString();

                temporaryPowers.Add(name, value);
            }

            // The final section; afterward the reader is left just past the shopkeeper entries.
            ushort shopkeeperCustomizationSize = reader.ReadUInt16();
            shopkeeperCustomization = new Dictionary<string, string>(shopkeeperCustomizationSize);

            for (int i = 0; i < shopkeeperCustomizationSize; i++)
            {
                string name = reader.ReadString();
                string value = reader.ReadString();

                shopkeeperCustomization.Add(name, value);
            }
        }

        /// <summary>
        /// Module names are keyed by family, not uid, with 01 appended: family abc reads
        /// abc01_name.
        /// </summary>
        public string GetModuleText(ModuleData data)
        {
            return GetText(modules, data.family + "01_name");
        }

        /// <summary>
        /// Improvements use two keys: uid plus _name for one improvement, and family plus 01_name
        /// for the family title.
        /// </summary>
        public string GetImprovementsText(ImprovementData data)
        {
            return GetText(improvements, data.uid + "_name");
        }

        public string GetImprovementFamilyText(ImprovementData data)
        {
            return GetText(improvements, data.family + "01_name");
        }

        public string GetItemsText(ItemData data)
        {
            return GetText(items, data.uid + "_name");
        }

        /// <summary>
        /// Looks in texts; with alwaysValid false, a missing key returns null instead of the
        /// bracketed key.
        /// </summary>
        public string GetText(string key, bool alwaysValid = true)
        {
            return GetText(texts, key, alwaysValid);
        }

        public string GetWorkerText(WorkerData data)
        {
            return GetText(workers, data.uid + "_name");
        }

        public string GetCustomersText(CustomerData data)
		{
			return GetText(customers, data.uid + "_name");
		}
		
		public string GetAdventuresText(AdventureData data)
		{
			return GetText(adventures, data.uid + "_name");
		}
		
		public string GetQuestsText(QuestData data)
		{
			return GetText(quests, data.uid + "_name");
		}
		
		/// <summary>
		/// Achievement names and descriptions are keyed by family, so every tier of a family shares
		/// one text.
		/// </summary>
		public string GetAchievementsText(AchievementData data)
		{
			return GetText(achievements, string.Format("{0}01_name", data.family));
		}

		public string GetAchievementsDescription(AchievementData data)
		{
			return GetText(achievements, string.Format ("{0}01_description", data.family));
		}

		/// <summary>
		/// Dialog keys are passed as given, with the same alwaysValid rule as GetText.
		/// </summary>
		public string GetDialogsText(string key, bool alwaysValid = true)
		{
			return GetText(dialogs, key, alwaysValid);
		}
		
		public string GetGemPackagesText(GemPackageData data)
		{
			return GetText(gemPackages, data.uid + "_name");
		}

        public string GetStarterPackageName(StarterPackageData data)
        {
            return GetText(starterPackages, data.uid + "_name");
        }

        public string GetStarterPackageDescription(StarterPackageData data)
        {
            return GetText(starterPackages, data.uid + "_description");
        }

        /// <summary>
        /// A uid ending in a digit drops that one character and uses the tier 1 key, so speed3 and
        /// speed12 read speed1_name and speed11_name; other uids use uid plus _name. An empty uid
        /// throws IndexOutOfRangeException.
        /// </summary>
        public string GetPowerName(PowerData data)
        {
            return char.IsDigit(data.uid[data.uid.Length - 1]) ? GetText(powers, string.Format("{0}1_name", data.uid.Substring(0, data.uid.Length - 1))) : GetText(powers, data.uid + "_name");
        }

        /// <summary>
        /// Applies the same rule to a bare uid string.
        /// </summary>
        public string GetPowerName(string powerUid)
        {
            return char.IsDigit(powerUid[powerUid.Length - 1]) ? GetText(powers, string.Format("{0}1_name", powerUid.Substring(0, powerUid.Length - 1))) : GetText(powers, powerUid + "_name");
        }

        /// <summary>
        /// Applies the same rule with the _description suffix.
        /// </summary>
        public string GetPowerDescription(PowerData data)
        {
            return char.IsDigit(data.uid[data.uid.Length - 1]) ? GetText(powers, string.Format("{0}1_description", data.uid.Substring(0, data.uid.Length - 1))) : GetText(powers, data.uid + "_description");
        }

        public string GetTemporaryPowersText(TemporaryPowerData data)
        {
            return GetText(temporaryPowers, data.uid + "_name");
        }

		public string GetShopkeeperCustomizationText(ShopkeeperCustomizationData data)
		{
			return GetText(shopkeeperCustomization, data.uid + "_name");
		}

		/// <summary>
		/// The key is recorded before the lookup, so misses are counted too. A value that is found
		/// but null or empty counts as missing: with alwaysValid it becomes the key wrapped in
		/// square brackets, otherwise null.
		/// </summary>
		private string GetText(Dictionary<string, string> dict, string key, bool alwaysValid = true)
		{
			string ret = key;
			_usedStrings[key] = 1;
					
			if (dict.TryGetValue(key, out ret) && !string.IsNullOrEmpty(ret))
			{
				// The cheap '{' check skips the regex for most strings. Only the first match is
				// used, and since the pattern has no capture groups, Groups holds just that whole
				// token. Replace swaps every occurrence of it, and a token with no entry in the
				// table is left as written.
				if (ret.IndexOf('{') != -1 && _textParamsRx.IsMatch(ret))
				{
					var match = _textParamsRx.Match(ret);

					foreach (Group c in match.Groups)
					{
						if (_repacableTexts.ContainsKey(c.Value))
							ret = ret.Replace(c.Value, _repacableTexts[c.Value]());
					}
				}				
			}
			else if (alwaysValid)
			{
				ret = "[" + key + "]";
			}
			else
			{
				ret = null;
			}

			return ret;
		}
		
		private void InitReplacableDictionary()
		{
			_repacableTexts = new Dictionary<string, getString>();

			// The lambda reads the user's name at each lookup, not once at construction.
			_repacableTexts["{playerName}"] = () => Game.instance.user.Name;
		}
		
		/// <summary>
		/// Keys already in the file are read, split on commas and merged with this session's keys
		/// in a dictionary, which drops duplicates. The file is then deleted and recreated, so it
		/// ends up holding the union. With no file present, only this session's keys are written.
		/// </summary>
		public void DumpFile()
		{
			var res = new Dictionary<string, int>();
			
			var file = new FileInfo(LoadingUtils.GetFullPath("Assets/../build/used_strings.csv"));

			if (file.Exists)
			{
				using (StreamReader reader = new StreamReader(file.OpenRead()))
				{
					var s = reader.ReadToEnd();
					
					var uids = s.Split(",".ToCharArray());
					
					foreach (var uid in uids)
					{
						res[uid] = 1;
					}
				}
				
				file.Delete();
			}
			
			foreach (var key in _usedStrings.Keys)
			{
				res[key] = 1;
			}

			using (StreamWriter writer = new StreamWriter(file.Create()))
			{
				writer.Write(string.Join(",", res.Keys.ToArray()));
			}
		}

	}
}
