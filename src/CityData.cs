/*
 * Loads a city map's buildings and improvements from a binary stream, then Initialize indexes both
 * lists by name. Initialize must run after DeSerialize and before GetBuildingData or
 * GetImprovementData, because it creates the maps those lookups read. In debug builds it also
 * reconciles the map with the game's improvement families. Each family without a building entry
 * gets a placeholder tile appended to buildings, and names present only in the map are logged.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Bellanor
{
	public class CityData
	{
		#region --- public vars ---
		public string name;
		public int w;
		public int h;
		public List<BuildingCityData> buildings;
		public List<ImprovementCityData> improvements;
		#endregion

		#region --- private vars ---
		private Dictionary<string, BuildingCityData> _buildingsMap;
		private Dictionary<string, ImprovementCityData> _improvementsMap;
		#endregion

		/// <summary>
		/// Returns null when the family has no entry. The lookup reads the map built by Initialize,
		/// not the buildings list.
		/// </summary>
		public BuildingCityData GetBuildingData(string family)
		{
			BuildingCityData cityUi = null;
			_buildingsMap.TryGetValue(family, out cityUi);
			return cityUi;
		}

		public ImprovementCityData GetImprovementData(string name)
		{
			ImprovementCityData cityUi = null;
			_improvementsMap.TryGetValue(name, out cityUi);
			return cityUi;
		}

		#region --- Initialize ---

		public void Initialize(Dictionary<string, List<ImprovementData>> improvementFamilies)
		{
			_buildingsMap = new Dictionary<string, BuildingCityData>();
			foreach (var buildingCityData in buildings)
			{
				// When a name repeats, the first entry wins and later ones are only logged. Those
				// later entries stay in buildings but no lookup can reach them.
				if (!_buildingsMap.Keys.Contains(buildingCityData.name))
				{
					_buildingsMap.Add(buildingCityData.name, buildingCityData);
				}
				else
				{
					Logger.Log(LogCategory.Data, "Duplicated building name: {0}", buildingCityData.name);
				}
			}

			_improvementsMap = new Dictionary<string, ImprovementCityData>();
			foreach (var improvementCityData in improvements)
			{
				if (!_improvementsMap.Keys.Contains(improvementCityData.name))
				{
					_improvementsMap.Add(improvementCityData.name, improvementCityData);
				}
				else
				{
					Logger.Log(LogCategory.Data, "Duplicated improvement name: {0}", improvementCityData.name);
				}
			}

			if (UnityEngine.Debug.isDebugBuild)
			{
				// Add buildings found ingame, but not in assets db
				int commonRowX = 600;
				int commonRowY = 350;
				int commonAmmountPerRow = 8;
				int currentX = commonRowX;
				int currentY = commonRowY;
				int commonTileSize = 24;
				var s = string.Empty;

				foreach (var improvementDatas in improvementFamilies.Values)
				{
					// Each family list needs at least one entry, since only index 0 is read to get
					// the family name.
					var improvementData = improvementDatas[0];
					var buildingName = improvementData.family;
					if (!_buildingsMap.Keys.Contains(buildingName))
					{
						s += string.Format(" \"{0}\" ", buildingName);
						var bcd = BuildingCityData.CreateBuildingCityData(buildingName, currentX, currentY, commonTileSize, commonTileSize);
						currentX += commonTileSize;
						if (currentX > commonRowX + (commonAmmountPerRow * commonTileSize))
						{
							currentX = commonRowX;
							currentY += commonTileSize;
						}
						buildings.Add(bcd);
						_buildingsMap.Add(buildingName, bcd);
					}
				}

				if (s != string.Empty)
				{
					Logger.Log(LogCategory.Data, "Building in game not exist in city.json: \n{0}", s);
				}

				// Check if buildings in city.json not exist in game
				s = string.Empty;
				// Placeholders were added above, so only names that came from the deserialized map
				// can be reported as missing from the game.
				foreach (var buldingName in _buildingsMap.Keys)
				{
					if (!improvementFamilies.Keys.Contains(buldingName))
					{
						s += string.Format(" \"{0}\" ", buldingName);
					}
				}

				if (s != string.Empty)
				{
					Logger.Log(LogCategory.Data, "Building in city.json not exist in game: \n{0}", s);
				}
			}
		}
		#endregion

		public void DeSerialize(BinaryReader reader)
		{
			name = reader.ReadString();
			w = reader.ReadInt16();
			h = reader.ReadInt16();
			// Each list is prefixed by an unsigned 16-bit count that becomes its capacity. The
			// loop relies on Capacity equalling that count to read exactly that many records, and
			// a count of 0 leaves the list empty.
			buildings = new List<BuildingCityData>(reader.ReadUInt16());
			for (int i = 0; i < buildings.Capacity; ++i)
			{
				var b = new BuildingCityData();
				b.DeSerialize(reader);
				buildings.Add(b);
			}

			improvements = new List<ImprovementCityData>(reader.ReadUInt16());
			for (int i = 0; i < improvements.Capacity; ++i)
			{
				var b = new ImprovementCityData();
				b.DeSerialize(reader);
				improvements.Add(b);
			}
		}
	}
}
