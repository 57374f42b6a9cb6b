/*
 * Shows one city member's stats and offers kick, visit, vote and invite actions for that member.
 * Assigning data moves change subscriptions from the old member to the new one. Changes to the
 * member, to its achievement stats, or to the city's member list all trigger UpdateUI. Which
 * buttons appear depends on whether the viewer is the mayor, whether the member is the viewer, and
 * whether the member is fake. Each action sends a server command, and vote waits for the response
 * before re-enabling its button.
 */
using UnityEngine;
using System.Linq;

namespace Bellanor
{
    public class DetailShopkeeperCityMemberControl : ObjectControl
    {
        public TMPro.TextMeshProUGUI playerStats;
        public ButtonController kickButton;
        public ButtonToggleController voteButton;
        public ButtonController visitButton;
        public ButtonController inviteButton;

        public TMPro.TextMeshProUGUI lastActiveTitle;
        public TMPro.TextMeshProUGUI lastActive;

        public TMPro.TextMeshProUGUI networthTitle;
        public TMPro.TextMeshProUGUI networth;

        public TMPro.TextMeshProUGUI cityInvestmentTitle;
        public TMPro.TextMeshProUGUI cityInvestment;

        public TMPro.TextMeshProUGUI blueprintTitle;
        public TMPro.TextMeshProUGUI blueprint;

        public TMPro.TextMeshProUGUI itemSoldTitle;
        public TMPro.TextMeshProUGUI itemSold;

        public TMPro.TextMeshProUGUI itemCraftedTitle;
        public TMPro.TextMeshProUGUI itemCrafted;

        public TMPro.TextMeshProUGUI appealScoreTitle;
        public TMPro.TextMeshProUGUI appealScore;

        public TMPro.TextMeshProUGUI voteTitle;
        public TMPro.TextMeshProUGUI vote;

        public ConfirmSmallControl confirmPrefab;

        private ServerCommand _command = new ServerCommand();

        /// <summary>
        /// The setter unhooks the old member's change events before replacing the data, then hooks
        /// the new one. This way only the current member can trigger redraws. Null on either side
        /// skips that half.
        /// </summary>
        public override object data
        {
            get { return base.data; }
            set
            {
                if (cityMember != null)
                {
                    cityMember.callbackContext.onChanges -= OnCityMemberChange;
                    cityMember.achievementStats.callbackContext.onChanges -= OnCityMemberChange;
                }
                base.data = value;
                if (cityMember != null)
                {
                    cityMember.callbackContext.onChanges += OnCityMemberChange;
                    cityMember.achievementStats.callbackContext.onChanges += OnCityMemberChange;
                }
            }
        }

        private CityMember cityMember
        {
            get
            {
                return data as CityMember;
            }
        }

        protected override void Start()
        {
            base.Start();
            kickButton.onClick.AddListener(OnKick);
            visitButton.onClick.AddListener(OnVisit);
            voteButton.onClick.AddListener(OnVote);
            inviteButton.onClick.AddListener(OnInvite);
            Game.instance.user.City.members.onChange += OnCityMemberChange;
            playerStats.text = Game.instance.text.GetText("shopkeeper_player_stat");
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            kickButton.onClick.RemoveListener(OnKick);
            visitButton.onClick.RemoveListener(OnVisit);
            voteButton.onClick.RemoveListener(OnVote);
            inviteButton.onClick.RemoveListener(OnInvite);
            Game.instance.user.City.members.onChange -= OnCityMemberChange;
            // Assigning null runs the setter above, which removes the last member's subscriptions.
            data = null;
        }

        /// <summary>
        /// Two overloads with the same body exist because the change events here use different
        /// argument types, CallbackArgs and CallbackArg.
        /// </summary>
        void OnCityMemberChange(object sender, CallbackArgs e)
        {
            UpdateUI();
        }

        void OnCityMemberChange(object sender, CallbackArg e)
        {
            UpdateUI();
        }

