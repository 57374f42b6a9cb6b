/*
 * Fills one flat table of game-wide settings from a BinaryReader in a single long sequence of
 * reads. Each field is read to match its declared type: a 4-byte little-endian Int32, a 4-byte
 * single-precision float or a length-prefixed string. The reads follow the declaration order, and
 * that order is the only thing that locates each value in the stream. Inserting, removing or
 * reordering one read shifts every later field, so the writer and this method must change
 * together. The class holds only public fields, with no checks or derived values.
 */
using System.IO;
using UnityEngine;

namespace Bellanor
{
    public class ConstantsData
    {
		/// <summary>
		/// Both are read as 4-byte Int32 values first, so in a well-formed stream they occupy bytes
		/// 0 to 7 before the first string begins.
		/// </summary>
		public int startingGold;
		public int startingGems;
		/// <summary>
		/// These three settings stay as raw strings; this class does not split or parse them, so
		/// any structure inside them is left to whatever reads the fields.
		/// </summary>
		public string startingModules;
		public string startingWorkers;
		public string startingInventory;
		public int defaultStorageCapacity;
		public int defaultEnergyCapacity;
		public int maxSlots;
		public int maxVisitors;
		public int maxEmployees;
		public int maxQuests;
		public int maxTrades;
		public int numItemLevels;
		public int maximumWorkerLevel;
		/// <summary>
		/// Floats here and below are read with ReadSingle, four little-endian bytes in IEEE 754
		/// single precision, so a value such as 0.5 takes exactly the same space as an int.
		/// </summary>
		public float energyDiscountLevelRatio;
		public float energySurchargeLevelRatio;
		public float energySuggestLevelRatio;
		public float energyBargainLevelRatio;
		public float energyComplimentRefillRatio;
		public float energyIntelligenceMultiplier;
		public float energyPatienceMultiplier;
		public float energyProfBMult;
		public float energyProfCMult;
		public float energyProfDMult;
		public float energyMaxWaitCost;
		/// <summary>
		/// energyRefillCost is the only int in the run of energy settings and sits between two
		/// float groups; reading it as a float would still consume four bytes but would turn the
		/// integer's bits into an unrelated float.
		/// </summary>
		public int energyRefillCost;
		/// <summary>
		/// Six separate quality fields numbered 0 to 5 rather than an array; this class gives no
		/// indexed access, so picking one by quality number means naming the field.
		/// </summary>
		public float quality0Multiplier;
		public float quality1Multiplier;
		public float quality2Multiplier;
		public float quality3Multiplier;
		public float quality4Multiplier;
		public float quality5Multiplier;
		public int maximumAdventureFloors;
		/// <summary>
		/// The companion level fields are numbered 1 to 5, while the loot probability fields below
		/// run 0 to 5 and the loot count fields 1 to 6, so the three groups do not pair up one to
		/// one by number.
		/// </summary>
		public int companion1Level;
		public int companion2Level;
		public int companion3Level;
		public int companion4Level;
		public int companion5Level;
		public float companion0LootProb;
		public float companion1LootProb;
		public float companion2LootProb;
		public float companion3LootProb;
		public float companion4LootProb;
		public float companion5LootProb;
		public int companions1Loots;
		public int companions2Loots;
		public int companions3Loots;
		public int companions4Loots;
		public int companions5Loots;
		public int companions6Loots;
		/// <summary>
		/// Min and max pairs are read as separate ints with no check that min is not above max; a
		/// stream holding min 3 and max 1 loads unchanged.
		/// </summary>
		public int minCustomerItemLevelDelta;
		public int maxCustomerItemLevelDelta;
		public int minCustomerSuggestLevelDelta;
		public int maxCustomerSuggestLevelDelta;
		public int maximumFameLevel;
		public int maximumHeroLevel;
		public float visitorItemInStockProbability;
		public float visitorItemCraftableProbability;
		public float surchargeRatio;
		public float discountRatio;
		public float visitorPercentageToBeSeller;
		public float sellerBaseRatio;
		public float sellerBargainRatio;
		public float sellerBargainMax;
		/// <summary>
		/// findCityLowerRange is declared float and read with ReadSingle, while findCityUpperRange
		/// next to it is an int read with ReadInt32; both take four bytes, so alignment holds
		/// either way, but the writer has to put a float bit pattern in the first slot and an
		/// integer in the second.
		/// </summary>
		public float findCityLowerRange;
		public int findCityUpperRange;
		public int findCityMaximumLowerRangeValue;
		public int findCityMinimumUpperRangeValue;
		public int cityInactivityDays;
		public int rouletteLoseStreakThreshold;
		public int rouletteLoseStreakPassedThreshold;
		public int rouletteDailyReset;
		public int tradeMaxGold;
		public int tradeMaxGems;
		public int tradeMaxQuantity;
		/// <summary>
		/// Both tax values are floats although the trade limits around them are ints, so the read
		/// type switches here and switches back at tradeGemsMinLevel.
		/// </summary>
		public float tradeTaxGems;
		public float tradeTaxGold;
		public int tradeGemsMinLevel;
		public int tradeMinGems;
		public int tradeCancelDelayCooldown;
		public int tradeCancelCooldown;
		public float equipmentSetBonus;
		public float equipmentAdequacyThreshold;
		public float weaponProficiencyMultiplierA;
		public float weaponProficiencyMultiplierB;
		public float weaponProficiencyMultiplierC;
		public float weaponProficiencyMultiplierD;
		public int minimumCraftTimeSeconds;
		public int minimumQuestTimeSeconds;
		public float minimumInvestment;
		/// <summary>
		/// Base and increment pairs alternate per quality level from 1 to 5, so the stream order is
		/// base1, inc1, base2, inc2 and so on, not all bases first.
		/// </summary>
		public float quality1pBase;
		public float quality1pInc;
		public float quality2pBase;
		public float quality2pInc;
		public float quality3pBase;
		public float quality3pInc;
		public float quality4pBase;
		public float quality4pInc;
		public float quality5pBase;
		public float quality5pInc;
		public float quality0EquipMultiplier;
		public float quality1EquipMultiplier;
		public float quality2EquipMultiplier;
		public float quality3EquipMultiplier;
		public float quality4EquipMultiplier;
		public float quality5EquipMultiplier;
		public float questEvenSurvivalRate;
		public float questSurvivalRateBonusPerCompanion;
		public float questDifficultyPower;
		public float adventureGoldMin;
		public float adventureGoldMax;
		public float questXpFactor;
		public float adventureXpFactor;
		public float itemAdequacyLevelDeltaValue;
		public float itemAdequacyProficiencyValue;
		public float itemAdequacyToBreakChancePower;
		public int chestWoodContentLevelFloor;
		public int chestLeatherContentLevelFloor;
		public int chestIronContentLevelFloor;
		public int chestGoldContentLevelFloor;
		public int chestMagicContentLevelFloor;
		public float minimumBreakChance;
		public float zeroBreakChanceThreshold;
		/// <summary>
		/// Break chance multipliers start at quality 1; unlike the equip multiplier group above,
		/// this set has no quality 0 entry.
		/// </summary>
		public float breakChanceQuality1Mult;
		public float breakChanceQuality2Mult;
		public float breakChanceQuality3Mult;
		public float breakChanceQuality4Mult;
		public float breakChanceQuality5Mult;
		public float heroValueMultiplier;
		public float questRewardXpMultiplier;
		public float questRewardXpPower;
		public float fusionTypeWeight;
		public float fusionAvgPriceWeight;
		public float fusionTotalPriceWeight;
		/// <summary>
		/// Seven fusion level thresholds numbered 1 to 7 follow the three float weights, all read
		/// as Int32.
		/// </summary>
		public int fusion1Level;
		public int fusion2Level;
		public int fusion3Level;
		public int fusion4Level;
		public int fusion5Level;
		public int fusion6Level;
		public int fusion7Level;
		public float brokenItemBasePercentage;
		public float brokenItemLevelDifferenceMultiplier;
		public float brokenItemQualityMultiplier;
		public int workerRespecCostPerDisciplines;
		public int workerSkillReset;
		public int medalsDecayThreshold;
		public int borrowHeroMax;
		public int borrowHeroReset;
		public float workerResetSkillsFactor;
		public int boostDurationSeconds;
		public int cityUnlockInvestStep;
		public int cityUnlockInvestTotal;
		public float hireLevelPower;
		public float difficultyXpMultiplierPerLevel;
		public int cityJoinCooldown;
		public int autoCraftPriceOnce;
		public float questHealAllDiscount;
		public float questRepairAllDiscount;
		public float explore1Mult;
		public float explore2Mult;
		public float explore3Mult;
		public float explore4Mult;
		public float explore5Mult;
		public float boss1Mult;
		public float boss2Mult;
		public float boss3Mult;
		public float boss4Mult;
		public float boss5Mult;
		/// <summary>
		/// Nine precraft slot prices, numbered 1 to 9, are nine consecutive Int32 reads, 36 bytes
		/// in all.
		/// </summary>
		public int precraftSlot1Price;
		public int precraftSlot2Price;
		public int precraftSlot3Price;
		public int precraftSlot4Price;
		public int precraftSlot5Price;
		public int precraftSlot6Price;
		public int precraftSlot7Price;
		public int precraftSlot8Price;
		public int precraftSlot9Price;
		public float blueprintCostLevelMult;
		public float blueprintCostLevelPow;
	
