/*
 * Drives an item fusion screen that has two modes. With no slot set, the player fills five
 * ingredient places through an inventory picker. The result area then shows two item and quality
 * pairings, the likeliest outcome and the one worth most, both computed locally from the
 * ingredients. With a slot set, the screen shows the slot's stored ingredients and, once known,
 * its result, and the start button completes the fusion instead. Picking and clearing adjust each
 * proxy's TempQuantityDelta, and server commands sent through one shared command object close the
 * screen or refresh the results when they answer.
 */
using UnityEngine;
using TMPro;
using System.Linq;
using System.Collections.Generic;

namespace Bellanor
{
    public class FusionControl : ObjectControl
    {
 

        public TextMeshProUGUI topTitle, ingredientsText, resultText, highestProb, highestValue;
        public ButtonController exitButton;

        public RectTransform result1Rect;
        private ItemControl result1Item;
        public TextMeshProUGUI result1Txt;

        public RectTransform result2Rect;
        private ItemControl result2Item;
        public TextMeshProUGUI result2Txt;

        private InventoryItemProxy ingredient1;
        private ItemControl ingredient1Item;
        public RectTransform ingredient1Rect;
        public ButtonController ingredient1Button;

        private InventoryItemProxy ingredient2;
        private ItemControl ingredient2Item;
        public RectTransform ingredient2Rect;
        public ButtonController ingredient2Button;

        private InventoryItemProxy ingredient3;
        private ItemControl ingredient3Item;
        public RectTransform ingredient3Rect;
        public ButtonController ingredient3Button;

        private InventoryItemProxy ingredient4;
        private ItemControl ingredient4Item;
        public RectTransform ingredient4Rect;
        public ButtonController ingredient4Button;

        private InventoryItemProxy ingredient5;
        private ItemControl ingredient5Item;
        public RectTransform ingredient5Rect;
        public ButtonController ingredient5Button;

        public TextMeshProUGUI timeTxt;
        public ButtonController startButton;
        public ButtonController clearButton;

        public ItemControl itemControlPrefab;

        Slot _slot;
        ServerCommand _command;
        /// <summary>
        /// Index, 0 to 4, of the ingredient place the open inventory picker will fill;
        /// AddIngredient sets it and SelectItem reads it.
        /// </summary>
        int _currentIngredientIndex;

        public enum Mode
        {
            SETUP,
            COMPLETION
        }

        /// <summary>
        /// Creates the command object used by StartFusion and fills the fixed labels with localized
        /// text.
        /// </summary>
        protected override void Start()
        {
            base.Start();
            _command = new ServerCommand();
            topTitle.text = Game.instance.text.GetText("item_fusion");
            ingredientsText.text = Game.instance.text.GetText("ingredients");
            resultText.text = Game.instance.text.GetText("result");
            highestProb.text = Game.instance.text.GetText("highest_probability");
            highestValue.text = Game.instance.text.GetText("highest_value");
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
        }

        /// <summary>
        /// Setting a slot switches the screen into completion mode, or back to setup when null, and
        /// redraws at once.
        /// </summary>
        public Slot slot
        {
            set
            {
                _slot = value;
                UpdateUI();
            }
            get { return _slot; }
        }

        /// <summary>
        /// Draws one ingredient place in one of three ways. With a slot set, it shows the slot's
        /// stored ingredient at this index with its stored quality. Without a slot, it shows the
        /// picked proxy at quality 0. Otherwise the place is empty and its add button is visible.
        /// While a slot is set, the picked proxy is ignored.
        /// </summary>
        void UpdateIngredient(RectTransform rect, ButtonController btn, InventoryItemProxy item, ItemControl itemCtrl, int index)
        {
            if (slot != null)
            {
                // Assumes the slot holds at least index + 1 fusion items.
                ItemData d = Game.instance.data.FindItem(slot.FusionItems[index].Uid);
                itemCtrl.style = ItemControl.Style.NoFx;
                itemCtrl.quality = (int)slot.FusionItems[index].Quality;
                itemCtrl.data = d;
                itemCtrl.gameObject.SetActive(true);
                btn.gameObject.SetActive(false);
            }
            else if (item != null)
            {
                itemCtrl.quality = 0;
                itemCtrl.style = ItemControl.Style.NoFx;
                itemCtrl.data = item;
                itemCtrl.gameObject.SetActive(true);
                btn.gameObject.SetActive(false);
            }
            else
            {
                itemCtrl.data = null;
                itemCtrl.gameObject.SetActive(false);
                btn.gameObject.SetActive(true);
            }
        }

