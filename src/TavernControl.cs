/*
 * Runs the tavern screen. It clones a cards list and a TavernCardsControl under it, and
 * asynchronously loads a large character model: the hero's dialog asset, or "barman_hd" without a
 * hero. It walks a sequence of dialog bubbles, with keys built from the hero's story step or the
 * latest adventure uid. Card selections are relayed outward through onTavernCardSelected. Start
 * and OnDestroy pair the listener setup, the asset load and unload, and the playerHud.shortMenu
 * counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor {
    public class TavernControl : Control {

        public CardsListShortControl cardsListPrefab;
        CardsListShortControl cardsList;

        public TavernCardsControl tavernCardsPrefab;
        TavernCardsControl tavernCards;

        public Customer hero { get; set; }

        /// <summary>
        /// Dialog step counter. UpdateQuestDialog increments it before reading, so the first bubble
        /// shown is step 1.
        /// </summary>
        int _currentDialog = 0;
        int _noneStateId = Animator.StringToHash("Base Layer.None");
        LoadingReference _hdReference;
        string _latestAdventureUid;

        public Action<object> onTavernCardSelected;

        /// <summary>
        /// Parents the loaded model under hdRoot only while hdRoot is empty, so a later result
        /// never stacks a second model. It then forces sorting order 0 and moves the sorting object
        /// 50 units back on z.
        /// </summary>
        void OnHdLoad(LoadResult result)
        {
            if (result == LoadResult.Success)
            {
                var go = _hdReference.Instanciate<GameObject>();
                if (go != null && cardsList.hdRoot.childCount == 0)
                {
                    go.transform.SetParent(cardsList.hdRoot, false);
                    var isoSorting = go.GetComponentInChildren<IsoSorting>();
                    if (isoSorting != null)
                    {
                        isoSorting.ForceSortingOrder = 0;
                        isoSorting.transform.localPosition -= new Vector3(0, 0, 50);
                    }
                }
            }
        }

        /// <summary>
        /// Stores the uid of the first entry after reversing the available adventures list, or null
        /// when the list is empty.
        /// </summary>
        void FindLatestAdventure()
        {
            List<AdventureData> adventures = Game.instance.user.availableAdventures;
            adventures.Reverse();
            _latestAdventureUid = adventures.Count > 0 ? adventures[0].uid : null;
        }

        protected override void Start()
        {
            base.Start();

            _hdReference = new LoadingReference();
            _hdReference.OnAsyncResult += OnHdLoad;

            cardsList = Clone(cardsListPrefab, false);
            cardsList.SetParent(this);
            cardsList.backgroundExitButton.onClick.AddListener(OnCloseClick);
            cardsList.exitButton.onClick.AddListener(OnCloseClick);

            string assetName = hero != null ? hero.dialogAssetName : "barman_hd";
            _hdReference.LoadAsync(assetName, typeof(GameObject));

            cardsList.contextTextContainer.gameObject.SetActive(true);

            cardsList.nextBubbleArrow.gameObject.SetActive(false);

            // Show first dialog
            FindLatestAdventure();
            // With a hero or an adventure, the quest dialog sequence starts after 0.25 s, and
            // clicking the bubble advances it. Otherwise a random idle line is shown;
            // Random.Range(1, 4) with int arguments gives 1, 2 or 3.
            if(hero != null || _latestAdventureUid != null)
            {
                cardsList.contextTextContainer.gameObject.SetActive(false);
                StartCoroutine(TimerUtils.CallbackIn(0.25f, () => { UpdateQuestDialog(); }));
                cardsList.contextTextButton.onClick.AddListener(UpdateQuestDialog);
            }
            else
            {
                cardsList.contextTextContainer.gameObject.SetActive(true);
                StartCoroutine(TimerUtils.CallbackIn(0.25f, () => { cardsList.contextText.text = Game.instance.data.GetDialog("barman_idle" + UnityEngine.Random.Range(1, 4)); }));
            }

            // TavernCardsControl reads hero when its own Start builds the list, so hero is
            // assigned right after cloning.
            tavernCards = Clone(tavernCardsPrefab, false);
            tavernCards.SetParent(cardsList.cardsPanel);
            tavernCards.onTavernCardSelected += OnTavernCardSelected;
            tavernCards.hero = hero;

            // Balanced by the decrement in OnDestroy.
            Game.instance.playerHud.shortMenu++;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            _hdReference.OnAsyncResult -= OnHdLoad;
            _hdReference.Unload();

            View tavernView = Game.instance.views.GetView<ViewTavernPatron>();
            if (tavernView != null)
            {
                tavernView.ViewClose();
            }
            cardsList.exitButton.onClick.RemoveListener(OnCloseClick);
            cardsList.backgroundExitButton.onClick.RemoveListener(OnCloseClick);
            cardsList.contextTextButton.onClick.RemoveListener(UpdateQuestDialog);
            tavernCards.onTavernCardSelected -= OnTavernCardSelected;

            Game.instance.playerHud.shortMenu--;
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            // On re-enable, hides the bubble when the current step has no text or its text begins
            // with '['.
            if (hero != null || _latestAdventureUid != null)
            {
                string text = GetCurrentDialog();
                if (string.IsNullOrEmpty(text) || text[0] == '[')
                    cardsList.contextTextContainer.gameObject.SetActive(false);
            }
        }

        void OnCloseClick()
        {
            ViewTavernPatron tavernView = Game.instance.views.GetView<ViewTavernPatron>();
            if(tavernView != null)
            {
                tavernView.ViewClose();
            }
        }

        void OnTavernCardSelected(object cardData)
        {
            if (onTavernCardSelected != null)
                Utils.Fire(onTavernCardSelected, cardData);
        }

        /// <summary>
        /// Advances one step and then reads both the current and the next text. A non-empty next
        /// text turns on the next arrow. Empty text, or text starting with '[', ends the sequence
        /// by triggering BubbleOut.
        /// </summary>
        void UpdateQuestDialog()
        {
            ++_currentDialog;
            var text = GetCurrentDialog(0);
            var nextText = GetCurrentDialog(1);
            var hasNext = !String.IsNullOrEmpty(nextText);

            if (!String.IsNullOrEmpty(text) && text[0] != '[')
            {
                cardsList.contextTextContainer.gameObject.SetActive(true);
                cardsList.contextTextContainer.GetComponent<Animator>().SetTrigger("BubbleIn");
                cardsList.contextText.text = text;
                cardsList.nextBubbleArrow.gameObject.SetActive(hasNext);

                // The bubble sound plays only while the views report idle.
                if (Game.instance.views.IsIdle())
                {
                    Game.instance.soundManager.PlaySound(eSoundId.eSFX_Bubble);
                }
            }
            else
            {
                cardsList.animator.ResetTrigger("BubbleIn");
                cardsList.animator.SetTrigger("BubbleOut");
                cardsList.contextText.text = string.Empty;
            }
        }

        /// <summary>
        /// Once the animator's base layer reaches the "None" state, the bubble container is
        /// deactivated. This finishes hiding the bubble after BubbleOut.
        /// </summary>
        void Update()
        {
            if (cardsList.animator.GetCurrentAnimatorStateInfo(0).nameHash == _noneStateId)
            {
                cardsList.contextTextContainer.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Builds the dialog key. With a hero it is the uid, then Story + 1 padded to two digits,
        /// "_intro_" and the step: Story 2 at step 1 gives uid + "03_intro_1". Without a hero it is
        /// the adventure uid, "_" and the two-digit step, so step 1 gives uid + "_01".
        /// </summary>
        string GetCurrentDialog(int delta = 0)
        {
            string text;
            if (hero != null)
            {
                text = String.Format("{0}{1,2:00}_intro_{2}", hero.Uid, hero.Story + 1, _currentDialog + delta);
            }
            else
            {
                    text = String.Format("{0}_{1,2:00}", _latestAdventureUid, _currentDialog + delta);
            }
            
            return Game.instance.data.GetDialog(text);
        }
    }
}
