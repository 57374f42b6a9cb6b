/*
 * Builds a blueprint shop screen. On Start it clones a short card list, then a blueprint card grid
 * inside the list's cards panel, then a banner inside the grid. It wires the close buttons and
 * starts an asynchronous load of a "barman_hd" object, which is parented under the list once it
 * arrives. A speech bubble steps through barman dialog fragments: the first appears a quarter
 * second after Start, and each click of the context text button shows the next. Selecting a card
 * asks for confirmation, then sends a purchase command and closes the view. Start increments the
 * HUD's shortMenu counter and OnDestroy decrements it, so the two stay paired.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	public class BlueprintsControl : Control
	{
		public CardsListShortControl     cardsListPrefab;
		CardsListShortControl            cardsList;

		public BlueprintsCardsControl    blueprintsCardsPrefab;
		BlueprintsCardsControl           blueprintsCards;

		public BlueprintsBannerControl   blueprintsBannerPrefab;
		BlueprintsBannerControl          blueprintsBannerControl;

		LoadingReference _hdReference;

		/// <summary>
		/// Hash of the animator state "Base Layer.None". Update compares the list animator's
		/// current state against it and hides the bubble container once that state is reached.
		/// </summary>
		int _noneStateId = Animator.StringToHash("Base Layer.None");
		/// <summary>
		/// Index of the dialog fragment on screen. It starts at 0 and UpdateDialog increments it
		/// before reading, so the first fragment requested is "barman_fragment1".
		/// </summary>
		long _currentDialog;

		void OnHdLoad(LoadResult result)
		{
			// Failed loads are ignored and hdRoot stays empty.
			if (result != LoadResult.SUCCESS) return;

			GameObject hd = _hdReference.Instanciate<GameObject>();
			// The childCount check keeps hdRoot to a single instance even if the result arrives
			// more than once.
			if(hd != null && cardsList.hdRoot.childCount == 0)
			{
				hd.transform.SetParent(cardsList.hdRoot, false);

				IsoSorting hdSorting = hd.GetComponentInChildren<IsoSorting>();
				if(hdSorting != null)
				{
					// Only the first IsoSorting found in the instance's hierarchy gets the forced
					// order of 100.
					hdSorting.ForceSortingOrder = 100;
				}
			}
		}

		protected override void Start ()
		{
			base.Start();
			// The handler is attached before LoadAsync is called. The load starts only at the end
			// of Start, after cardsList exists, because OnHdLoad dereferences cardsList.hdRoot.
			_hdReference = new LoadingReference();
			_hdReference.OnAsyncResult += OnHdLoad;

			cardsList = Clone<CardsListShortControl>(cardsListPrefab);
			cardsList.SetParent(this);
			cardsList.backgroundExitButton.onClick.AddListener(OnCloseClick);
			cardsList.exitButton.onClick.AddListener(OnCloseClick);

			blueprintsCards = Clone<BlueprintsCardsControl>(blueprintsCardsPrefab);
			blueprintsCards.SetParent(cardsList.cardsPanel);
			blueprintsCards.onCardSelected += OnCardSelected;

			blueprintsBannerControl = Clone<BlueprintsBannerControl>(blueprintsBannerPrefab);
			blueprintsBannerControl.SetParent(blueprintsCards);

			// The first fragment shows after 0.25 s; each click of the context text button
			// advances to the next one.
			StartCoroutine(TimerUtils.CallbackIn(0.25f, () => { UpdateDialog(); }));
			cardsList.contextTextButton.onClick.AddListener(UpdateDialog);

		    string hd = "barman_hd";
			_hdReference.LoadAsync(hd, typeof(GameObject));

			Game.instance.playerHud.shortMenu++;
		}

		protected override void OnDestroy ()
		{
			base.OnDestroy ();
			// Destroying the control also closes the blueprints view if it is still open.
			View barman = Game.instance.views.GetView<ViewBlueprints>();
			if(barman != null) barman.ViewClose();

			cardsList.backgroundExitButton.onClick.RemoveListener(OnCloseClick);
			cardsList.exitButton.onClick.RemoveListener(OnCloseClick);
			cardsList.contextTextButton.onClick.RemoveListener(UpdateDialog);
			blueprintsCards.onCardSelected -= OnCardSelected;

			Game.instance.playerHud.shortMenu--;
		}

		void UpdateDialog()
		{
			// The index advances before reading. For example, 2 becomes 3, so current is fragment3
			// and next is fragment4.
			_currentDialog++;
			string current = GetCurrentDialog();
			string next = GetCurrentDialog(1);
			// The arrow shows only when another fragment follows. Text beginning with '[' counts
			// as nothing to display.
			bool hasNext = !string.IsNullOrEmpty(next) && current[0] != '[';

			// An empty fragment, or one starting with '[', plays BubbleOut and clears the text,
			// which ends the sequence. Update then hides the container when the animator reaches
			// None.
			if(!string.IsNullOrEmpty(current) && current[0] != '[')
			{
				cardsList.contextTextContainer.gameObject.SetActive(true);
				cardsList.contextTextContainer.GetComponent<Animator>().SetTrigger("BubbleIn");
				cardsList.contextText.text = current;
				cardsList.nextBubbleArrow.gameObject.SetActive(hasNext);
				if(Game.instance.views.IsIdle() == true)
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

		string GetCurrentDialog(int delta = 0)
		{
			// The key is the prefix plus the index. For example, index 3 with delta 1 gives
			// "barman_fragment4".
			return Game.instance.data.GetDialog("barman_fragment" + (_currentDialog + delta), true);
		}

		void OnCardSelected(InventoryItemCardControl.CardInfo data)
		{
			// The card's data is read as ItemData. Its name fills the confirmation body's format
			// placeholder, and its uid goes with the purchase command.
			ItemData iData = data.data as ItemData;
			PopupUtils.ConfirmPopupShow(
				Game.instance.text.GetText("blueprint_purchase_confirmation_title", true),
				string.Format(Game.instance.text.GetText("blueprint_purchase_confirmation_body", true), iData.name),
				Game.instance.text.GetText("yes", true),
				Game.instance.text.GetText("no", true),
				() =>
				{
					// Only the confirm callback sends the purchase and closes the view; declining
					// leaves the screen open.
					Game.instance.ServerSend("command", "PurchaseBlueprint", "uid", iData.uid);
					OnCloseClick();
				}
			);
		}

		void Update()
		{
			if(cardsList.animator.GetCurrentAnimatorStateInfo(0).nameHash == _noneStateId)
			{
				cardsList.contextTextContainer.gameObject.SetActive(false);
			}
		}

		void OnCloseClick()
		{
			View view = Game.instance.views.GetView<ViewBlueprints>();
			if(view != null) view.ViewClose();
		}
	}
}
