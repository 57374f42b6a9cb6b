using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    /// <summary>
    /// Chooses up to maxSlots upgrade slots: the mayor pick first, then the closest to completion,
    /// padded up to minSlots.
    /// </summary>
    public class CitySlotsControl : Control
    {
        public ListView listView;
        public TextMeshProUGUI nameTxt;
        public Image banner;
        public Transform fxLocation;
        public ParticleSystem effect;

        public int maxSlots = 3;
        public int minSlots = 2;

        protected override void Start()
        {
            base.Start();

            Game.instance.user.City.name.onChange += OnNameChange;
            Game.instance.user.City.callbackContext.onChanges += OnCityChange;

            // Starts hidden
            effect.Stop();

            UpdateUI();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            Game.instance.user.City.name.onChange -= OnNameChange;
            Game.instance.user.City.callbackContext.onChanges -= OnCityChange;
        }

        void OnCityChange(object sender, EventArgs e)
        {
            UpdateUI();
        }

        void OnNameChange(object sender, CallbackArg e)
        {
            // Each name change spawns a new effect copy under fxLocation instead of replaying the
            // template.
            var fx = Instantiate(effect) as ParticleSystem;
            fx.transform.SetParent(fxLocation, false);
        }

        void UpdateUI()
        {
            // We need to do: next improvements - current investment
            // We need this because some improvements can be already achieved (built)
            var slotImprovements = new List<KeyValuePair<ImprovementData, long>>();
            foreach (var uid in Game.instance.user.City.nextImprovementsUid)
            {
                var nextImprovementData = Game.instance.data.Improvements[uid];
                var currentImprovementData = Game.instance.user.City.GetPreviousImprovementData(nextImprovementData);
                // Cost of this step only; for example a level costing 100 after one costing 60
                // needs 40.
                long amount = currentImprovementData == null ? nextImprovementData.amount : nextImprovementData.amount - currentImprovementData.amount;
                long investment = 0;

                if (currentImprovementData != null && Game.instance.user.City.investments.ContainInvestment(nextImprovementData.family))
                {
                    investment = Game.instance.user.City.investments.GetInvestment(nextImprovementData.family) - currentImprovementData.amount;
                    // Families with no investment in the current step are skipped and never take a
                    // slot.
                    if (investment == 0)
                        continue;
                }
                else if (Game.instance.user.City.investments.ContainInvestment(nextImprovementData.family))
                {
                    investment = Game.instance.user.City.investments.GetInvestment(nextImprovementData.family);
                    if (investment == 0)
                        continue;
                }
                else
                    continue;

                // The value is what is still missing, so a smaller value means closer to done.
                slotImprovements.Add(new KeyValuePair<ImprovementData, long>(nextImprovementData, amount - investment));
            }

            // Sort 'next improvements' by their investment value
            // The amount of current investment will sort our list, for example:
            //  1) Fountain => lvl 1 [99/100]
            //  2) Sculpture => lvl 0 [50/50]
            //  3) Tablet => lvl 1 [10/50]
            // The "2)Sculpture" will never appear, because it is completed, is 100%, and current investment > amount required
            // "1)Fountain" will be the first and will appear before "3)Tablet", because is closest upgrade (has the lower distance: 100 - 99)
            slotImprovements.Sort((x, y) => x.Value.CompareTo(y.Value));

            // WE STILL MISSING ONE THING:
            // If user miss lot of resources, mean that slots has to be regenerated again (UpdateCity)
            // So, to prevent this and avoid unnecessary reloads on GUI, we are setting a minimum of slots (not generic building slots),
            //  to make sure we are always ready to give the right improvement. In other words, suppose that user has got "Fountain" and
            //  required for "Sculpture"; well, we extract these improvement data, and also, we could have another level of this two;
            //  if the investment in any of these slots (Based on slotImprovements.Sort) is not meet the requirement, we would take the
            //  next/current available improvement depending of the investment, this is simple : investment/amount

            var newSlots = new List<ImprovementData>();
            int availableSlots = maxSlots;

            // The mayor pick takes a slot first; if it has no next level its current data is shown
            // instead.
            if (!string.IsNullOrEmpty(Game.instance.user.City.mayorPick))
            {
                var tutImprovement = Game.instance.user.City.GetNextFamilyImprovementData(Game.instance.user.City.mayorPick);
                if (tutImprovement == null)
                {
                    tutImprovement = Game.instance.user.City.GetImprovementData(Game.instance.user.City.mayorPick);
                    if (tutImprovement != null)
                    {
                        newSlots.Add(tutImprovement);
                        availableSlots--;
                    }
                }
                else
                {
                    newSlots.Add(tutImprovement);
                    availableSlots--;
                }
            }

            // We got closest N improvements
            foreach (var pair in slotImprovements)
            {
                // The mayor pick was already placed above, so it is not counted a second time.
                if (pair.Key.family == Game.instance.user.City.mayorPick)
                {
                    // Prevents from show Mayor Pick twice
                    continue;
                }

                newSlots.Add(pair.Key);
                availableSlots--;
                // Stops once maxSlots is used up; with a mayor pick the others get maxSlots minus
                // 1.
                if (availableSlots == 0)
                    break;
            }

            // Now, we have to refresh 'listView' and show only new improvements;
            // Let's prevent to delete items that already exists and then recycle them
            var toRemove = new List<object>();
            // Existing rows that stay in the selection are kept rather than recreated.
            foreach (ImprovementData item in listView.Items)
            {
                if (!newSlots.Contains(item))
                {
                    toRemove.Add(item);
                }
            }
            foreach (var item in toRemove)
            {
                listView.DeleteItem(item);
            }
            foreach (var itemData in newSlots)
            {
                var improvementData = itemData;
                // Matching is by family, so a new level of a shown family does not add a second
                // row.
                if (!listView.HasItem(listObj => { return (listObj as ImprovementData).family == improvementData.family; }))
                {
                    listView.AddItem(improvementData);
                }
            }

            // Extreme case (are no more available improvement families), don't show the same mayor pick and activate that slot
            if (listView.ItemCount < minSlots)
            {
                foreach (var uid in Game.instance.user.City.currentImprovementsUid)
                {
                    var currentImprovementData = Game.instance.data.Improvements[uid];
                    var nextImprovementData = Game.instance.user.City.GetNextFamilyImprovementData(currentImprovementData.family);
                    bool found = false;

                    foreach (ImprovementData item in listView.Items)
                    {
                        if (item.family == (nextImprovementData != null ? nextImprovementData.family : currentImprovementData.family))
                        {
                            found = true;
                        }
                    }

                    if (!found)
                    {
                        listView.AddItem(nextImprovementData != null ? nextImprovementData : currentImprovementData);
                    }

                    if (listView.ItemCount >= minSlots)
                        break;
                }
            }

            // Sort and put 'Mayor pick' also as first item
            listView.SortItems((a, b) =>
            {
                var improvementDataA = a as ImprovementData;
                var improvementDataB = b as ImprovementData;

                // Mayor pick has priority!
                if (improvementDataA.family != Game.instance.user.City.mayorPick && improvementDataB.family == Game.instance.user.City.mayorPick)
                {
                    return 1;
                }
                if (improvementDataA.family == Game.instance.user.City.mayorPick && improvementDataB.family != Game.instance.user.City.mayorPick)
                {
                    return -1;
                }

                if (improvementDataA.family == improvementDataB.family)
                    return 0;

                {
                    var preA = Game.instance.user.City.GetPreviousImprovementData(improvementDataA);
                    var preB = Game.instance.user.City.GetPreviousImprovementData(improvementDataB);

                    long amountA = preA == null ? improvementDataA.amount : improvementDataA.amount - preA.amount;
                    long amountB = preB == null ? improvementDataB.amount : improvementDataB.amount - preB.amount;

                    // GetInvestment is called here without the ContainInvestment check used
                    // elsewhere.
                    long investmentA = preA != null ? Game.instance.user.City.investments.GetInvestment(improvementDataA.family) - preA.amount : Game.instance.user.City.investments.GetInvestment(improvementDataA.family);
                    long investmentB = preB != null ? Game.instance.user.City.investments.GetInvestment(improvementDataB.family) - preB.amount : Game.instance.user.City.investments.GetInvestment(improvementDataB.family);

                    int cmp = (amountA - investmentA).CompareTo(amountB - investmentB);
                    if (cmp == 0)
                    {
                        return improvementDataA.family.CompareTo(improvementDataB.family);
                    }

                    return cmp;
                }
            });

            nameTxt.text = listView.ItemCount > 0 ? Game.instance.user.City.GetName() : string.Empty;
            // The banner is shown only when there are slots and a non-empty name.
            banner.gameObject.SetActive(listView.ItemCount > 0 && !string.IsNullOrEmpty(nameTxt.text));
        }
    }
}
