/*
 * Shows one stall's visitor as a head image and opens the dialog view when tapped. The bound data
 * is the Visitor, and its change callback refreshes the image through UpdateUI.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	public class VisitorControl : ObjectControl 
	{
		public Button visitorButton;
		public Image visitorImage;
		
		ServerCommand _command;

		public Visitor visitor
		{
			// Null when the bound data is not a Visitor.
			get { return data as Visitor; }
		}

		protected override void Start()
		{
			base.Start ();

			_command = new ServerCommand();

			visitorButton.onClick.AddListener(TriggerVisitor);
			visitor.callbackContext.onChanges += OnVisitorChange;
		}

		protected override void OnDestroy()
		{
			base.OnDestroy ();

			visitorButton.onClick.RemoveListener(TriggerVisitor);
			visitor.callbackContext.onChanges -= OnVisitorChange;
		}

		void OnVisitorChange(object sender, CallbackArgs e)
		{
			UpdateUI();
		}

		protected override void OnUpdateUI()
		{
			if(visitor != null)
			{
				// A null Uid value means the stall is empty, shown with the invisible sprite.
				if(visitor.Uid.value != null)
				{
					visitorImage.sprite = Game.instance.assets.GetTexture(visitor.Customer.headTextureName);
				}
				else
				{
					// no visitor at this stall
					visitorImage.sprite = Game.instance.assets.GetTexture("invisible");
				}
			}
		}

		void TriggerVisitor()
		{
			// Opens the dialog only when a visitor is at the stall and _command has no call in
			// progress.
			if(visitor.Uid.value != null && !_command.isInCall)
			{
				var view = Game.instance.views.ViewCreate<ViewDialog>();
				view.visitor = visitor;
				view.ViewShow();
			}
		}
	}
}