        protected override void OnUpdateUI()
        {
            // The seven item views are cloned from the prefab on the first redraw only;
            // result1Item doubles as the marker that this has happened.
            if (result1Item == null)
            {
                result1Item = itemControlPrefab.Clone();
                result1Item.SetParent(result1Rect);

                result2Item = itemControlPrefab.Clone();
                result2Item.SetParent(result2Rect);

                ingredient1Item = itemControlPrefab.Clone();
                ingredient1Item.SetParent(ingredient1Rect);

                ingredient2Item = itemControlPrefab.Clone();
                ingredient2Item.SetParent(ingredient2Rect);

                ingredient3Item = itemControlPrefab.Clone();
                ingredient3Item.SetParent(ingredient3Rect);

                ingredient4Item = itemControlPrefab.Clone();
                ingredient4Item.SetParent(ingredient4Rect);

                ingredient5Item = itemControlPrefab.Clone();
                ingredient5Item.SetParent(ingredient5Rect);
            }

            // Both results start hidden; UpdateResults turns on whichever one it fills.
            result1Item.gameObject.SetActive(false);
            result2Item.gameObject.SetActive(false);

            UpdateIngredient(ingredient1Rect, ingredient1Button, ingredient1, ingredient1Item, 0);
            UpdateIngredient(ingredient2Rect, ingredient2Button, ingredient2, ingredient2Item, 1);
            UpdateIngredient(ingredient3Rect, ingredient3Button, ingredient3, ingredient3Item, 2);
            UpdateIngredient(ingredient4Rect, ingredient4Button, ingredient4, ingredient4Item, 3);
            UpdateIngredient(ingredient5Rect, ingredient5Button, ingredient5, ingredient5Item, 4);

            if(slot == null)
            {
                clearButton.gameObject.SetActive(true);
                clearButton.text = Game.instance.text.GetText("clear");
                clearButton.interactable = (ingredient1 != null || ingredient2 != null || ingredient3 != null || ingredient4 != null || ingredient5 != null);
                // Starting needs all five places filled and a free slot, which StartFusion relies
                // on when it reads every ingredient.
                startButton.interactable = ingredient1 != null && ingredient2 != null && ingredient3 != null && ingredient4 != null && ingredient5 != null && Game.instance.user.FindFreeSlot() != null;
                startButton.text = Game.instance.text.GetText("start");
            }
            else
            {
                clearButton.gameObject.SetActive(false);
                // In completion mode the same button sends the completion command instead.
                startButton.interactable = true;
                startButton.text = Game.instance.text.GetText("complete");
            }

            UpdateResults();
        }

