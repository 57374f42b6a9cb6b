/*
 * Defines improvement records read from a binary stream, the boost entries attached to them, and
 * an unlock descriptor. ImprovementData.DeSerialize reads its scalar fields, then two
 * count-prefixed lists of BoostData, then a hash string. Each boost entry is read by
 * BoostData.DeSerialize. A BoostData keeps its raw integer type, and two properties reinterpret
 * that integer as either the collective or the individual boost enum.
 */
using System.Collections.Generic;
using System.IO;

namespace Bellanor
{
    public class BoostData
    {
        public enum CollectiveBoostType
        {
            None = 0,
            CustomerPower,
            Discipline,
            DisciplineCapacity,
            QuestTime,
            ResourceRate,
            WorkerXp,
            PlayerXp,
            Upgrade
        }

        public enum IndividualBoostType
        {
            None = 0,
            CustomerXp,
            QuestTime,
            ResourceQuantity,
            WorkerXp,
            PlayerXp,
            Energy,
            Upgrade
        }

        #region --- public vars ---

        public string modifies;
        public float val;
        public string op;
        public int type;

        /// <summary>
        /// The casts do not validate, and the same number means different things in the two enums.
        /// For example, type 3 reads as DisciplineCapacity here but as ResourceQuantity through
        /// individualBoostType.
        /// </summary>
        public CollectiveBoostType collectiveBoostType { get { return (CollectiveBoostType) type; } }
        public IndividualBoostType individualBoostType { get { return (IndividualBoostType) type; } }

        #endregion

        #region --- Serialization ---
        public void DeSerialize(BinaryReader reader)
        {
            modifies = reader.ReadString();
            val = reader.ReadSingle();
            op = reader.ReadString();
            type = reader.ReadInt32();
        }

        #endregion
    }

    public class ImprovementData
    {
        #region --- public vars ---
        public string name { get { return Game.instance.text.GetImprovementsText(this); } }

        public string uid;
        public string family;
        public int level;
        public long amount;
        public string parent;
        public int population;
        public int tavern;
        public string resource;
        public int resourceRate;
        public string worker;
        public int workerMaxLevel;
        public string hero;
        public int heroMaxLevel;
        public string adventure;
        public int adventureMaxBoss;
        public string collective;
        public string individual;
        public List<BoostData> collectives;
        public List<BoostData> individuals;
        public string hash;
        #endregion

        #region --- Serialization ---
        public void DeSerialize(BinaryReader reader)
        {
            uid = reader.ReadString();
            family = reader.ReadString();
            // Field widths vary. amount is 64-bit, population and resourceRate are signed 16-bit,
            // and tavern, workerMaxLevel, heroMaxLevel and adventureMaxBoss are single bytes (0 to
            // 255).
            level = reader.ReadInt32();
            amount = reader.ReadInt64();
            parent = reader.ReadString();
            population = reader.ReadInt16();
            tavern = reader.ReadByte();
            resource = reader.ReadString();
            resourceRate = reader.ReadInt16();
            worker = reader.ReadString();
            workerMaxLevel = reader.ReadByte();
            hero = reader.ReadString();
            heroMaxLevel = reader.ReadByte();
            adventure = reader.ReadString();
            adventureMaxBoss = reader.ReadByte();
            collective = reader.ReadString();
            individual = reader.ReadString();

            // The unsigned 16-bit count becomes the list capacity, and the loop reads Capacity
            // entries. A count of 0 reads nothing and leaves an empty list.
            collectives = new List<BoostData>(reader.ReadUInt16());
            for (int i = 0; i < collectives.Capacity; ++i)
            {
                var b = new BoostData();
                b.DeSerialize(reader);
                collectives.Add(b);
            }

            individuals = new List<BoostData>(reader.ReadUInt16());
            for (int i = 0; i < individuals.Capacity; ++i)
            {
                var b = new BoostData();
                b.DeSerialize(reader);
                individuals.Add(b);
            }

            // hash is read after both boost lists, so a count that does not match the stream
            // shifts this read as well.
            hash = reader.ReadString();
        }

        #endregion
    }

    public class ImprovementUnlockData
    {
        public enum Type { Hero, Adventure, Worker, Resource, Population, Building }

        /// <summary>
        /// isNew defaults to false when the caller omits it.
        /// </summary>
        public ImprovementUnlockData(Type type, string unlock, long max, long unlockedAt, bool isNew = false)
        {
            this.type = type;
            this.unlock = unlock;
            this.max = max;
            this.unlockedAt = unlockedAt;
            this.isNew = isNew;
        }

        public Type type;
        public string unlock;
        public long max;
        public long unlockedAt;
        public bool isNew;
    }

}
