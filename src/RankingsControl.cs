/*
 * Shows a paged leaderboard of ten reusable rows for one ranking category at a time. A category
 * button sets the ranking key and type and resets the rank to 0. Refresh then disables paging and
 * sends GetRankings with the current rank and the nearby flag. The GetRankingsEvent reply fills
 * the rows, takes the first row's rank as the new paging base and re-enables paging. Clicking a
 * player row sends GetUserInfo through a one-shot listener that opens a detail view. Start
 * subscribes every handler and OnDestroy unsubscribes the same set.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Bellanor;

namespace Bellanor
{
    public class RankingsControl : Control
    {
        public enum RankingType
        {
            Player,
            City
        }
        
        /// <summary>
        /// Static flag that is true from Start until OnDestroy of the latest instance.
        /// </summary>
        public static bool isCurrentlyActive = false;

        public ButtonController exitButton;
        public ButtonController prevButton;
        public ButtonController nextButton;
        public ButtonToggleController goldButton;
        public ButtonToggleController itemsButton;
        public ButtonToggleController cityButton;
        public ButtonToggleController appealButton;
        public ButtonToggleController masteryButton;
        public ButtonController topButton;
        public TextMeshProUGUI topTitle;
        public TextMeshProUGUI topTitleDescription;
        
        public RankingControl rankingCtrlPrefab;
        public RectTransform content;

        private List<RankingControl> _rankingControls;
        private ServerCommand _requireUserInfoCommand = new ServerCommand();
        
        /// <summary>
        /// Sent as the "ranking" argument, and compared with the networth key in OnRankingsEvent to
        /// tell rows whether they show city values.
        /// </summary>
        private string _currentRanking = "Rankings:Users:Richest";
        private RankingType _currentRankingType;
        /// <summary>
        /// Rank requested from the server. Each category switch sets it to 0, and after a reply it
        /// holds the first row's rank, which Prev, Next and Top step from.
        /// </summary>
        private long _currentRank = 0;
        /// <summary>
        /// Page size, used both as the number of rows created and as the paging step.
        /// </summary>
        private static int STEP = 10;

        protected override void Start()
        {
            base.Start();
            
            topTitle.text = Game.instance.text.GetText("rankings");

            isCurrentlyActive = true;
            Game.instance.serverEventDispatcher.AddListener<GetRankingsEvent>(OnRankingsEvent);
            
            exitButton.onClick.AddListener(OnExit);
            prevButton.onClick.AddListener(OnPrev);
            nextButton.onClick.AddListener(OnNext);
            topButton.onClick.AddListener(OnTop);
            goldButton.onClick.AddListener(OnRichest);
            itemsButton.onClick.AddListener(OnTrader);
            cityButton.onClick.AddListener(OnNetworth);
            appealButton.onClick.AddListener(OnAppeal);
            masteryButton.onClick.AddListener(OnMastery);

            _rankingControls = new List<RankingControl>();
            // Rows are created once here and refilled on every reply rather than rebuilt.
            for(int i=0; i<STEP; ++i)
            {
                RankingControl rankingCtrl = Clone(rankingCtrlPrefab);
                rankingCtrl.SetParent(content);
                rankingCtrl.requireUserInfo += OnRequireUserInfo;
                _rankingControls.Add(rankingCtrl);
            }
            
            // Loads the richest-player ranking as the default view.
            OnRichest();

            Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            isCurrentlyActive = false;
            Game.instance.serverEventDispatcher.RemoveListener<GetRankingsEvent>(OnRankingsEvent);
            
            foreach(RankingControl rankingCtrl in _rankingControls)
                rankingCtrl.requireUserInfo -= OnRequireUserInfo;
            
            exitButton.onClick.RemoveListener(OnExit);
            prevButton.onClick.RemoveListener(OnPrev);
            nextButton.onClick.RemoveListener(OnNext);
            topButton.onClick.RemoveListener(OnTop);
            goldButton.onClick.RemoveListener(OnRichest);
            itemsButton.onClick.RemoveListener(OnTrader);
            cityButton.onClick.RemoveListener(OnNetworth);
            appealButton.onClick.RemoveListener(OnAppeal);
            masteryButton.onClick.RemoveListener(OnMastery);
        }
        
        private void OnRankingsEvent(object sender, NetworkEventDispatcher.EventArgs e)
        {
            GetRankingsEvent evt = e.evt as GetRankingsEvent;
            if (evt.ranks != null)
            {
                for (int i = 0; i < _rankingControls.Count; ++i)
                {
                    RankingControl rankingCtrl = _rankingControls[i];
                    // Rows past the end of the reply are blanked with rank 0 and an empty name,
                    // which also drives the Next check below.
                    if (evt.ranks.Count > i)
                    {
                        var rank = evt.ranks[i] as Dictionary<string, object>;
                        // The reply values are unboxed directly as long and string, so the server
                        // data must carry exactly those types or the cast throws.
                        rankingCtrl.Refresh((long)rank["rank"], (string)rank["name"],
                            (long)rank["score"], _currentRanking == "Rankings:Cities:Networth");
                        
                        // The paging base comes from what the server returned, not what was asked.
                        // For example, a request with rank 0 that returns rows starting at 37 sets
                        // the base to 37, so Next then asks for 47.
                        if(i==0)
                            _currentRank = (long)rank["rank"];

                        // City rows are not clickable, since a click leads to a player lookup in
                        // OnRequireUserInfo.
                        if (_currentRankingType == RankingType.City)
                        {
                            rankingCtrl.selectionButton.interactable = false;
                        }
                        else
                        {
                            rankingCtrl.selectionButton.interactable = true;
                        }
                    }
                    else
                    {
                        rankingCtrl.Refresh(0, string.Empty, 0, false);
                    }
                }
                
                // Prev and Top are disabled on the page starting at rank 1. Next stays enabled
                // only if the last row got a name, so a short page ends the list.
                prevButton.interactable = _currentRank != 1;
                topButton.interactable = _currentRank != 1;
                nextButton.interactable = !string.IsNullOrEmpty(_rankingControls[_rankingControls.Count - 1].fullname);
            }
        }

        private void OnUserInfoEvent(object sender, NetworkEventDispatcher.EventArgs e)
        {
            // The listener is removed first, so each GetUserInfo request is answered exactly once.
            Game.instance.serverEventDispatcher.RemoveListener<GetUserInfoEvent>(OnUserInfoEvent);
            
            // Re-enables the paging buttons that OnRequireUserInfo disabled.
            prevButton.interactable = true;
            nextButton.interactable = true;
            topButton.interactable = true;

            GetUserInfoEvent evt = e.evt as GetUserInfoEvent;

            // An empty id means no user was found, and nothing is opened.
            if (!string.IsNullOrEmpty(evt.id))
            {
                // Builds a CityMember marked isFake from the reply data, used only to fill the
                // detail view.
                CityMember cst = new CityMember();
                cst.isFake = true;
                cst.id = evt.id;
                cst.UpdateFrom(evt.data);

                ViewDetail vd = Game.instance.views.ViewCreate<ViewDetail>();
                vd.shopkeeper = cst;
                vd.ViewShow();
            }
        }

        private void Refresh()
        {
            // Paging stays disabled until OnRankingsEvent handles the reply and sets the buttons
            // again.
            prevButton.interactable = false;
            nextButton.interactable = false;
            topButton.interactable = false;

            Game.instance.ServerSend("command", "GetRankings",
                "ranking", _currentRanking,
                "rank", _currentRank,
                "nearby", true);
        }

        private void OnRequireUserInfo(string playername)
        {
            // Sends only when no lookup is in flight, the name is non-empty and it is not the
            // local player, compared in lowercase.
            if (!_requireUserInfoCommand.isInCall 
                && !string.IsNullOrEmpty(playername)
                && Game.instance.user.PlayerName.value != playername.ToLower())
            {
                prevButton.interactable = false;
                nextButton.interactable = false;
                topButton.interactable = false;

                Game.instance.serverEventDispatcher.AddListener<GetUserInfoEvent>(OnUserInfoEvent);

                _requireUserInfoCommand.Send(
                    "command", "GetUserInfo",
                    "playername", playername.ToLower()
                );
            }
        }

        private void OnExit()
        {
            WindowManager.instance.RemoveCurrentFullScreenWindow();
        }

        private void OnPrev()
        {
            // Moves back one page, clamped at rank 1. For example, a base of 5 gives max(-5, 1) =
            // 1.
            _currentRank = (long)Mathf.Max(_currentRank - STEP, 1);
            Refresh();
        }

        private void OnNext()
        {
            // No upper bound here, since Next is disabled once a short page arrives.
            _currentRank += STEP;
            Refresh();
        }

        public void OnTop()
        {
            _currentRank = 1;
            Refresh();
        }

        public void OnRichest()
        {
            topTitleDescription.text = Game.instance.text.GetText("ranking_richest");
            // Each category handler sets the title, resets the rank to 0, sets the key and type,
            // then requests the first page.
            _currentRank = 0;
            _currentRanking = "Rankings:Users:Richest";
            _currentRankingType = RankingType.Player;
            Refresh();
        }

        public void OnTrader()
        {
            topTitleDescription.text = Game.instance.text.GetText("ranking_trader");
            _currentRank = 0;
            _currentRanking = "Rankings:Users:Trader";
            _currentRankingType = RankingType.Player;
            Refresh();
        }

        public void OnAppeal()
        {
            topTitleDescription.text = Game.instance.text.GetText("ranking_designer");
            _currentRank = 0;
            _currentRanking = "Rankings:Users:Designer";
            _currentRankingType = RankingType.Player;
            Refresh();
        }

        public void OnMastery()
        {
            topTitleDescription.text = Game.instance.text.GetText("ranking_mastery");
            _currentRank = 0;
            _currentRanking = "Rankings:Users:Master";
            _currentRankingType = RankingType.Player;
            Refresh();
        }

        public void OnNetworth()
        {
            topTitleDescription.text = Game.instance.text.GetText("ranking_networth");
            _currentRank = 0;
            _currentRanking = "Rankings:Cities:Networth";
            _currentRankingType = RankingType.City;
            Refresh();
        }
    }
}
