/*
 * Describes a purchasable upgrade and sends it to the server. The base constructor derives a
 * texture name and a detail line from the upgrade name and level, and it creates the command
 * before any derived constructor runs. UpgradeShop fills in the cost for the next shop level and
 * sends an UpgradeShop command that does not use gems.
 */
using Bellanor;
using UnityEngine;

namespace Bellanor
{
    public abstract class UpgradeShopBase
    {
        protected ServerCommand _command;
        public string textureName { get; internal set; }
        public long cost { get; internal set; }
        public string detail { get; internal set; }
        public string name { get; internal set; }
        public long level { get; internal set; }

        public UpgradeShopBase(string upgradeName, long currentLevel)
        {
            level = currentLevel;
            name = upgradeName;
            textureName = "upgrade_" + name;
            detail = string.Format("Upgrade {0} from level {1} to {2}", name, level, level + 1);

            _command = new ServerCommand();
        }

        public abstract void Execute();
    }


    public class UpgradeShop : UpgradeShopBase
    {
        /// <summary>
        /// The level passed in is the next level. Shop level 2 gives level 3, the cost from level 3
        /// data and the detail "Upgrade shop from level 3 to 4".
        /// </summary>
        public UpgradeShop() : base("shop", Game.instance.user.ShopLevel + 1)
        {
            var data = Game.instance.data.GetShopLevelData(Game.instance.user.ShopLevel + 1);
            cost = data.cost;
        }

        public override void Execute()
        {
            _command.Send("command", "UpgradeShop", "useGems", false, "gemsPrediction", 0);
        }
    }
}
