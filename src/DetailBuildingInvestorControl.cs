/*
 * Holds scene references for one investor row: rank, username, amount texts and two text
 * materials.
 */
using UnityEngine;
using TMPro;
using SimpleJSON;

namespace Bellanor
{
	public class DetailBuildingInvestorControl : Control
	{
		public TextMeshProUGUI rank;
		public TextMeshProUGUI username;
		public TextMeshProUGUI amount;
		public Material cityMember;
		public Material cityMayor;
	}
}