        void UpdateResults()
        {
            if (slot != null)
            {
                highestProb.gameObject.SetActive(false);
                highestValue.gameObject.SetActive(false);

                // An empty slot Uid means no result is known yet, so both result areas stay
                // hidden.
                if (!string.IsNullOrEmpty((string)slot.Uid))
                {
                    result1Rect.gameObject.SetActive(true);

                    ItemData resultItem = Game.instance.data.FindItem((string)slot.Uid);
                    result1Item.quality = (int)(long)slot.Quality;
                    result1Item.data = resultItem;
                    result1Item.gameObject.SetActive(true);
                    result1Txt.text = "";

                    result2Rect.gameObject.SetActive(false);
                }
                else
                {
                    result1Rect.gameObject.SetActive(false);
                    result2Rect.gameObject.SetActive(false);
                }
            }
            else
            {
                // In setup mode, estimates the outcome from the picked ingredients and skips empty
                // places.
                List<InventoryItemProxy> ingredients = new List<InventoryItemProxy> { ingredient1, ingredient2, ingredient3, ingredient4, ingredient5 };

                Dictionary<string, float> uidCnt = new Dictionary<string, float>();
                Dictionary<int, float> qualityCnt = new Dictionary<int, float>();
                foreach (InventoryItemProxy fi in ingredients)
                {
                    if (fi == null)
                        continue;

                    // Each repeat of an item doubles its weight: one copy weighs 2, two copies 4,
                    // three copies 8. Qualities are weighted the same way below.
                    if (uidCnt.ContainsKey(fi.Uid))
                        uidCnt[fi.Uid] *= 2;
                    else
                        uidCnt[fi.Uid] = 2;

                    if (qualityCnt.ContainsKey(fi.Quality))
                        qualityCnt[fi.Quality] *= 2;
                    else
                        qualityCnt[fi.Quality] = 2;
                }

                float uidSum = 0;
                foreach (var kvp in uidCnt)
                    uidSum += kvp.Value;

                float qualitySum = 0;
                foreach (var kvp in qualityCnt)
                    qualitySum += kvp.Value;

                // Every item is paired with every quality, and a pair's probability is the product
                // of their weight shares. For example, items A, A, B all at quality 1 give A a
                // weight of 4 and B a weight of 2 (sum 6), and quality 1 a weight of 8 (sum 8). So
                // A at quality 1 gets 4/6 times 8/8, about 0.67. Pairs compare by the struct's
                // field-wise equality.
                Dictionary<UidQuality, float> probs = new Dictionary<UidQuality, float>();
                Dictionary<UidQuality, KeyValuePair<float, float>> vals = new Dictionary<UidQuality, KeyValuePair<float, float>>();
                foreach (var uidKvp in uidCnt)
                {
                    foreach (var qualityKvp in qualityCnt)
                    {
                        UidQuality uidQuality = new UidQuality(uidKvp.Key, qualityKvp.Key);
                        float uidProb = (uidKvp.Value / uidSum) * (qualityKvp.Value / qualitySum);
                        float value = uidQuality.Price;

                        probs[uidQuality] = uidProb;
                        vals[uidQuality] = new KeyValuePair<float, float>(value, uidProb);
                    }
                }

                // With no ingredients both dictionaries are empty, so FirstOrDefault yields a
                // default pair whose uid is null, and the branches below hide the results.
                var probResult1 = probs.ToList().OrderByDescending(x => x.Value).FirstOrDefault();
                var valResult1 = vals.ToList().OrderByDescending(x => x.Value.Key).FirstOrDefault();

                if (probResult1.Key.uid != null)
                {
                    ItemData d = Game.instance.data.FindItem(probResult1.Key.uid);

                    // The displayed result is one quality step above the chosen pair's quality,
                    // capped at 5; in the example, quality 1 shows as 2.
                    result1Item.quality = Mathf.Min(probResult1.Key.quality + 1, 5);
                    result1Item.data = d;
                    result1Item.gameObject.SetActive(true);
                    // The format rounds to a whole percentage, so 0.667 shows as 67%.
                    result1Txt.text = string.Format("{0,0:0}%", probResult1.Value * 100f);
                }
                else
                {
                    result1Item.data = null;
                    result1Item.gameObject.SetActive(false);
                    result1Txt.text = "";
                }

                // The second result is the pair with the highest price, shown with that pair's own
                // probability rather than the top probability.
                if (valResult1.Key.uid != null)
                {
                    ItemData d = Game.instance.data.FindItem(valResult1.Key.uid);

                    result2Item.quality = Mathf.Min(valResult1.Key.quality + 1, 5);
                    result2Item.data = d;
                    result2Item.gameObject.SetActive(true);
                    result2Txt.text = string.Format("{0,0:0}%", valResult1.Value.Value * 100f);
                }
                else
                {
                    result2Item.data = null;
                    result2Item.gameObject.SetActive(false);
                    result2Txt.text = "";
                }
            }
        }

        /// <summary>
        /// Callback from the inventory picker. It detaches itself and closes the picker so that one
        /// selection fills exactly one place, then stores the proxy in the place chosen by
        /// _currentIngredientIndex.
        /// </summary>
        void SelectItem(InventoryItemProxy iip)
        {
            ViewInventory vi = Game.instance.views.GetView<ViewInventory>();
            vi.onInventoryItemProxySelected -= SelectItem;
            vi.ViewClose();

            Game.instance.soundManager.PlaySound(eSoundId.eSFX_CharacterEquip);

            switch (_currentIngredientIndex)
            {
                case 0:
                    ingredient1 = iip;
                    break;
                case 1:
                    ingredient2 = iip;
                    break;
                case 2:
                    ingredient3 = iip;
                    break;
                case 3:
                    ingredient4 = iip;
                    break;
                case 4:
                    ingredient5 = iip;
                    break;
            }
            // Reserves one unit of the picked item so the inventory count reflects it;
            // ClearIngredients gives it back.
            iip.TempQuantityDelta--;
            UpdateUI();
        }

        /// <summary>
        /// Opens the inventory picker in fusion mode and remembers which place the selection will
        /// fill.
        /// </summary>
        void AddIngredient(int index)
        {
            _currentIngredientIndex = index;
            ViewInventory vi = Game.instance.views.ViewCreate<ViewInventory>();
            vi.isFusion = true;
            vi.onInventoryItemProxySelected += SelectItem;
            vi.ViewShow();

            Game.instance.soundManager.PlaySound(eSoundId.eSFX_CardListOpen);
        }

        /// <summary>
        /// Returns one reserved unit to each picked proxy, empties all places and redraws, so the
        /// start button turns off again.
        /// </summary>
        public void ClearIngredients()
        {
            if (ingredient1 != null)
            {
                ingredient1.TempQuantityDelta++;
                ingredient1 = null;
            }
            if (ingredient2 != null)
            {
                ingredient2.TempQuantityDelta++;
                ingredient2 = null;
            }
            if (ingredient3 != null)
            {
                ingredient3.TempQuantityDelta++;
                ingredient3 = null;
            }
            if (ingredient4 != null)
            {
                ingredient4.TempQuantityDelta++;
                ingredient4 = null;
            }
            if (ingredient5 != null)
            {
                ingredient5.TempQuantityDelta++;
                ingredient5 = null;
            }
            UpdateUI();
        }

