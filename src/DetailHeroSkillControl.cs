/*
 * Draws one hero power card from a HeroSkillInfo set as data: a description filled with the
 * modifier value, an icon, a condition label, a Roman-numeral level, and a locked look when the
 * hero's level is below the requirement. OnUpdateUI does all the work, and the hero and p
 * properties cast data again on each access.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class DetailHeroSkillControl : SelectableObjectControl
    {
        public ImageLoader image;
        public Image panel;
        public TextMeshProControl skill;
        public TextMeshProControl skillDescription;
        public TextMeshProControl skillLevel;
        public TextMeshProControl description;
        public TextMeshProUGUI unlockLevel;
        public Material grayMat;
        public Material lightMat;

        public Material desaturate;
        /// <summary>
        /// Private copy of desaturate, made on the first update with contrast 0.5 and used only for
        /// locked icons, so the shared material is left untouched.
        /// </summary>
        private Material _powersDesaturate;

        private Customer hero
        {
            // Casts data on every access; any non-null data that is not a HeroSkillInfo throws
            // here.
            get
            {
                if (data != null)
                {
                    HeroSkillInfo info = (HeroSkillInfo)data;
                    return info.hero;
                }
                return null;
            }
        }

        private Customer.PowerInfo p
        {
            get
            {
                if (data != null)
                {
                    HeroSkillInfo info = (HeroSkillInfo)data;
                    return info.powerInfo;
                }
                return null;
            }
        }
        
        /// <summary>
        /// Clears data and the reference to the material copy.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            data = null;
            _powersDesaturate = null;
        }

        protected override void OnUpdateUI()
        {
            if (data != null)
            {
                if (_powersDesaturate == null)
                {
                    _powersDesaturate = Object.Instantiate(desaturate) as Material;
                    _powersDesaturate.SetFloat("_Contrast", 0.5f);
                }

                string powerDescription = Game.instance.text.GetPowerDescription(p.power);
                // If the description contains "%", the modifier is shown as a whole absolute
                // percent: -0.15 gives "15". Otherwise it is shown as is: 0.15 gives "0.15".
                bool isPerc = Utils.FastIndexOf(powerDescription, "%") >= 0;
                description.text = string.Format(powerDescription, isPerc ? Mathf.Abs(Mathf.RoundToInt((float)p.power.modifierValue*100)).ToString() : p.power.modifierValue.ToString());

                //Last digit on IDs are used to identify skill levels
                string lastDigit = p.power.uid.Substring(p.power.uid.Length - 1);
                int levelNumber = 0;
                // The uid must be non-empty. With a digit at the end, the icon uses the level-one
                // uid, so "abc3" loads "abc1" and shows level 3. Without one, levelNumber stays 0,
                // the full uid is used, and the card counts as unique unless its condition is
                // leader.
                bool success = int.TryParse(lastDigit, out levelNumber);
                image.LoadAsync(success ? p.power.uid.Substring(0, p.power.uid.Length - 1) + "1" : p.power.uid);

                if (p.power.condition == "leader")
                {
                    skillDescription.text = Game.instance.text.GetText("power_condition_leader");
                    skillDescription.SetMaterial("leader");
                }
                else if (!success)
                {
                    skillDescription.text = Game.instance.text.GetText("power_condition_unique");
                    skillDescription.SetMaterial("unique");
                }
                else
                {
                    skillDescription.text = string.Empty;
                }

                skill.text = Game.instance.text.GetPowerName(p.power);
                skillLevel.text = Utils.FormatToRoman(levelNumber);

                // Unlocked when levelReq is at or below the hero's level; otherwise every element
                // switches to the disabled look and shows the required level.
                if (p.levelReq <= hero.Level)
                {
                    unlockLevel.text = string.Empty;
                    skill.SetMaterial("normal");
                    skillLevel.SetMaterial("normal");
                    description.SetMaterial("normal");
                    image.SetMaterial(null);
                    panel.material = lightMat;
                }
                else
                {
                    // The glow is set to fully transparent on the private copy each time a locked
                    // card is drawn.
                    _powersDesaturate.SetColor("_GlowColor", new Color(0, 0, 0, 0));
                    unlockLevel.text = string.Format("{0}{1}", Game.instance.text.GetText("skill_unlock_level"), p.levelReq.ToString());
                    skill.SetMaterial("disabled");
                    skillLevel.SetMaterial("disabled");
                    description.SetMaterial("disabled");
                    image.SetMaterial(_powersDesaturate);
                    panel.material = grayMat;
                }
            }
        }

        /// <summary>
        /// Data object pairing a power with its hero, read back by the hero and p properties.
        /// </summary>
        public class HeroSkillInfo
        {
            public Customer.PowerInfo powerInfo;
            public Customer hero;
            public HeroSkillInfo(Customer.PowerInfo pi, Customer h)
            {
                this.powerInfo = pi;
                this.hero = h;
            }
        }
    }
}
