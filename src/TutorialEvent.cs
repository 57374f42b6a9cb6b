/*
 * One tutorial step as serialized data: the text token or highlight target, the info type that
 * decides grouping, and a parameter string. ParseParams turns that string into alpha, animation
 * name, highlight flag and free gem count, and also prepares the wrapped display text.
 * Tutorial.BuildInfosData calls ParseParams on every event before grouping the events into
 * bubbles.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace Bellanor
{
    [Serializable]
    public class TutorialEvent
    {
        /// <summary>
        /// a dialogue if tutorialtype = talk or any other token that can be translated in xml
        /// empty if talktype=popup
        /// </summary>
        public string eventName = string.Empty;
        /// <summary>
        /// Events of type Highlight are not placed in any bubble; their eventName is copied onto
        /// the events before them.
        /// </summary>
        public eTutorialInfoType tutorialType;

        /// <summary>
        /// Set by Tutorial.BuildInfosData to the eventName of a later Highlight event.
        /// </summary>
        public string highLight
        {
            get;
            set;
        }
        /// <summary>
        /// other params, that begin with "?"
        /// syntax: key(=value(;next key(=value))) example: a=0.8;text=popupText;gems=15
        /// available params: a, anim, text, highlight, giveGems
        /// </summary>
        public string additionalParams = string.Empty;
        /// <summary>
        /// When a parameter is missing, these defaults hold: no free gems, alpha 0.8 and animation
        /// "animation".
        /// </summary>
        private int _freeGems;
        private float _alpha = 0.8f;
        private string _customText;
        private string _formattedText;
        public bool showHighlight = true;

        private string _animName = "animation";

        public float GetAlpha()
        {
            return _alpha;
        }

        public string GetAnimation()
        {
            return _animName;
        }

        public int GetGiveFreeGems()
        {
            return _freeGems;
        }

        public string GetFormattedText()
        {
            return _formattedText;
        }

        /// <summary>
        /// Empty or null text is stored unchanged; other text is wrapped at 25 characters per line.
        /// ParseParams formats only while _formattedText is null, so non-empty custom text set
        /// beforehand replaces the localized eventName text.
        /// </summary>
        public void SetCustomText(string s)
        {
            _customText = s;
            if (string.IsNullOrEmpty(_customText))
            {
                _formattedText = _customText;
            }
            else
            {
                _formattedText = Utils.ToMultiLineString(_customText, 25, false);
            }
        }

        public string GetCustomText()
        {
            return _customText;
        }

        public void ParseParams()
        {
            // format the event text
            if (_formattedText == null)
            {
                _formattedText = Utils.ToMultiLineString(Game.instance.text.GetText(eventName, true), 25, false);
            }

            if (String.IsNullOrEmpty(additionalParams))
            {
                return;
            }

            // Each ';' entry is split at '='. For example, "a=0.5;giveGems=15" sets alpha to 0.5
            // and gems to 15. Unknown keys are ignored, and a failed TryParse writes 0 or false
            // into the field.
            string[] allParams = additionalParams.Split(new char[] { ';' });
            foreach (string p in allParams)
            {
                string[] pair = p.Split(new char[] { '=' });
                if (pair[0] == "a")
                {
                    // The invariant culture makes "0.8" parse the same under any device locale.
                    float.TryParse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture, out _alpha);
                }
                else if (pair[0] == "anim")
                {
                    _animName = pair[1];
                }
                else if (pair[0] == "highlight")
                {
                    Boolean.TryParse(pair[1], out showHighlight);
                }
                else if (pair[0] == "giveGems")
                {
                    int.TryParse(pair[1], out _freeGems);
                }
            }
        }
    }
}
