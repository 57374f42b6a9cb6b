/*
 * Shows one sign-in provider as a row with a link toggle and an optional friends button. Turning
 * the toggle on signs in if needed and then links the provider to the user. Turning it off either
 * unlinks on the server or asks to sign out, depending on what is linked. Asynchronous results
 * come back in OnSignInResult, OnLinkResult and OnServerUnLinkAccount. They all end in UIUpdate,
 * which sets the toggle again from whether the provider is linked.
 */
using UnityEngine.UI;

namespace Bellanor
{
    public class SettingsControlAuth : Control
    {
	    public ButtonToggleController authToggleButton;
        public ButtonController friendsButton;
        public Image authImage;
		
		public TMPro.TextMeshProUGUI authText;
		public TMPro.TextMeshProUGUI authInfo;


        protected override void Start()
        {
            base.Start();

            authToggleButton.onToggled += OnAuthToggle;
            friendsButton.onClick.AddListener(OnFriendsButton);
        }

        /// <summary>
        /// Removes the listeners and drops the provider. After this, UIUpdate hides the row.
        /// </summary>
        protected override void Shutdown()
        {
            authToggleButton.onToggled -= OnAuthToggle;
            friendsButton.onClick.RemoveListener(OnFriendsButton);

            _auth = null;

            base.Shutdown();
        }


        private Auth _auth;
        /// <summary>
        /// Must be called after cloning, before the row is used. The handlers use _auth without a
        /// null check.
        /// </summary>
        public void SetAuth(Auth auth)
        {
            _auth = auth;

            gameObject.name = _auth.name;

            authText.text = _auth.GetDisplayName();
            authImage.sprite = Game.instance.assets.GetTexture(_auth.GetDisplaySpriteName());

			UIUpdate();
		}
		
		void OnAuthToggle ()
		{
            // While AuthManager reports an operation in progress, the click is ignored.
            if (AuthManager.instance.OperationInProgress())
            {
                return;
            }

            if (authToggleButton.isToggled)
			{
                if (_auth.linkable)
                {
                    if (!_auth.signedIn)
                    {
                        // Sign-in comes first. OnSignInResult starts the link once the provider
                        // reports it is signed in.
                        _auth.SignIn(false, OnSignInResult);
                    }
                    else
                    {
                        AuthManager.instance.Link(_auth, OnLinkResult);
                        // Returns without UIUpdate, so the toggle keeps its state until
                        // OnLinkResult redraws it.
                        return;
                    }
                }
                else
                {
                    // Providers that cannot be linked snap back to off.
                    authToggleButton.isToggled = false;
                }
			}
			else
			{
                if (_auth.signedIn && _auth.unlinkable)
                {
                    // A server unlink is done only when this provider is linked and the user is
                    // linked to a secure provider. In every other case the user is asked to sign
                    // out instead.
                    if(_auth.IsLinked(Game.instance.user) && AuthManager.instance.IsLinkedToSecureAuth(Game.instance.user))
                    {
                        AuthManager.instance.UnLink(_auth, OnServerUnLinkAccount);
                    }
                    else
                    {
                        PopupUtils.OkCancelPopupShow("Shop Heroes", string.Format(Game.instance.text.GetText("ask_game_signout"), _auth.GetDisplayName()), delegate
                        {
                            AuthManager.instance.SignOut();
                        }, delegate
                        {
                            UIUpdate();
                        }, true);
                    }
                    return;
                }
                else
                {
                    // The toggle is forced back on. Unlinking is not possible here, so signing out
                    // is the only way offered.
                    authToggleButton.isToggled = true;
                    if (!_auth.cannotsignout)
                    {
                        PopupUtils.OkCancelPopupShow("Shop Heroes", string.Format(Game.instance.text.GetText("ask_game_signout"), _auth.GetDisplayName()), delegate
                        {
                            AuthManager.instance.SignOut();
                        }, delegate
                        {
                            UIUpdate();
                        }, true);
                        return;
                    }
                }
            }
            UIUpdate();
        }

        void OnSignInResult()
        {
            if (_auth.signedIn)
            {
                AuthManager.instance.Link(_auth, OnLinkResult);
            }
            else
            {
                UIUpdate();
            }
        }
        private void OnServerUnLinkAccount(Auth.UnlinkResult result)
        {
            if (result == Auth.UnlinkResult.Success)
            {
                if (_auth.signedIn)
                {
                    _auth.SignOut();
                }
                // After a successful unlink, the first other secure provider linked to the user
                // becomes the preferred one.
                foreach (Auth a in AuthManager.instance.Auths)
                {
                    if (a != _auth && a.secure && a.IsLinked(Game.instance.user))
                    {
                        AuthManager.instance.SetPreferedAuth(a);
                        break;
                    }
                }
            }
            UIUpdate();
        }

        void OnLinkResult(Auth.LinkResult result)
        {
            if (result == Auth.LinkResult.Failed)
            {
                // A failed link offers a relog with this provider. Cancel signs the provider out
                // instead.
                PopupUtils.OkCancelPopupShow("Shop Heroes", Game.instance.text.GetText("account_need_reboot"), delegate
                {
                    AuthManager.instance.Relog(_auth);
                }, delegate
                {
                    _auth.SignOut();
                    UIUpdate();
                }, true);
            }
            else
            {
                UIUpdate();
            }
        }

        public void UIUpdate()
        {
            if (_auth != null)
            {
                gameObject.SetActive(true);

                bool alreadyLinked = _auth.IsLinked(Game.instance.user);
                if (alreadyLinked)
                {
                    authToggleButton.isToggled = true;
                    authInfo.text = _auth.ToString();
                }
                else
                {
                    authToggleButton.isToggled = false;
                }

                // The friends button appears only for friend providers and can be pressed only
                // while the provider is linked.
                if (_auth.friend)
                {
                    friendsButton.gameObject.SetActive(true);
                    if (alreadyLinked)
                    {
                        friendsButton.interactable = true;
                    }
                    else
                    {
                        friendsButton.interactable = false;
                    }
                }
                else
                {
                    friendsButton.gameObject.SetActive(false);
                }

                if (alreadyLinked)
                {
                    authInfo.text = _auth.ToString();
                }
                else
                {
                    authInfo.text = string.Empty;
                }
            }
            else
            {
                gameObject.SetActive(false);
            }
        }

        void OnFriendsButton()
        {
            if (AuthManager.instance.OperationInProgress())
            {
                return;
            }

            _auth.InviteFriend();
        }
    }
}
