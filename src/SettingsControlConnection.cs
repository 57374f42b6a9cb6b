/*
 * Fills the account tab with one SettingsControlAuth row per sign-in provider known to
 * AuthManager. UpdateToggledConnection rebuilds the rows each time it is called. Secure providers
 * are listed first, then the non-secure ones.
 */
using UnityEngine;

namespace Bellanor
{
	public class SettingsControlConnection : Control
	{
        public RectTransform connectionContainer;
		public TMPro.TextMeshProUGUI connectionTitleAccountText;
		public TMPro.TextMeshProUGUI connectionTitleFriendText;

		public RectTransform authContainer;
		public SettingsControlAuth SettingsControlAuthPrefabs;

		protected override void Start()
		{
			connectionTitleAccountText.text = Game.instance.text.GetText("account");
			connectionTitleFriendText.text = Game.instance.text.GetText("friends");
		}

		public void UpdateToggledConnection ()
		{
			// The objects of the existing rows under authContainer are destroyed before
			// the new rows are added there.
			for (int i = 0; i < authContainer.childCount; ++i)
			{
				SettingsControlAuth authControl = authContainer.GetChild(i).gameObject.GetComponent<SettingsControlAuth>();
				if ( authControl != null)
				{
					Destroy(authControl.gameObject);
				}
			}

			foreach (Auth a in AuthManager.instance.Auths)
            {
                if (a.secure)
                {
                    SettingsControlAuth c = Clone(SettingsControlAuthPrefabs, false);
                    c.SetParent(authContainer);
                    c.SetAuth(a);
                }
            }
            foreach (Auth a in AuthManager.instance.Auths)
            {
                // The check compares exact types. Only objects whose type is AuthDev itself are
                // left out; subclasses are still listed.
                if (!a.secure && typeof(AuthDev) != a.GetType())
                {
                    SettingsControlAuth c = Clone(SettingsControlAuthPrefabs, false);
                    c.SetParent(authContainer);
                    c.SetAuth(a);
                }
            }
        }
	}
}
