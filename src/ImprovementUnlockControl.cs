/*
 * List item that shows one improvement unlock as an image, a title and a detail line. Its data,
 * read as UnlockInfo, carries the unlock and whether it belongs to the current improvement.
 * OnUpdateUI chooses the text and image by unlock type, and Initialize draws once. Shutdown swaps
 * the image to the asset named "invisible".
 */
using UnityEngine;
using System;
using TMPro;

namespace Bellanor
{
	public class ImprovementUnlockControl : ObjectControl {

		/// <summary>
		/// Payload for one item; isCurrentImprovement makes resource unlocks also show the present
		/// rate.
		/// </summary>
		public class UnlockInfo
		{
			public ImprovementUnlockData improvementUnlock;
			public bool isCurrentImprovement;

			public UnlockInfo(ImprovementUnlockData improvementUnlock, bool isCurrentImprovement)
			{
				this.improvementUnlock = improvementUnlock;
				this.isCurrentImprovement = isCurrentImprovement;
			}
		}

		public ImageLoader unlockImage;
		public TextMeshProUGUI unlockTitleText;
		public TextMeshProUGUI unlockDetailText;

		/// <summary>
		/// Null when data is missing or of another type; OnUpdateUI then leaves the UI as it is.
		/// </summary>
		UnlockInfo unlockInfo
		{
			get
			{
				return data as UnlockInfo;
			}
		}

		protected override void Initialize()
		{
			base.Initialize();
			UpdateUI();
		}
		
		protected override void Shutdown()
		{
			base.Shutdown();
			unlockImage.LoadAsync("invisible");
		}

		protected override void OnUpdateUI()
		{
			if(unlockInfo != null)
			{
				ImprovementUnlockData unlock = unlockInfo.improvementUnlock;

				if(unlock.type == ImprovementUnlockData.Type.Resource)
				{
					// Reads the user's modifier stored under the unlock name plus "_rate", so
					// unlock "x" reads "x_rate", and casts it to long for display.
					long currentUnlockCount = (long)Game.instance.user.Modifier.value[unlock.unlock + "_rate"];

					unlockTitleText.text = Utils.FormatTitle(Game.instance.data.GetText(unlock.unlock));
					// If its the current improvement you gotta show me the progress
					if(unlockInfo.isCurrentImprovement){
						// The grey current hourly rate and the green bonus go together as one
						// argument into the localized format string.
						unlockDetailText.text = string.Format(Game.instance.text.GetText("improvement_unlock_rate"), "<#808080>(" + currentUnlockCount.ToString() + "/h)</color><color=green> +" + unlock.max.ToString());
					}
					else{
						unlockDetailText.text = string.Format(Game.instance.text.GetText("improvement_unlock_rate"), "<color=green> +" + unlock.max.ToString());
					}
					unlockImage.LoadAsync(unlock.unlock);
				}
				else if(unlock.type == ImprovementUnlockData.Type.Worker)
				{
					// The worker is looked up among the user's own workers by uid; its image name
					// is the uid plus "_head", and the detail shows the max level in green.
					Worker worker = Game.instance.user.FindWorkerByUid(unlock.unlock);
					
					unlockTitleText.text = Utils.FormatTitle(Game.instance.text.GetWorkerText(worker.data));
					unlockDetailText.text = string.Format(Game.instance.text.GetText("improvement_unlock_max_level"), "<color=green>" + unlock.max);
					unlockImage.LoadAsync(worker.Uid + "_head");
				}
				else if(unlock.type == ImprovementUnlockData.Type.Hero)
				{
					// Heroes come from the user's customers, and the image uses the customer's hd
					// asset name plus "_head".
					Customer customer = Game.instance.user.FindCustomerByUid(unlock.unlock);
					unlockTitleText.text = Utils.FormatTitle(customer.data.name);
					unlockDetailText.text = string.Format(Game.instance.text.GetText("improvement_unlock_max_level"), "<color=green>" + unlock.max);
					unlockImage.LoadAsync(customer.data.hdAsset + "_head");
				}
				else if(unlock.type == ImprovementUnlockData.Type.Adventure)
				{
					AdventureData adventureData = Game.instance.data.FindAdventure(unlock.unlock);
					unlockTitleText.text = Utils.FormatTitle(adventureData.name);
					unlockDetailText.text = Game.instance.text.GetText("improvement_unlock_unlock");
					unlockImage.LoadAsync("adventure");
				}
				else if(unlock.type == ImprovementUnlockData.Type.Building)
				{
					// Title and image come from the first improvement listed for the unlocked
					// family; the image is named "building_" plus the family.
					ImprovementData improvementData = Game.instance.data.ImprovementFamilies[unlock.unlock][0];
					unlockTitleText.text = Utils.FormatTitle(improvementData.name);
					unlockDetailText.text = String.Format("<color=green>{0}</color>", unlock.max);
					unlockImage.LoadAsync("building_" + unlock.unlock);
				}
				else if(unlock.type == ImprovementUnlockData.Type.Population)
				{
					unlockTitleText.text = Game.instance.text.GetText("improvement_unlock_city");
					unlockDetailText.text = String.Format(Game.instance.text.GetText("improvement_unlock_capacity"), "<color=green>+" + unlock.max);
					unlockImage.LoadAsync("population");
				}
			}
		}
	}
}
