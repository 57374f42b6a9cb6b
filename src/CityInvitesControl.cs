using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Bellanor
{
    /// <summary>
    /// Full-screen list of the user's invitations, kept in step with user.invitations.
    /// </summary>
    public class CityInvitesControl : Control
    {
        public TextMeshProUGUI topTitle;
        public ButtonController exitButton;
        public TextMeshProUGUI noInvitesText;
        public ListView listView;

        protected override void Start()
        {
            base.Start();

            exitButton.onClick.AddListener(OnExit);

            topTitle.text = Game.instance.text.GetText("city_invites");

            UpdateUI();

            // We are listening all changes from 'invitations' list-linked, in other words,
            //  this will let us know when users accept or refuse invites
            Game.instance.user.invitations.onChange += OnMemberChange;
            // Both whole-list and per-item changes trigger a rebuild, so adds and removes both
            // show up.
            Game.instance.user.invitations.onChildChange += OnMemberChange;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            exitButton.onClick.RemoveListener(OnExit);

            Game.instance.user.invitations.onChange -= OnMemberChange;
            Game.instance.user.invitations.onChildChange -= OnMemberChange;
        }

        void OnMemberChange(object sender, CallbackArg e)
        {
            UpdateUI();
        }

        void UpdateUI()
        {
            // First, we need to delete invites from listView that user has not in his 'invitations' list
            var toDeleteInvites = new List<CityInviteControl.Info>();
            // Rows are removed in a second pass because the list cannot be changed while it is
            // being enumerated.
            foreach (CityInviteControl.Info item in listView.Items)
            {
                if (!Game.instance.user.invitations.Contains(item.invitation))
                {
                    toDeleteInvites.Add(item);
                }
            }
            foreach (var invite in toDeleteInvites)
            {
                listView.DeleteItem(invite);
            }

            // Now, we are ready to add new invites in case that invite is not from listView
            int idx = listView.ItemCount;
            foreach (var invitation in Game.instance.user.invitations)
            {
                // Copied into a local so the HasItem lambda captures this iteration's value.
                string invite = invitation;
                // An invite string already shown is never added again, so duplicate strings show
                // once.
                if (!listView.HasItem(x => { return invite == ((CityInviteControl.Info)x).invitation; }))
                {
                    listView.AddItem(new CityInviteControl.Info(idx, invite));

                    ++idx;
                }
            }

            noInvitesText.text = Game.instance.user.invitations.Count == 0 ? Game.instance.text.GetText("no_invites") : string.Empty;
        }

        void OnExit()
        {
            WindowManager.instance.RemoveCurrentFullScreenWindow();
        }
    }
}
