using UnityEngine;
using UnityEngine.Events;
using System;
using TMPro;
using System.Linq;

namespace Bellanor
{
    /// <summary>
    /// Component that describes the ranking list unit.
    /// </summary>
    public class RankingControl : Control
    {
        /// <summary>
        /// Text component that displays the score.
        /// </summary>
        public TextMeshProUGUI scoreTxt;
        /// <summary>
        /// Text component that displays the rank.
        /// </summary>
        public TextMeshProUGUI rankTxt;
        /// <summary>
        /// Text component that displays the Username.
        /// </summary>
        public TextMeshProUGUI nameTxt;
        /// <summary>
        /// Material for unit that is not user's.
        /// </summary>
        public Material otherNameMaterial;
        /// <summary>
        /// Material for unit that represents user's Username.
        /// </summary>
        public Material selfNameMaterial;
        /// <summary>
        /// Material for unit that represents a City member.
        /// </summary>
        public Material cityNameMaterial;
        /// <summary>
        /// Full name of the usser that not contains #TAG.
        /// </summary>
        public string fullname;
        /// <summary>
        /// Button for this list unit.
        /// </summary>
        public ButtonController selectionButton;
        /// <summary>
        /// Event delegate for requesting more user information from another control.
        /// </summary>
        public Action<string> requireUserInfo;
        /// <summary>
        /// Actual name of the unit.
        /// </summary>
        string _name;

        /// <summary>
        /// Start this instance.
        /// </summary>
        protected override void Start()
        {
            base.Start();
            selectionButton.onClick.AddListener(OnSelection);
        }
        /// <summary>
        /// Raises the destroy event.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            selectionButton.onClick.RemoveListener(OnSelection);
        }
        /// <summary>
        /// Called when this list unit is selected.
        /// </summary>
        void OnSelection()
        {
            Utils.Fire(requireUserInfo, _name);
        }
        /// <summary>
        /// Refresh the unit's contents and data.
        /// </summary>
        /// <param name="rank">User's rank number.</param>
        /// <param name="name">User's name.</param>
        /// <param name="score">User's score.</param>
        /// <param name="isCityRanking">States if it is a city ranking.</param>
        public void Refresh(long rank, string name, long score, bool isCityRanking)
        {
            _name = name;
            // Rank 0 marks an empty row: all text is cleared and fullname set to null, but _name
            // is still stored for selection.
            if (rank == 0)
            {
                rankTxt.text = string.Empty;
                scoreTxt.text = string.Empty;
                nameTxt.text = string.Empty;
                fullname = null;
            }
            else
            {
                rankTxt.text = Utils.FormatNumber(rank) + ".";
                fullname = name;
                if (isCityRanking)
                {
                    nameTxt.text = City.GetName(name);
                    // City names are compared ignoring case to pick the highlight for the player's
                    // own city.
                    if (Game.instance.user.City.name.value != null && name.ToLower() == Game.instance.user.City.name.value.ToLower())
                    {
                        nameTxt.fontSharedMaterial = selfNameMaterial;
                    }
                    else
                    {
                        nameTxt.fontSharedMaterial = otherNameMaterial;
                    }
                }
                else
                {
                    // Only the part before the first '#' is shown, while fullname keeps the full
                    // name with its tag.
                    nameTxt.text = name.Split('#')[0];
                    // The player's own row is matched ignoring case and takes the self material
                    // before any city check.
                    if (!string.IsNullOrEmpty(Game.instance.user.PlayerName) && name.ToLower() == Game.instance.user.PlayerName.value.ToLower())
                    {
                        nameTxt.fontSharedMaterial = selfNameMaterial;
                    }
                    else
                    {
                        // Members are matched on the lower-cased name, so stored member names must
                        // be lower case to match. Two matches would make SingleOrDefault throw.
                        CityMember member = Game.instance.user.City.members.SingleOrDefault(x => x.playername == name.ToLower());
                        if (member != null)
                        {
                            nameTxt.fontSharedMaterial = cityNameMaterial;
                        }
                        else
                        {
                            nameTxt.fontSharedMaterial = otherNameMaterial;
                        }
                    }
                }
                scoreTxt.text = Utils.abreviateNumber(score, 1);
            }
        }
    }
}