        /// <summary>
        /// In completion mode, asks the server to finish the slot's fusion. In setup mode, sends
        /// the five ingredients as uid ("u") and quality ("q") entries for a free slot, and sends
        /// nothing if no slot is free. Each handler is attached before sending so the response is
        /// caught, and it detaches itself when it runs.
        /// </summary>
        public void StartFusion()
        {
            if(slot != null)
            {
                _command.onServerResponseEvent += onComplete;
                
                _command.Send("command", "CompleteFusion", "slot", slot.Index);
            }
            else
            {
                var s = Game.instance.user.FindFreeSlot();
                if(s != null)
                {
                    List<Dictionary<string, object>> items = new List<Dictionary<string, object>>();

                    Dictionary<string, object> itemDict = new Dictionary<string, object>();
                    itemDict["u"] = ingredient1.Uid;
                    itemDict["q"] = ingredient1.Quality;
                    items.Add(itemDict);

                    itemDict = new Dictionary<string, object>();
                    itemDict["u"] = ingredient2.Uid;
                    itemDict["q"] = ingredient2.Quality;
                    items.Add(itemDict);

                    itemDict = new Dictionary<string, object>();
                    itemDict["u"] = ingredient3.Uid;
                    itemDict["q"] = ingredient3.Quality;
                    items.Add(itemDict);

                    itemDict = new Dictionary<string, object>();
                    itemDict["u"] = ingredient4.Uid;
                    itemDict["q"] = ingredient4.Quality;
                    items.Add(itemDict);

                    itemDict = new Dictionary<string, object>();
                    itemDict["u"] = ingredient5.Uid;
                    itemDict["q"] = ingredient5.Quality;
                    items.Add(itemDict);

                    _command.onServerResponseEvent += onStartExit;
                    _command.Send("command", "FuseItems", "slot", s.Index, "items", items);
                }
            }
        }

        /// <summary>
        /// Redraws only the result area, which shows the slot's result once its Uid is filled.
        /// </summary>
        private void onComplete()
        {
            _command.onServerResponseEvent -= onComplete;
            UpdateResults();
        }

        /// <summary>
        /// After a fusion starts, hides the start button and leaves the screen through the same
        /// path as cancelling.
        /// </summary>
        private void onStartExit()
        {
            startButton.gameObject.SetActive(false);
            _command.onServerResponseEvent -= onStartExit;
            onCancelExit();
        }

        /// <summary>
        /// Empties every picked place and sets its proxy's TempQuantityDelta to 0 rather than
        /// adding one back, then removes the full-screen window.
        /// </summary>
        public void onCancelExit()
        {
            if(ingredient1 != null)
            {
                ingredient1.TempQuantityDelta = 0;
                ingredient1 = null;
            }
            if (ingredient2 != null)
            {
                ingredient2.TempQuantityDelta = 0;
                ingredient2 = null;
            }
            if (ingredient3 != null)
            {
                ingredient3.TempQuantityDelta = 0;
                ingredient3 = null;
            }
            if (ingredient4 != null)
            {
                ingredient4.TempQuantityDelta = 0;
                ingredient4 = null;
            }
            if (ingredient5 != null)
            {
                ingredient5.TempQuantityDelta = 0;
                ingredient5 = null;
            }

            WindowManager.instance.RemoveCurrentFullScreenWindow();
        }

        /// <summary>
        /// Parameterless wrappers that open the picker for places 0 to 4.
        /// </summary>
        public void AddIngredient1()
        {
            AddIngredient(0);
        }

        public void AddIngredient2()
        {
            AddIngredient(1);
        }

        public void AddIngredient3()
        {
            AddIngredient(2);
        }

        public void AddIngredient4()
        {
            AddIngredient(3);
        }

        public void AddIngredient5()
        {
            AddIngredient(4);
        }
    }

    /// <summary>
    /// Dictionary key pairing an item uid with a quality. Price looks the item up each time it is
    /// read and returns its price at that quality.
    /// </summary>
    internal struct UidQuality
    {
        public string uid;
        public int quality;
        public UidQuality(string uid, int quality)
        {
            this.uid = uid;
            this.quality = quality;
        }
        public long Price
        {
            get
            {
                ItemData d = Game.instance.data.FindItem(uid);
                return InventoryItem.FindItemPriceByQuality(d, quality);
            }
        }
    }
}
