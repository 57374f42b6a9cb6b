/*
 * A single filter button whose filter key comes from the part of the GameObject name after the
 * first underscore, for example "Filter_rack" gives "rack". A name with no underscore throws when
 * the key is read. The button is interactable only while it is enabled.
 */
using UnityEngine;
using UnityEngine.UI;
using Bellanor.BitFab.Networking;

namespace Bellanor
{
	public class ModuleFilterControl : ObjectControl
	{
		public Image filterImage;
		
		public ButtonToggleController selectionButton;
		public Sprite selectedBackground;
		public Sprite unselectedBackground;
		
		public string filter { get { return name.Split('_')[1]; } }

		#region Unity events

		protected override void Awake()
		{
			base.Awake();
			
			// Stores the key on the button so the toggle group can report it as the current
			// filter.
			selectionButton.userData = filter;
			selectionButton.onEnabled += OnButtonEnabled;
		}
		
		protected override void OnDestroy ()
		{
			base.OnDestroy();
			filterImage.sprite = null;
			selectionButton.onEnabled -= OnButtonEnabled;
		}

		#endregion

		protected override void OnUpdateUI()
		{
			selectionButton.interactable = selectionButton.isEnabled;
		}
		
		void OnButtonEnabled()
		{
			UpdateUI();
		}
	}
}
