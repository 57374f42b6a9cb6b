/*
 * Fills a stats panel for the current user's shopkeeper with localized titles and values from the
 * user's achievement stats, city votes and appeal modifier. Start fills it only in User mode; in
 * other modes the labels are left as they are.
 */
using TMPro;
using Random=UnityEngine.Random;
using JsonFx.Json;
using Facebook;
using FB = Facebook.Unity.FB;
using Facebook.Unity;
using UnityEngine.UI;

namespace Bellanor
{
  public class DetailShopkeeperInfoControl : Control
  {
    public TextMeshProUGUI lastActiveTitle;
    public TextMeshProUGUI lastActive;
    public TextMeshProUGUI networthTitle;
    public TextMeshProUGUI networth;
    public TextMeshProUGUI cityInvestmentTitle;
    public TextMeshProUGUI cityInvestment;
    public TextMeshProUGUI blueprintTitle;
    public TextMeshProUGUI blueprint;
    public TextMeshProUGUI itemSoldTitle;
    public TextMeshProUGUI itemSold;
    public TextMeshProUGUI itemCraftedTitle;
    public TextMeshProUGUI itemCrafted;
    public TextMeshProUGUI appealScoreTitle;
    public TextMeshProUGUI appealScore;
    public TextMeshProUGUI voteTitle;
    public TextMeshProUGUI vote;
    public DetailShopkeeperControl skControl;

    protected override void Start()
    {
      base.Start();

      if(skControl.mode == DetailShopkeeperControl.Mode.User)
      {
        UpdateUI();
      }
    }

    /// <summary>
    /// Titles come from text keys. Last active always shows the "online" text, since the panel
    /// shows the user themself. Most values are shortened through abreviateNumber.
    /// </summary>
    void UpdateUI()
    {  
      lastActiveTitle.text = Game.instance.text.GetText("last_active_title");
      networthTitle.text = Game.instance.text.GetText("networth_title");
      cityInvestmentTitle.text = Game.instance.text.GetText("city_investments_title");
      blueprintTitle.text = Game.instance.text.GetText("blueprints_title");
      itemSoldTitle.text = Game.instance.text.GetText("items_sold_title");
      itemCraftedTitle.text = Game.instance.text.GetText("items_crafted_title");
      appealScoreTitle.text = Game.instance.text.GetText("appeal_score_title");
      voteTitle.text = Game.instance.text.GetText("vote_title");

      User user = Game.instance.user;

      lastActive.text = Game.instance.text.GetText("online");
      networth.text = Utils.abreviateNumber(user.AchievementStats.gold);
      cityInvestment.text = Utils.abreviateNumber(user.AchievementStats.investor);
      // The blueprint count is the sum of seven category counters, for example 3 blades plus 2
      // sticks and zero elsewhere gives 5, and it is formatted in full rather than abbreviated.
      blueprint.text = Utils.FormatNumber(user.AchievementStats.blades
                                                   + user.AchievementStats.sticks
                                                   + user.AchievementStats.range
                                                   + user.AchievementStats.tank
                                                   + user.AchievementStats.spell
                                                   + user.AchievementStats.rogue
                                                   + user.AchievementStats.royals);
      itemSold.text = Utils.abreviateNumber(user.AchievementStats.trader);
      itemCrafted.text = Utils.abreviateNumber(user.AchievementStats.factory);

      // Counts the votes for the user's own id in the user's city.
      vote.text = Utils.FormatNumber(Game.instance.user.City.VoteCount(user.Id));
      appealScore.text = Utils.abreviateNumber(Game.instance.user.Modifier.value["appeal_score"]);
    }
  }
}
