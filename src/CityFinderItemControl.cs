/*
 * One row of the city finder list, bound to a City object through the inherited data field.
 * OnUpdateUI shows the name, member count and level requirement. It then rebuilds three icon
 * strips by testing bitmasks of unlocked resources, workers and heroes against the order of the
 * static catalogs. The join button checks the cooldown and asks for confirmation. It then sends
 * JoinCity with the city id and closes the full-screen window.
 */
using UnityEngine;
using TMPro;
using System;

namespace Bellanor
{
    public class CityFinderItemControl : SelectableObjectControl
    {
        public ButtonController joinButton;
        public TextMeshProUGUI cityName;
        public TextMeshProUGUI cityMembers;
        public TextMeshProUGUI cityLevelReq;
        public RectTransform unlockedWorkersContent;
        public RectTransform unlockedHeroesContent;
        public RectTransform unlockedResourcesContent;
        public CityFinderUnlockedItemControl unlockPrefab;

        /// <summary>
        /// This is null when data is unset or holds something other than a City, and OnUpdateUI
        /// then leaves the row untouched.
        /// </summary>
        public City city { get { return data as City; } }

        protected override void Start()
        {
            base.Start();

            joinButton.text = Game.instance.text.GetText("join");

            joinButton.onClick.AddListener(OnJoinCity);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            joinButton.onClick.RemoveListener(OnJoinCity);
        }

        protected override void OnUpdateUI()
        {
            if (city != null)
            {
                cityName.text = city.GetName();
                cityMembers.text = string.Format(Game.instance.text.GetText("city_finder_members"), city.pop, city.cap);
                // The colour tag is passed as a format argument, so the localized text decides
                // where it sits relative to the level.
                cityLevelReq.text = string.Format(Game.instance.text.GetText("city_finder_level_req"), "<color=green>", city.minLevel);

                var resourceUnlocks = city.unlockedResources;
                // Old icons are destroyed before the refill, so each refresh shows only what the
                // current mask holds.
                Utils.DestroyChildren(unlockedResourcesContent);
                for (int i = 0; i < StaticData.RESOURCES.Count; ++i)
                {
                    var resource = StaticData.RESOURCES[i];

                    // Catalog index i maps to bit i+1, wrapped modulo 32 because % binds tighter
                    // than <<. For example, i=2 tests mask 8, and i=31 wraps to bit 0.
                    bool isUnlocked = (resourceUnlocks & (1 << (i + 1) % 32)) > 0;
                    if (isUnlocked)
                    {
                        var item = Clone(unlockPrefab);
                        item.image.LoadAsync(resource);
                        item.image.SetMaterial(null);
                        item.SetParent(unlockedResourcesContent);
                    }
                }

                var workerUnlocks = city.unlockedWorkers;
                Utils.DestroyChildren(unlockedWorkersContent);
                for (int i = 0; i < StaticData.WORKERS.Count; ++i)
                {
                    var worker = StaticData.WORKERS[i];

                    // Workers use the same bit layout, and the icon name is the catalog entry plus
                    // "_head".
                    bool isUnlocked = (workerUnlocks & (1 << (i + 1) % 32)) > 0;
                    if (isUnlocked)
                    {
                        var item = Clone(unlockPrefab);
                        item.image.LoadAsync(worker + "_head");
                        item.image.SetMaterial(null);
                        item.SetParent(unlockedWorkersContent);
                    }
                }

                var customerUnlocks = city.unlockedHeroes;
                Utils.DestroyChildren(unlockedHeroesContent);
                for (int i = 0; i < StaticData.CUSTOMERS.Count; ++i)
                {
                    // Heroes are indexed by the CUSTOMERS list and resolved to customer data, so
                    // the icon uses its hdAsset name plus "_head".
                    var customer = Game.instance.data.FindCustomer(StaticData.CUSTOMERS[i]);

                    bool isUnlocked = (customerUnlocks & (1 << (i + 1) % 32)) > 0;
                    if (isUnlocked)
                    {
                        var item = Clone(unlockPrefab);
                        item.image.LoadAsync(customer.hdAsset + "_head");
                        item.image.SetMaterial(null);
                        item.SetParent(unlockedHeroesContent);
                    }
                }
            }
        }

        void OnJoinCity()
        {
            if (Game.instance.user.canJoinCityLocalAt > DateTime.Now)
            {
                Game.instance.infoPanel.PushMessage(string.Format(Game.instance.text.GetText("warning_join_cooldown"), Utils.FormatTimeSpan((DateTime)Game.instance.user.canJoinCityLocalAt - DateTime.Now)), InfoPanel.MessageType.Error);
            }
            else
            {
                PopupUtils.ConfirmPopupShow(
                    Game.instance.text.GetText("joining_city_title"),
                    string.Format(Game.instance.text.GetText("joining_city_body"), Utils.FormatTimeSpan(DateTime.Now.AddSeconds((double)(Game.instance.data.constants.cityJoinCooldown - 60)) - DateTime.Now)),
                    Game.instance.text.GetText("join"),
                    string.Empty,
                    () =>
                    {
                        var command = new ServerCommand();
                        // The captured city is read when the confirmation fires, so the row's data
                        // must still be a City at that point.
                        command.Send("command", "JoinCity", "cityId", city.id);

                        if (string.IsNullOrEmpty(Game.instance.user.City.name))
                        {
                            // To know that, at least, user sent the request to the server to change the city name
                            // In case of this command fail at run-time, the city name should be changed it back to empty by server
                            Game.instance.user.City.name.Set(" ");
                        }

                        // The finder closes right after the request is sent, without waiting for
                        // the server's answer.
                        WindowManager.instance.RemoveCurrentFullScreenWindow();
                    }
                );
            }
        }
    }
}