        protected override void OnUpdateUI()
        {
            if (cityMember != null)
            {
                string mayorId = Game.instance.user.City.mayorId;
                // Kick is offered only to the mayor, never against the viewer's own row, and never
                // against fake members.
                kickButton.gameObject.SetActive(Game.instance.user.Id == mayorId && cityMember.id != Game.instance.user.Id && !cityMember.isFake);
                visitButton.gameObject.SetActive(cityMember.id != Game.instance.user.Id);
                voteButton.gameObject.SetActive(!cityMember.isFake);
                // Lit when the viewer's current vote is this member.
                voteButton.isToggled = (string)Game.instance.user.vote == cityMember.id;
                kickButton.text = Game.instance.text.GetText("kick");
                voteButton.text = Game.instance.text.GetText("vote");
                visitButton.text = Game.instance.text.GetText("visit");
                inviteButton.text = Game.instance.text.GetText("invite");
                // Invite is shown only when no member of the viewer's city has a playername equal
                // to this member's lowercased playername. It stays greyed out after an invite is
                // recorded in invitedPlayers.
                inviteButton.gameObject.SetActive(Game.instance.user.City.members.Count(x => x.playername == (cityMember.playername).ToLower()) == 0);
                inviteButton.interactable = inviteButton.gameObject.activeInHierarchy && !Game.instance.chat.invitedPlayers.ContainsKey(cityMember.id);

                lastActiveTitle.text = Game.instance.text.GetText("last_active_title");
                networthTitle.text = Game.instance.text.GetText("networth_title");
                cityInvestmentTitle.text = Game.instance.text.GetText("city_investments_title");
                blueprintTitle.text = Game.instance.text.GetText("blueprints_title");
                itemSoldTitle.text = Game.instance.text.GetText("items_sold_title");
                itemCraftedTitle.text = Game.instance.text.GetText("items_crafted_title");
                appealScoreTitle.text = Game.instance.text.GetText("appeal_score_title");
                voteTitle.text = Game.instance.text.GetText("vote_title");

                System.DateTime signin = System.Convert.ToDateTime(cityMember.signin).ToLocalTime();
                System.DateTime signout = System.Convert.ToDateTime(cityMember.signout).ToLocalTime();
                // A sign-in later than the last sign-out means the session is still open.
                // Otherwise the time since sign-out is shown, in local time.
                if (signin > signout)
                {
                    lastActive.text = Game.instance.text.GetText("online");
                }
                else
                {
                    lastActive.text = string.Format(Game.instance.text.GetText("timespan_ago"), Utils.FormatTimeSpan(System.DateTime.Now - signout));
                }
                networth.text = Utils.abreviateNumber(cityMember.currentAchievementStats.gold);
                cityInvestment.text = Utils.abreviateNumber(cityMember.currentAchievementStats.investor);
                // The blueprint figure is the sum of the seven category counters.
                blueprint.text = Utils.FormatNumber(cityMember.currentAchievementStats.blades + cityMember.currentAchievementStats.sticks + cityMember.currentAchievementStats.range +
                    cityMember.currentAchievementStats.tank + cityMember.currentAchievementStats.spell + cityMember.currentAchievementStats.rogue + cityMember.currentAchievementStats.royals, ',');
                itemSold.text = Utils.abreviateNumber(cityMember.currentAchievementStats.trader);
                itemCrafted.text = Utils.abreviateNumber(cityMember.currentAchievementStats.factory);
                appealScore.text = Utils.abreviateNumber(cityMember.currentAchievementStats.appealScore);
                // Fake members have no real vote count, so a question mark is shown instead.
                vote.text = cityMember.isFake ? "?" : Utils.FormatNumber(Game.instance.user.City.VoteCount(cityMember.id), ',');
            }
        }

        private void OnVisit()
        {
            // Both views are closed before the visit command is sent.
            if (Game.instance.user.Id != cityMember.id)
            {
                View view = Game.instance.views.GetView<ViewDetail>();
                if (view != null)
                {
                    view.ViewClose();
                }

                ViewNeighbours view2 = Game.instance.views.GetView<ViewNeighbours>();
                if (view2 != null)
                {
                    view2.ViewClose();
                }
                _command.Send("command", "VisitUser", "playername", cityMember.playername);
            }
        }

        void OnVote()
        {
            // The vote button stays disabled until OnVoted handles the server response and
            // unsubscribes.
            _command.onServerResponseEvent += OnVoted;
            voteButton.interactable = false;
            // Not toggled means the viewer votes for this member. Already toggled sends the
            // viewer's own id instead.
            if (!voteButton.isToggled)
            {
                _command.Send("command", "VoteForMayor", "memberId", cityMember.id);
            }
            else
            {
                _command.Send("command", "VoteForMayor", "memberId", Game.instance.user.Id);
            }
        }

        void OnVoted()
        {
            _command.onServerResponseEvent -= OnVoted;
            voteButton.interactable = true;
        }

        void OnKick()
        {
            // The kick command runs only on the confirm callback. It then closes the detail view.
            PopupUtils.ConfirmPopupShow(
                Game.instance.text.GetText("kick_player_confirmation_title"),
                string.Format(Game.instance.text.GetText("kick_player_confirmation"), cityMember.name),
                Game.instance.text.GetText("yes"),
                string.Empty,
                () =>
                {
                    _command.Send("command", "KickCityMember", "memberId", cityMember.id, "memberName", cityMember.name);
                    ViewDetail view = Game.instance.views.GetView<ViewDetail>();
                    if (view != null)
                    {
                        view.ViewClose();
                    }
                },
                null);
        }

        void OnInvite()
        {
            // On confirm, the button is disabled and the member id is added to invitedPlayers.
            // This keeps the button disabled on later redraws through the check in OnUpdateUI.
            ConfirmSmallControl pop = Clone(confirmPrefab, false);
            pop.callback += (ConfirmSmallControl.DialogResult result) =>
            {
                if (result == ConfirmSmallControl.DialogResult.Confirm)
                {
                    inviteButton.interactable = false;
                    Game.instance.ServerSend("command", "InviteCityMember", "memberName", cityMember.playername.ToLower());
                    Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("info_invite_sent"), InfoPanel.MessageType.Info);
                    Game.instance.chat.invitedPlayers.Add(cityMember.id, 0);
                }
                // Runs for every dialog result, so the popup closes whether or not the invite was
                // confirmed.
                WindowManager.instance.RemovePopupWindow();
            };
            pop.topTitle.text = Game.instance.text.GetText("chat_confirm_invite");

            WindowManager.instance.SetPopupWindow(pop);
        }
    }
}