        /// <summary>
        /// The constructor sets nothing, so a fresh instance holds zero in every number and null in
        /// every string until DeSerialize runs.
        /// </summary>
        public ConstantsData()
        {
        }

        /// <summary>
        /// There is no length header, version field or checksum, so the stream's layout is defined
        /// only by this sequence of reads. If the stream ends early, the BinaryReader throws
        /// EndOfStreamException partway through, leaving earlier fields with new values and later
        /// fields with whatever they held before.
        /// </summary>
        public void DeSerialize(BinaryReader reader)
		{
			// Example: a stream that begins with the bytes 64 00 00 00 gives startingGold = 100,
			// because Int32 is read little-endian.
			this.startingGold = reader.ReadInt32();
			this.startingGems = reader.ReadInt32();
			// Each string is a 7-bit encoded byte count followed by that many bytes in the
			// reader's encoding, so a 3-byte string takes 4 bytes; from here on every field's
			// offset depends on the lengths of these three strings.
			this.startingModules = reader.ReadString();
			this.startingWorkers = reader.ReadString();
			this.startingInventory = reader.ReadString();
			this.defaultStorageCapacity = reader.ReadInt32();
			this.defaultEnergyCapacity = reader.ReadInt32();
			this.maxSlots = reader.ReadInt32();
			this.maxVisitors = reader.ReadInt32();
			this.maxEmployees = reader.ReadInt32();
			this.maxQuests = reader.ReadInt32();
			this.maxTrades = reader.ReadInt32();
			this.numItemLevels = reader.ReadInt32();
			this.maximumWorkerLevel = reader.ReadInt32();
			this.energyDiscountLevelRatio = reader.ReadSingle();
			this.energySurchargeLevelRatio = reader.ReadSingle();
			this.energySuggestLevelRatio = reader.ReadSingle();
			this.energyBargainLevelRatio = reader.ReadSingle();
			this.energyComplimentRefillRatio = reader.ReadSingle();
			this.energyIntelligenceMultiplier = reader.ReadSingle();
			this.energyPatienceMultiplier = reader.ReadSingle();
			this.energyProfBMult = reader.ReadSingle();
			this.energyProfCMult = reader.ReadSingle();
			this.energyProfDMult = reader.ReadSingle();
			this.energyMaxWaitCost = reader.ReadSingle();
			this.energyRefillCost = reader.ReadInt32();
			this.quality0Multiplier = reader.ReadSingle();
			this.quality1Multiplier = reader.ReadSingle();
			this.quality2Multiplier = reader.ReadSingle();
			this.quality3Multiplier = reader.ReadSingle();
			this.quality4Multiplier = reader.ReadSingle();
			this.quality5Multiplier = reader.ReadSingle();
			this.maximumAdventureFloors = reader.ReadInt32();
			this.companion1Level = reader.ReadInt32();
			this.companion2Level = reader.ReadInt32();
			this.companion3Level = reader.ReadInt32();
			this.companion4Level = reader.ReadInt32();
			this.companion5Level = reader.ReadInt32();
			this.companion0LootProb = reader.ReadSingle();
			this.companion1LootProb = reader.ReadSingle();
			this.companion2LootProb = reader.ReadSingle();
			this.companion3LootProb = reader.ReadSingle();
			this.companion4LootProb = reader.ReadSingle();
			this.companion5LootProb = reader.ReadSingle();
			this.companions1Loots = reader.ReadInt32();
			this.companions2Loots = reader.ReadInt32();
			this.companions3Loots = reader.ReadInt32();
			this.companions4Loots = reader.ReadInt32();
			this.companions5Loots = reader.ReadInt32();
			this.companions6Loots = reader.ReadInt32();
			this.minCustomerItemLevelDelta = reader.ReadInt32();
			this.maxCustomerItemLevelDelta = reader.ReadInt32();
			this.minCustomerSuggestLevelDelta = reader.ReadInt32();
			this.maxCustomerSuggestLevelDelta = reader.ReadInt32();
			this.maximumFameLevel = reader.ReadInt32();
			this.maximumHeroLevel = reader.ReadInt32();
			this.visitorItemInStockProbability = reader.ReadSingle();
			this.visitorItemCraftableProbability = reader.ReadSingle();
			this.surchargeRatio = reader.ReadSingle();
			this.discountRatio = reader.ReadSingle();
			this.visitorPercentageToBeSeller = reader.ReadSingle();
			this.sellerBaseRatio = reader.ReadSingle();
			this.sellerBargainRatio = reader.ReadSingle();
			this.sellerBargainMax = reader.ReadSingle();
			this.findCityLowerRange = reader.ReadSingle();
			this.findCityUpperRange = reader.ReadInt32();
			this.findCityMaximumLowerRangeValue = reader.ReadInt32();
			this.findCityMinimumUpperRangeValue = reader.ReadInt32();
			this.cityInactivityDays = reader.ReadInt32();
			this.rouletteLoseStreakThreshold = reader.ReadInt32();
			this.rouletteLoseStreakPassedThreshold = reader.ReadInt32();
			this.rouletteDailyReset = reader.ReadInt32();
			this.tradeMaxGold = reader.ReadInt32();
			this.tradeMaxGems = reader.ReadInt32();
			this.tradeMaxQuantity = reader.ReadInt32();
			this.tradeTaxGems = reader.ReadSingle();
			this.tradeTaxGold = reader.ReadSingle();
			this.tradeGemsMinLevel = reader.ReadInt32();
			this.tradeMinGems = reader.ReadInt32();
			this.tradeCancelDelayCooldown = reader.ReadInt32();
			this.tradeCancelCooldown = reader.ReadInt32();
			this.equipmentSetBonus = reader.ReadSingle();
			this.equipmentAdequacyThreshold = reader.ReadSingle();
			this.weaponProficiencyMultiplierA = reader.ReadSingle();
			this.weaponProficiencyMultiplierB = reader.ReadSingle();
			this.weaponProficiencyMultiplierC = reader.ReadSingle();
			this.weaponProficiencyMultiplierD = reader.ReadSingle();
			this.minimumCraftTimeSeconds = reader.ReadInt32();
			this.minimumQuestTimeSeconds = reader.ReadInt32();
			// minimumInvestment starts a long run of float reads that lasts through
			// itemAdequacyToBreakChancePower; the next int read is chestWoodContentLevelFloor.
			this.minimumInvestment = reader.ReadSingle();
			this.quality1pBase = reader.ReadSingle();
			this.quality1pInc = reader.ReadSingle();
			this.quality2pBase = reader.ReadSingle();
			this.quality2pInc = reader.ReadSingle();
			this.quality3pBase = reader.ReadSingle();
			this.quality3pInc = reader.ReadSingle();
			this.quality4pBase = reader.ReadSingle();
			this.quality4pInc = reader.ReadSingle();
			this.quality5pBase = reader.ReadSingle();
			this.quality5pInc = reader.ReadSingle();
			this.quality0EquipMultiplier = reader.ReadSingle();
			this.quality1EquipMultiplier = reader.ReadSingle();
			this.quality2EquipMultiplier = reader.ReadSingle();
			this.quality3EquipMultiplier = reader.ReadSingle();
			this.quality4EquipMultiplier = reader.ReadSingle();
			this.quality5EquipMultiplier = reader.ReadSingle();
			this.questEvenSurvivalRate = reader.ReadSingle();
			this.questSurvivalRateBonusPerCompanion = reader.ReadSingle();
			this.questDifficultyPower = reader.ReadSingle();
			this.adventureGoldMin = reader.ReadSingle();
			this.adventureGoldMax = reader.ReadSingle();
			this.questXpFactor = reader.ReadSingle();
			this.adventureXpFactor = reader.ReadSingle();
			this.itemAdequacyLevelDeltaValue = reader.ReadSingle();
			this.itemAdequacyProficiencyValue = reader.ReadSingle();
			this.itemAdequacyToBreakChancePower = reader.ReadSingle();
			this.chestWoodContentLevelFloor = reader.ReadInt32();
			this.chestLeatherContentLevelFloor = reader.ReadInt32();
			this.chestIronContentLevelFloor = reader.ReadInt32();
			this.chestGoldContentLevelFloor = reader.ReadInt32();
			this.chestMagicContentLevelFloor = reader.ReadInt32();
			this.minimumBreakChance = reader.ReadSingle();
			this.zeroBreakChanceThreshold = reader.ReadSingle();
			this.breakChanceQuality1Mult = reader.ReadSingle();
			this.breakChanceQuality2Mult = reader.ReadSingle();
			this.breakChanceQuality3Mult = reader.ReadSingle();
			this.breakChanceQuality4Mult = reader.ReadSingle();
			this.breakChanceQuality5Mult = reader.ReadSingle();
			this.heroValueMultiplier = reader.ReadSingle();
			this.questRewardXpMultiplier = reader.ReadSingle();
			this.questRewardXpPower = reader.ReadSingle();
			this.fusionTypeWeight = reader.ReadSingle();
			this.fusionAvgPriceWeight = reader.ReadSingle();
			this.fusionTotalPriceWeight = reader.ReadSingle();
			this.fusion1Level = reader.ReadInt32();
			this.fusion2Level = reader.ReadInt32();
			this.fusion3Level = reader.ReadInt32();
			this.fusion4Level = reader.ReadInt32();
			this.fusion5Level = reader.ReadInt32();
			this.fusion6Level = reader.ReadInt32();
			this.fusion7Level = reader.ReadInt32();
			this.brokenItemBasePercentage = reader.ReadSingle();
			this.brokenItemLevelDifferenceMultiplier = reader.ReadSingle();
			this.brokenItemQualityMultiplier = reader.ReadSingle();
			// Five Int32 reads are followed by a single float, workerResetSkillsFactor, and then
			// ints again, so this stretch mixes types closely and each read must keep its own
			// type.
			this.workerRespecCostPerDisciplines = reader.ReadInt32();
			this.workerSkillReset = reader.ReadInt32();
			this.medalsDecayThreshold = reader.ReadInt32();
			this.borrowHeroMax = reader.ReadInt32();
			this.borrowHeroReset = reader.ReadInt32();
			this.workerResetSkillsFactor = reader.ReadSingle();
			this.boostDurationSeconds = reader.ReadInt32();
			this.cityUnlockInvestStep = reader.ReadInt32();
			this.cityUnlockInvestTotal = reader.ReadInt32();
			this.hireLevelPower = reader.ReadSingle();
			this.difficultyXpMultiplierPerLevel = reader.ReadSingle();
			this.cityJoinCooldown = reader.ReadInt32();
			this.autoCraftPriceOnce = reader.ReadInt32();
			this.questHealAllDiscount = reader.ReadSingle();
			this.questRepairAllDiscount = reader.ReadSingle();
			// The five explore and five boss multipliers are ten consecutive floats, 40 bytes,
			// read in numeric order.
			this.explore1Mult = reader.ReadSingle();
			this.explore2Mult = reader.ReadSingle();
			this.explore3Mult = reader.ReadSingle();
			this.explore4Mult = reader.ReadSingle();
			this.explore5Mult = reader.ReadSingle();
			this.boss1Mult = reader.ReadSingle();
			this.boss2Mult = reader.ReadSingle();
			this.boss3Mult = reader.ReadSingle();
			this.boss4Mult = reader.ReadSingle();
			this.boss5Mult = reader.ReadSingle();
			this.precraftSlot1Price = reader.ReadInt32();
			this.precraftSlot2Price = reader.ReadInt32();
			this.precraftSlot3Price = reader.ReadInt32();
			this.precraftSlot4Price = reader.ReadInt32();
			this.precraftSlot5Price = reader.ReadInt32();
			this.precraftSlot6Price = reader.ReadInt32();
			this.precraftSlot7Price = reader.ReadInt32();
			this.precraftSlot8Price = reader.ReadInt32();
			this.precraftSlot9Price = reader.ReadInt32();
			// The last two reads are floats; after them the reader sits just past this record, and
			// any following bytes are left unread.
			this.blueprintCostLevelMult = reader.ReadSingle();
			this.blueprintCostLevelPow = reader.ReadSingle();
		}
    }
}
