/*
 * Fills the achievements tab of the shopkeeper detail view with one
 * DetailShopkeeperAchievementControl.Info per achievement family. It rebuilds only while the tab
 * is toggled on. It groups the user's achievements by family, finds the highest level held, and
 * picks the next level to show or the top level if the family is finished. It then attaches that
 * family's unclaimed, non-hidden achievements. The list is sorted so families with more unclaimed
 * rewards come first, then unfinished families by how little they have left.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

namespace Bellanor
{
    public class DetailShopkeeperAchievementsControl : Control
    {
        public ListView listView;
        public DetailShopkeeperControl skControl;
        public ButtonToggleController tabButton;

        protected override void Start()
        {
            base.Start();
            tabButton.onToggled += RefreshItems;
            // Items are built and refreshed on customization confirm only in User mode. Other
            // modes rely on the tab toggle alone.
            if (skControl.mode == DetailShopkeeperControl.Mode.User)
            {
                RefreshItems();
                skControl.skCustomizationsControl.confirmControl.confirmButton.onClick.AddListener(RefreshItems);
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            tabButton.onToggled -= RefreshItems;
            if (skControl.mode == DetailShopkeeperControl.Mode.User)
            {
                skControl.skCustomizationsControl.confirmControl.confirmButton.onClick.RemoveListener(RefreshItems);
            }
        }

        /// <summary>
        /// Rebuilding a hidden tab would be wasted work. Toggling the tab on calls this again.
        /// </summary>
        void RefreshItems()
        {
            if (!tabButton.isToggled)
            {
                return;
            }
            listView.DeleteAll();

            // Despite its name, this maps each family to its non-hidden achievements that are not
            // yet claimed. These lists are passed by reference into each row's Info.
            Dictionary<string, List<AchievementData>> claimedAchievements = new Dictionary<string, List<AchievementData>>();
            List<DetailShopkeeperAchievementControl.Info> claimable = new List<DetailShopkeeperAchievementControl.Info>();

            //created dictionary with current achievements
            //used to compare to completed achievements
            Dictionary<string, List<Achievement>> currentAchievements = new Dictionary<string, List<Achievement>>();
            foreach(Achievement achievement in Game.instance.user.Achievements)
            {
                Utils.AddValueToList(currentAchievements, achievement.data.family, achievement);
                if (!achievement.data.hidden && !achievement.claimed)
                {
                    Utils.AddValueToList(claimedAchievements, achievement.data.family, achievement.data);
                }

            }

            foreach (string key in currentAchievements.Keys)
            {
                // Sorts each family by level in descending order, so First() below is the highest
                // level the user holds.
                currentAchievements[key].Sort((Achievement a, Achievement b) => { return b.data.level.CompareTo(a.data.level); });
            }

            //adding next achievement data to claimable if current level has been completed
            foreach (string key in Game.instance.data.AchievementFamilies.Keys)
            {
                if (currentAchievements.ContainsKey(key))
                {
                    AchievementData ad = currentAchievements[key].First().data;
                    if (!ad.hidden)
                    {
                        // Because level N sits at index N-1, index ad.level is the next level. For
                        // example, a family of 5 with level 2 held shows index 2, which is level
                        // 3. A family at its top level shows that level itself.
                        if (ad.level < Game.instance.data.AchievementFamilies[key].Count)
                        {
                            AchievementData nextAd = Game.instance.data.AchievementFamilies[key][System.Convert.ToInt32(ad.level)];
                            claimable.Add(new DetailShopkeeperAchievementControl.Info(nextAd, claimedAchievements.ContainsKey(nextAd.family) ? claimedAchievements[nextAd.family] : Enumerable.Empty<AchievementData>().ToList()));
                        }
                        else
                        {
                            claimable.Add(new DetailShopkeeperAchievementControl.Info(ad, claimedAchievements.ContainsKey(ad.family) ? claimedAchievements[ad.family] : Enumerable.Empty<AchievementData>().ToList()));
                        }
                    }
                }
                else
                {
                    // The user holds nothing in this family yet, so its first level is shown
                    // unless it is hidden.
                    AchievementData ad = Game.instance.data.AchievementFamilies[key][0];
                    if (!ad.hidden)
                    {
                        claimable.Add(new DetailShopkeeperAchievementControl.Info(ad, claimedAchievements.ContainsKey(ad.family) ? claimedAchievements[ad.family] : Enumerable.Empty<AchievementData>().ToList()));
                    }
                }
            }

            //sorting achievements so unclaimed achievements are at the top of the list
            claimable.Sort((DetailShopkeeperAchievementControl.Info a, DetailShopkeeperAchievementControl.Info b) => 
            {
                if (a.unclaimedAchievements.Count < b.unclaimedAchievements.Count)
                {
                    return 1;
                }
                else if (a.unclaimedAchievements.Count > b.unclaimedAchievements.Count)
                {
                    return -1;
                }
                else
                {
                    long dif = a.achievementData.threshold - Game.instance.user.AchievementStats.GetValue(a.achievementData.family);
                    long dif2 = b.achievementData.threshold - Game.instance.user.AchievementStats.GetValue(b.achievementData.family);
                    if (dif <= 0 || dif2 <= 0)
                    {
                        if (dif <= 0 && dif2 > 0)
                        {
                            return 1;
                        }
                        else if (dif > 0 && dif2 <= 0)
                        {
                            return -1;
                        }
                    }
                    else
                    {
                        if (dif < dif2)
                        {
                            return -1;
                        }
                        else if (dif > dif2)
                        {
                            return 1;
                        }
                    }
                }
                return 0;
            });

            //adding achievements to the list
            foreach (DetailShopkeeperAchievementControl.Info info in claimable)
            {
                listView.AddItem(info);
            }
        }
    }
}
