/*
 * Shows one city boost entry as an icon and a short value text, chosen by the entry's collective
 * boost type. It also watches the boost's local end time and clicks through to the detail view of
 * the boost's building. The data it shows is a BoostInfo that pairs a city boost with one of its
 * BoostData entries. The list control creates these pairs.
 */
using System;
using TMPro;
using UnityEngine;

namespace Bellanor
{
	public class CityBoostControl : ObjectControl
	{
		public ImageLoader boostImage;
		public ImageLoader headImage;
		public ImageLoader disciplineImage;
		public TextMeshProUGUI boostText;
		public ButtonController button;

		/// <summary>
		/// Ensures the end time is zeroed only once per refresh. OnUpdateUI clears it again.
		/// </summary>
		private bool _hasEnded;

		/// <summary>
		/// Several controls can share one CityBoost, one per BoostData in its improvement's
		/// collectives.
		/// </summary>
		public class BoostInfo
		{
			public CityBoost cityBoost;
			public BoostData boostData;

			public BoostInfo(CityBoost cityBoost, BoostData boostData) 
			{
				this.cityBoost = cityBoost;
				this.boostData = boostData;
			}
		}

		/// <summary>
		/// Both accessors return null when no data is set. Any other data must be a BoostInfo, or
		/// the cast leaves null and the member access throws.
		/// </summary>
		private CityBoost cBoost
		{
			get
			{
				return data == null ? null : (data as BoostInfo).cityBoost;
			}
		}

		private BoostData bData
		{
			get
			{
				return data == null ? null : (data as BoostInfo).boostData;
			}
		}

		protected override void Start()
		{
			base.Start();

			button.onClick.AddListener(OnClick);
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			button.onClick.RemoveListener(OnClick);
		}

		protected override void OnUpdateUI()
		{
			// Cleared on each refresh, so new data can be marked as ended again.
			_hasEnded = false;

			if (data != null)
			{
				var hasCollectives = cBoost.improvementData != null && cBoost.improvementData.collectives.Count > 0;

				if (hasCollectives)
				{
					//hide all images before activating correct one
					headImage.gameObject.SetActive(false);
					boostImage.gameObject.SetActive(false);
					disciplineImage.gameObject.SetActive(false);
					//set image to buff type & set sign
					switch (bData.collectiveBoostType)
					{
						case BoostData.CollectiveBoostType.CustomerPower:
							headImage.gameObject.SetActive(true);
							// The customer uid is the second part of modifies split on '.'. For
							// example, "a.b.c" gives "b". Values are fractions shown as percent:
							// 0.15 × 100 gives 15 before formatting, displayed as "+15%".
							var customerUid = bData.modifies.Split('.')[1];
							var customer = Game.instance.user.FindCustomerByUid(customerUid);
							headImage.LoadAsync(customer.headTextureName);
							boostText.text = string.Format("+{0}%", Utils.FormatNumber(bData.val * 100f));
							break;
						case BoostData.CollectiveBoostType.Discipline:
						case BoostData.CollectiveBoostType.DisciplineCapacity:
							disciplineImage.gameObject.SetActive(true);
							disciplineImage.LoadAsync(bData.modifies);
							boostText.text = string.Format("+{0}", Utils.FormatNumber(bData.val));
							break;
						case BoostData.CollectiveBoostType.PlayerXp:
							boostImage.gameObject.SetActive(true);
							boostImage.LoadAsync("level_player");
							boostText.text = string.Format("+{0}" + Game.instance.text.GetText("boost_xp"), Utils.FormatNumber(bData.val));
							break;
						case BoostData.CollectiveBoostType.QuestTime:
							boostImage.gameObject.SetActive(true);
							boostImage.LoadAsync("icon_adventure");
							// Quest time and upgrade boosts show the raw product with no plus sign
							// and no number formatting. For example, 0.1 gives "10%".
							boostText.text = string.Format("{0}%", (bData.val * 100f));
							break;
						case BoostData.CollectiveBoostType.ResourceRate:
							boostImage.gameObject.SetActive(true);
							// Resource and worker uids are the part of modifies before the first
							// '_'. The resource uid is also used as the image key.
							var resourceUid = bData.modifies.Split('_')[0];
							boostImage.LoadAsync(resourceUid);
							boostText.text = string.Format("+{0}" + Game.instance.text.GetText("boost_per_hour"), Utils.FormatNumber(bData.val));
							break;
						case BoostData.CollectiveBoostType.WorkerXp:
							headImage.gameObject.SetActive(true);
							var userUid = bData.modifies.Split('_')[0];
							var worker = Game.instance.user.FindWorkerByUid(userUid);
							headImage.LoadAsync(worker.headTextureName);
							boostText.text = string.Format("+{0}" + Game.instance.text.GetText("boost_xp"), Utils.FormatNumber(bData.val));
							break;
						case BoostData.CollectiveBoostType.Upgrade:
							boostImage.gameObject.SetActive(true);
							boostImage.LoadAsync("icon_upgrade");
							boostText.text = string.Format("{0}%", (bData.val * 100f));
							break;
					}
				}
				else
				{
					// With no collectives, the value text is cleared. The discipline image keeps
					// whatever state it had.
					boostImage.gameObject.SetActive(false);
					headImage.gameObject.SetActive(false);

					boostText.text = string.Empty;
				}
			}
		}

		private void Update()
		{
			// check if the boost has ended
			if (cBoost != null)
			{
				// Remaining time is measured against the local clock each frame. Once it is zero
				// or negative, the end time is set to 0, which marks the boost as ended.
				var time = cBoost.localCompleteAt.Get() - System.DateTime.Now;

				var value = time.TotalMilliseconds;

				// boost has ended, time to mark it (only once, until it's update, having ZERO .localCompletedAt is the cue)
				if (value <= 0 && !_hasEnded)
				{
					_hasEnded = true;

					cBoost.localCompleteAt.Set(0d);
				}
			}
		}

		private void OnClick()
		{
			if (data != null)
			{
				var view = Game.instance.views.ViewCreate<ViewDetail>();
				// Opens the next level of the boost's building family. If there is none, it shows
				// the current level marked as maxed.
				var nextData = Game.instance.user.City.GetNextFamilyImprovementData(cBoost.improvementData.family);
				if (nextData == null)
				{
					view.isMaxed = true;
					view.building = cBoost.improvementData;
				}
				else
				{
					view.building = nextData;
				}
				view.ViewShow();
			}
		}
	}
}
