/*
 * Renders one card in the neighbours list. It shows either a city member with level, gold,
 * investor grade, online status, mayor crown and a spawned shopkeeper head, or an invite prompt
 * when its CardInfo has no member. The data setter moves the change subscription to the new
 * member. Initialize and Shutdown add and remove handlers for the city's member list and for
 * mouse-downs outside the UI. Clicking the card selects it, and a mouse-down off the UI clears the
 * selection.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Spine.Unity;

namespace Bellanor
{
    public class NeighbourCardControl : CardControl
    {
        /// <summary>
        /// Boxed into data. A null cityMember with non-null data draws the empty invite slot.
        /// </summary>
        public struct CardInfo
        {
            public CityMember cityMember;
            public int slotIndex;

            public CardInfo(CityMember cityMember, int slotIndex = 0)
            {
                this.cityMember = cityMember;
                this.slotIndex = slotIndex;
            }
        }

        public RectTransform mayorCrown;
        public TextMeshProUGUI playerName;
        public TextMeshProUGUI playerLevel;
        public TextMeshProUGUI playerRating;
        public TextMeshProUGUI playerGold;
        public RectTransform headRoot;
        public Image statusImage;
        public Sprite onlineSprite;
        public Sprite offlineSprite;

        public Image background;

        public Sprite cardNormalUp;
        public Sprite cardNormalDown;
        /// <summary>
        /// Pressed-state sprites for each card type are built once in Awake and given to the
        /// selection button according to the member's role.
        /// </summary>
        private SpriteState cardNormalSS;

        public Sprite cardPlayerUp;
        public Sprite cardPlayerDown;
        private SpriteState cardPlayerSS;

        public Sprite cardMayorUp;
        public Sprite cardMayorDown;
        private SpriteState cardMayorSS;

        public RectTransform cityMemberContent;
        public RectTransform emptyContent;
        public TextMeshProUGUI emptyCallToActionText;
        public TextMeshProUGUI emptyExtraInfoText;



        public override object data
        {
            get
            {
                return base.data;
            }

            set
            {
                // cityMember reads the current data, so the old member is unsubscribed before
                // base.data changes, and then the new one is subscribed.
                if (this.cityMember != null)
                {
                    this.cityMember.callbackContext.onChanges -= OnCityMemberChange;
                }

                base.data = value;

                if (this.cityMember != null)
                {
                    this.cityMember.callbackContext.onChanges += OnCityMemberChange;
                }
            }
        }

        protected override void Start()
        {
            base.Start();
            this.selectionButton.onClick.AddListener(OnSelection);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            this.selectionButton.onClick.RemoveListener(OnSelection);
        }

        protected override void Awake()
        {
            base.Awake();
            this.cardNormalSS = new SpriteState();
            this.cardNormalSS.pressedSprite = this.cardNormalDown;

            this.cardMayorSS = new SpriteState();
            this.cardMayorSS.pressedSprite = this.cardMayorDown;

            this.cardPlayerSS = new SpriteState();
            this.cardPlayerSS.pressedSprite = this.cardPlayerDown;
        }

        protected override void Initialize()
        {
            base.Initialize();
            Game.instance.user.City.members.onChange += OnCityMembersChange;
            Game.instance.user.City.members.onChildChange += OnCityMembersChange;
            Game.instance.inputManager.onMouseDownNotOverUi += OnUnselection;
        }

        protected override void Shutdown()
        {
            base.Shutdown();
            Utils.DestroyChildren(this.headRoot);
            Game.instance.user.City.members.onChange -= OnCityMembersChange;
            Game.instance.user.City.members.onChildChange -= OnCityMembersChange;
            Game.instance.inputManager.onMouseDownNotOverUi -= OnUnselection;
            // Going through the setter removes the member subscription.
            this.data = null;
        }

        private void OnCityMembersChange(object sender, CallbackArg e)
        {
            this.UpdateUI();
        }

        private void OnCityMemberChange(object sender, CallbackArgs e)
        {
            this.UpdateUI();
        }

        private CityMember cityMember
        {
            get
            {
                if (this.data != null)
                {
                    // Unboxes data as CardInfo; any other non-null value would throw here.
                    return ((CardInfo)this.data).cityMember;
                }
                return null;
            }
        }

        private City city
        {
            get
            {
                // Non-null only while data is set, and then it is the user's own city, so
                // OnUpdateUI draws nothing while data is null.
                if (this.data != null)
                {
                    return Game.instance.user.City;
                }

                return null;
            }
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            base.OnPointerDown(eventData);

            if (IsoCamera.currentIsoCam != null)
            {
                // Pressing a card locks the current iso camera, if there is one.
                IsoCamera.currentIsoCam.cameraMode = IsoCamera.CameraMode.Locked;
            }
        }

        protected override void OnUpdateUI()
        {
            if (this.city != null)
            {
                var cityMayorId = this.city.mayorId;

                if (this.cityMember != null)
                {
                    this.cityMemberContent.gameObject.SetActive(true);
                    this.emptyContent.gameObject.SetActive(false);

                    this.background.color = Color.white;

                    // The user's own card reads live values from the user object rather than from
                    // the member record.
                    if (Game.instance.user.Id == this.cityMember.id)
                    {
                        this.playerLevel.text = Game.instance.user.Level.value.ToString();
                        this.playerGold.text = Utils.abreviateNumber((long)Game.instance.user.AchievementStats.gold, 0);
                        this.playerName.text = Game.instance.user.Name;
                    }
                    else
                    {
                        this.playerLevel.text = this.cityMember.currentLevel.ToString();
                        this.playerGold.text = Utils.abreviateNumber((long)this.cityMember.currentAchievementStats.gold, 0);
                        this.playerName.text = this.cityMember.name;
                    }

                    // The crown and the mayor background both depend on the mayor id. If the user
                    // is also the mayor, mayor styling wins over player styling.
                    this.mayorCrown.gameObject.SetActive(this.cityMember.id == cityMayorId);

                    // Update back ground + selection button state
                    if (this.cityMember.id == cityMayorId)
                    {
                        this.selectionButton.spriteState = this.cardMayorSS;
                        this.background.sprite = this.cardMayorUp;
                    }
                    else if (Game.instance.user.Id == this.cityMember.id)
                    {
                        this.selectionButton.spriteState = this.cardPlayerSS;
                        this.background.sprite = this.cardPlayerUp;
                    }
                    else
                    {
                        this.selectionButton.spriteState = this.cardNormalSS;
                        this.background.sprite = this.cardNormalUp;
                    }

                    // Compares the member's share of city investment with an equal share. With 4
                    // members the threshold is 0.25, so holding 50% of total investments gives 0.5
                    // / 0.25 = 2, which is grade A.
                    float ratioThroshold = 1.0f / this.city.members.Count;
                    float investorRatio = (long)this.cityMember.currentAchievementStats.investor / (float)this.city.totalInvestments;
                    float investorRatioVsThreshold = investorRatio / ratioThroshold;

                    this.UpdateInvestorText(investorRatioVsThreshold);

                    // Status test
                    var signInTime = System.DateTime.MinValue;
                    if (!string.IsNullOrEmpty(this.cityMember.signin))
                        signInTime = System.Convert.ToDateTime(this.cityMember.signin);

                    var signOutTime = System.DateTime.MinValue;
                    if (!string.IsNullOrEmpty(this.cityMember.signout))
                        signOutTime = System.Convert.ToDateTime(this.cityMember.signout);

                    // Online means the last sign-in is later than the last sign-out. Missing
                    // strings count as DateTime.MinValue, so a member with only a sign-in shows
                    // online, and one with neither shows offline.
                    this.statusImage.sprite = signInTime > signOutTime ? onlineSprite : offlineSprite;

                    //Shopkeeper
                    if (this.headRoot.childCount == 0)
                    {
                        this.SpawnShopkeeper();
                    }
                    else
                    {
                        // An existing head is respawned when the member has no current shopkeeper
                        // or the gender differs, since each gender has its own prefab. Otherwise
                        // its parts are updated in place. If no SkeletonAnimation is found, the
                        // head is left alone.
                        var anim = this.headRoot.GetComponentInChildren<SkeletonAnimation>();
                        if (anim != null)
                        {
                            var cont = anim.GetComponent<ShopkeeperPartsContainer>();
                            if (this.cityMember.currentShopkeeper == null)
                            {
                                this.SpawnShopkeeper();
                            }
                            else if (cont.shopKeeper != null && cont.shopKeeper.gender != this.cityMember.currentShopkeeper.gender)
                            {
                                this.SpawnShopkeeper();
                            }
                            else
                            {
                                cont.shopKeeper = this.cityMember.currentShopkeeper;
                                cont.UpdateShopkeeperParts();
                            }
                        }
                    }
                }
                else
                {
                    // Empty slots use normal styling and show the invite prompt.
                    this.cityMemberContent.gameObject.SetActive(false);
                    this.emptyContent.gameObject.SetActive(true);

                    this.selectionButton.spriteState = this.cardNormalSS;
                    this.background.sprite = this.cardNormalUp;

                    this.emptyCallToActionText.text = Game.instance.text.GetText("call_to_action_invite", true);
                    this.emptyExtraInfoText.text = "";
                }
            }
        }

        private void SpawnShopkeeper()
        {
            // Clears the old head first and creates a blank shopkeeper if the member has none. The
            // prefab is then chosen by currentShopkeeper.gender: "m" loads the male prefab, and
            // any other value loads the female one.
            Utils.DestroyChildren(this.headRoot);

            if (this.cityMember.shopkeeper == null)
            {
                this.cityMember.shopkeeper = new Shopkeeper();
            }

            var genderFolder = (string)this.cityMember.currentShopkeeper.gender == "m" ? "male" : "female";
            var go = Game.instance.assets.CloneGameObject<SkeletonAnimation>("shop_keeper_" + genderFolder + "_front");
            var cont = go.GetComponent<ShopkeeperPartsContainer>();
            cont.shopKeeper = this.cityMember.currentShopkeeper;
            // worldPositionStays is false, so the head keeps its local layout under the head root.
            go.transform.SetParent(this.headRoot, false);
        }

        private void OnSelection()
        {
            this.selected = true;
            Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen);
        }

        private void OnUnselection()
        {
            if (this.selected)
            {
                this.selected = false;
            }
        }

        /// <summary>
        /// Checks thresholds from the largest down, so the first match wins. 30 and 15 both give
        /// SSS in different colours, then SS from 10, S from 5, A from 1, B from 0.75, C from 0.25,
        /// D from 0.01, and E below that.
        /// </summary>
        private void UpdateInvestorText(float investorRatio)
        {
            if (investorRatio >= 30f)
            {
                this.playerRating.text = "<#ff00a1>SSS</color>"; //magenta
            }
            else if (investorRatio >= 15f)
            {
                this.playerRating.text = "<#00ffde>SSS</color>"; //turquoise
            }
            else if (investorRatio >= 10f)
            {
                this.playerRating.text = "<#79fffa>SS</color>"; //aqua
            }
            else if (investorRatio >= 5f)
            {
                this.playerRating.text = "<#c0f7ff>S</color>"; //light blue
            }
            else if (investorRatio >= 1f)
            {
                this.playerRating.text = "<#0acd00>A</color>"; // GREEN 
            }
            else if (investorRatio >= 0.75f)
            {
                this.playerRating.text = "<#ffe400>B</color>"; // YELLOW 
            }
            else if (investorRatio >= 0.25f)
            {
                this.playerRating.text = "<#ff7e00>C</color>"; // ORANGE 
            }
            else if (investorRatio >= 0.01f)
            {
                this.playerRating.text = "<#ff3600>D</color>"; // RED 
            }
            else
            {
                this.playerRating.text = "<#c30900>E</color>"; // FIRE ENGINE RED 
            }
        }
    }
}
