/*
 * Drives one filter button whose key is taken from its GameObject name and stored as the toggle's
 * userData. When the toggle is enabled, the image uses its normal material and the button becomes
 * clickable; otherwise the image shows a desaturated copy and the button is not interactable.
 */
using UnityEngine;
using System;
using UnityEngine.UI;

namespace Bellanor
{
	public class InventoryFilterControl : ObjectControl
	{
		public Image filterImage;
		public ButtonToggleController selectionButton;

		public Sprite selectedBackground;
		public Sprite unselectedBackground;

		public Color transparent;

		public Material desaturate;
		private Material _desaturate;

		public string filter
		{
			get
			{
				// The key is the text after the first underscore; for example, "Filter_ch" gives
				// "ch". The name must contain an underscore.
				return name.Split('_')[1];
			}
		}

		protected override void Awake()
		{
			base.Awake();

			selectionButton.userData = filter;
			selectionButton.onEnabled += OnButtonEnabled;

			if (_desaturate == null)
			{
				// A per-instance copy lets SetColor change this button only, leaving the shared
				// material asset untouched.
				_desaturate = Instantiate(desaturate) as Material;
				_desaturate.SetColor("_Color", transparent);
			}
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			filterImage.sprite = null;

			selectionButton.onEnabled -= OnButtonEnabled;
		}

		protected override void OnUpdateUI()
		{
			// A null material makes the Image fall back to its default rendering.
			filterImage.material = selectionButton.isEnabled ? null : _desaturate;
			selectionButton.interactable = selectionButton.isEnabled;
		}

		void OnButtonEnabled()
		{
			UpdateUI();
		}
	}
}
