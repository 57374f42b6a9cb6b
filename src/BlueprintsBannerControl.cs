/*
 * Shows the user's blueprint fragment count, cast to long and formatted once at Start.
 */
using UnityEngine;
using Opencoding.UI;
using TMPro;

namespace Bellanor
{
	public class BlueprintsBannerControl : Control
	{
		public TextMeshProUGUI text;

		protected override void Start()
		{
			base.Start();

			text.text = ((long)Game.instance.user.bluePrintFragments).FormatNumber();
		}
	}
}
