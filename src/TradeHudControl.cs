/*
 * Trade HUD control that adds no behavior of its own: Start and OnDestroy only call the base.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor {
	public class TradeHudControl : Control {

		#region Control specialization

		protected override void Start () {
			base.Start();
		}

		protected override void OnDestroy () {
			base.OnDestroy();
		}

		#endregion
	}
}
