/*
 * A selectable icon button for one trade filter, whose Filter (mode, item type, enabled flag)
 * arrives as its data. OnUpdateUI draws the type's icon, tints it green when selected, and greys
 * out and blocks disabled filters. Clicks only ever select.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor {
	public class TradeFilterControl : SelectableObjectControl {

		public Image filterImage;
		public ButtonController selectionButton;
        public Color transparent;
        public Material desaturate;
        private Material _desaturate;

        public enum Mode {
        	Recent,
        	Popular,
        	Item
        }
        public class Filter {
        	public Mode mode;
        	public string type;
        	public bool isEnabled = true;

        	public Filter() {}
        	public Filter(Mode mode, string type) {
        		this.mode = mode;
        		this.type = type;
        	}
        }

        public Filter filter { get { return (Filter)data; } }

        #region Control specialization

        bool _isStarted;

		protected override void Initialize () {
			base.Initialize();
			selectionButton.onClick.AddListener(OnClick);
			if(_desaturate == null) {
				// A per-control copy of the material, so setting its color does not change the
				// shared asset.
				_desaturate = Instantiate(desaturate) as Material;
				_desaturate.SetColor("_Color", transparent);
			}
		}
		
		protected override void Shutdown () {
			base.Shutdown();
			selectionButton.onClick.RemoveListener(OnClick);
			_isStarted = false;
			filterImage.sprite = null;
		}

		protected override void OnUpdateUI () {
			_isStarted = true;
			filterImage.sprite = Game.instance.assets.GetTexture("itemtype_" + filter.type);
			filterImage.color = selected ? Color.green : Color.white;
			filterImage.material = filter.isEnabled ? null : _desaturate;
			selectionButton.interactable = filter.isEnabled;
			name = "filter_" + filter.type;
		}

		protected override void OnSelectedChange () {
			base.OnSelectedChange();
			// Selection can change before the first OnUpdateUI has run with data; redrawing is
			// skipped until then.
			if(_isStarted == false) return;
			UpdateUI();
		}

		void OnClick () {
			// Clicking a filter that is already selected does nothing, so the click sound plays
			// only on an actual change.
			if(selected == false) {
				selected = true;
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_GenericClick, null);
			}
		}

		#endregion
	}
}
