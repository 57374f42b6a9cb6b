/*
 * Client-side state of one placed module, synced from the server: id, family, level, limbo flag,
 * position and orientation. Static module data is looked up from game data by family and level and
 * cached until the level changes; the type enum is derived from that data once. Static helpers
 * build asset names that change every five levels and keep one instantiated card material per
 * module data hash. IsBoosted scans the active city boosts for discipline boosts that list this
 * module's discipline.
 */
using Bellanor;
using Bellanor.TD;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Bellanor {
    /// <summary>
    /// Module Network Object.
    /// </summary>
    [NetworkObjectMetaData]
    public class Module : NetworkObject
    {
        // Structure types
        public const string LAYOUT = "layout";
        public const string STOREFRONT = "storefront";
        public const string WORKSHOP = "workshop";
        public const string LIMBO = "limbo";
        public const string ALL = "all";

        // Module types
        public const string OBJECT_TYPE = "object";
        public const string FLOOR_TYPE = "floor";
        public const string WALL_TYPE = "wall";
        public const string EXTERIOR_TYPE = "exterior";

        [NetworkObjectAttributeAlias("id")]
        public string Id;

        [NetworkObjectAttributeAlias("family")]
        public Field<string> Family;

        [NetworkObjectAttributeAlias("level")]
        public Field<long> Level;

        [NetworkObjectAttributeAlias("inLimbo")]
        public Field<bool> inLimbo;

        [NetworkObjectAttributeAlias("x")]
        public Field<long> X;

        [NetworkObjectAttributeAlias("y")]
        public Field<long> Y;

        [NetworkObjectAttributeAlias("o")]
        public Field<long> O;

        public bool tryPlace = false;

        /// <summary>
        /// The level the cached _Data was fetched for, compared on each Data read.
        /// </summary>
        private long _dataLevel;
        private ModuleData _Data;
        public ModuleData Data
        {
            get
            {
                // The cache key is only the level, so after an upgrade the next read fetches the
                // new level's data without any explicit invalidation.
                if (this._Data == null || this._dataLevel != (long)this.Level)
                {
                    this._Data = Game.instance.data.FindModule(this.Family, this.Level);
                    this._dataLevel = (long)this.Level;
                }

                return this._Data;
            }
        }

        public ModuleSpecialityData speciality
        {
            get
            {
                // Looked up again on every read; nothing is cached here.
                return Game.instance.data.FindModuleSpeciality(this.Data);
            }
        }

        public string Discipline
        {
            get
            {
                return Data.DisciplineUid;
            }
        }

        public bool IsBoosted
        {
            get
            {
                // Only active boosts that carry improvement data are checked, and the first
                // discipline or discipline-capacity boost listing this discipline ends the scan.
                foreach (var cityBoost in Game.instance.user.City.boosts.Where(x => x.isActive && x.improvementData != null))
                {
                    foreach (var boostData in cityBoost.improvementData.collectives)
                    {
                        if (boostData.collectiveBoostType == BoostData.CollectiveBoostType.Discipline ||
                            boostData.collectiveBoostType == BoostData.CollectiveBoostType.DisciplineCapacity)
                        {
                            if (boostData.modifies.FastIndexOf(Discipline) >= 0)
                            {
                                return true;
                            }
                        }
                    }
                }

                return false;
            }
        }


        /// <summary>
        /// Number of module levels that share one asset.
        /// </summary>
        private static int ASSET_CHANGE_STEP = 5;

        public string GetAssetName()
        {
            return Module.GetAssetName(this.Family, this.Level);
        }

        public static long GetAssetLevel(long level)
        {
            // Integer division groups levels in fives: 1 to 5 give 1, 6 to 10 give 2, and 11 gives
            // 3.
            return ((level - 1) / ASSET_CHANGE_STEP) + 1;
        }

        public static string GetAssetName(string family, long level)
        {
            // The family is followed by the asset level padded to two digits, so family "abc" at
            // level 7 gives "abc02".
            return string.Format("{0}{1,2:00}", family, Module.GetAssetLevel(level));
        }

        public static string GetAssetName(ModuleData data)
        {
            return Module.GetAssetName(data.family, data.level);
        }

        /// <summary>
        /// Keyed by ModuleData.GetHashCode, so two data objects with the same hash code share one
        /// material.
        /// </summary>
        private static Dictionary<int, Material> _materials = new Dictionary<int, Material>();
        public static Material GetUiMaterial(ModuleData moduleData)
        {
            if (_materials.ContainsKey(moduleData.GetHashCode()))
            {
                return _materials[moduleData.GetHashCode()];
            }
            // The material is chosen by the module's footprint, width by height, with a default
            // card material as a fallback.
            string resName = string.Format("Materials/ModuleCard{0}x{1}", moduleData.width, moduleData.height);
            Material source = Resources.Load<Material>(resName);
            if (source == null)
            {
                // use the default
                source = Resources.Load<Material>("Materials/ModuleCardDefault");
            }
            // A copy is instantiated so that changes to the returned material leave the loaded
            // asset alone. Caching the copy means each key is instantiated only once.
            Material result = GameObject.Instantiate(source);
            _materials[moduleData.GetHashCode()] = result;

            return result;
        }


        private eModuleType _type = eModuleType.eInvalid;
        public eModuleType type
        {
            get
            {
                // eInvalid serves as "not yet computed". If Data.type matches none of the four
                // strings, the field stays eInvalid, the assert fires, and the lookup runs again
                // on the next read.
                if (_type != eModuleType.eInvalid) return _type;
                if (Data.type == OBJECT_TYPE) _type = eModuleType.eObject;
                else if (Data.type == FLOOR_TYPE) _type = eModuleType.eFloor;
                else if (Data.type == WALL_TYPE) _type = eModuleType.eWall;
                else if (Data.type == EXTERIOR_TYPE) _type = eModuleType.eExterior;

                Debug.Assert(_type != eModuleType.eInvalid);
                return _type;
            }
        }

        public static long GetPurchaseGemCost(ModuleData moduleData)
        {
            return moduleData.cost;
        }

        /// <summary>
        /// Returns the cost of whatever data is passed in, so callers must pass the data for the
        /// target level.
        /// </summary>
        public static long GetUpgradeGemCost(ModuleData moduleData)
        {
            return moduleData.cost;
        }
        
    }
}
