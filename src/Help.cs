/*
 * MonoBehaviour that connects the game to the Helpshift support SDK. Start installs the SDK and
 * publishes the instance. The onShow…Click methods attach the current user's id before opening
 * FAQs or a conversation, and updateMetaData sends the level, gems and player name. The other
 * string-parameter handlers only log their input or ignore it. The class also keeps at most one
 * HelpControl dialog open, clearing its reference when that dialog's close callback fires.
 */
using UnityEngine;
using Bellanor;
using System.Collections.Generic;
using Helpshift;
using HSMiniJSON;
using System.Collections.Generic;

public class Help : MonoBehaviour
{
    public static Help instance { get; private set; }

	public HelpControl HelpControlPrefabs;
	
	HelpControl _HelpControlDialog;
	
	public void ShowHelpControlDialog()
	{
		// The reference is cleared only in OnCloseHelpControlDialog, so repeated calls while a
		// dialog is open do nothing.
		if(_HelpControlDialog == null)
		{
			_HelpControlDialog = HelpControl.ShowDialog(HelpControlPrefabs, OnCloseHelpControlDialog);
		}
	}
	
	public void CloseHelpControlDialog()
	{
		if(_HelpControlDialog != null)
		{
			// The reference is not cleared here; that happens when the dialog's close callback
			// runs.
			_HelpControlDialog.CloseDialog();
		}
	}
	
	void OnCloseHelpControlDialog(HelpControl helpControl)
	{
		_HelpControlDialog = null;
	}
	
	private HelpshiftSdk _support;
	
	public void updateMetaData(string nothing)
	{
		// Any exception, such as a null Game.instance or a call before Start has set _support, is
		// swallowed and no metadata is sent.
		try
		{
			UnityEngine.Debug.Log("Update metadata ************************************************************");
			Dictionary<string,object> metaData = new Dictionary<string,object>();
			
			if(Game.instance.user != null)
			{
				metaData.Add("user-level",""+Game.instance.user.Level.value);	
				metaData.Add("user-gems", ""+Game.instance.user.Gems.value);	
				// PlayerName is sent only when it is non-empty; level and gems are always sent, as
				// strings.
				if(!string.IsNullOrEmpty((string)Game.instance.user.PlayerName))		
					metaData.Add("PlayerName", ""+Game.instance.user.PlayerName.value);	
			}	
			
			_support.updateMetaData(metaData);
		}
		catch
		{}
	}

	public void helpshiftSessionBegan (string message){
		UnityEngine.Debug.Log("Session Began ************************************************************");
	}
	
	public void helpshiftSessionEnded (string message){
		UnityEngine.Debug.Log("Session ended ************************************************************");
	}

	public void alertToRateAppAction (string result){
		UnityEngine.Debug.Log("User action on alert :"+result);
	}
	
	public void didReceiveNotificationCount(string count) {
		UnityEngine.Debug.Log("Notification async count : "+count);
	}
	
	public void didReceiveInAppNotificationCount(string count) {
		UnityEngine.Debug.Log("In-app Notification count : "+count);
	}
	
	public void newConversationStarted(string message) {
	}

	public void userRepliedToConversation(string newMessage) {
	}
	
	public void userCompletedCustomerSatisfactionSurvey(string json) {
		Dictionary<string,object> csatData = (Dictionary<string,object>)HSMiniJSON.Json.Deserialize(json);
		UnityEngine.Debug.Log("Customer satisfaction information : "+csatData);
	}
	
	void Start()
	{
		_support = HelpshiftSdk.getInstance();
		_support.install();
        // instance is assigned only after the SDK is installed, so Help.instance stays null until
        // this Start has run.
        instance = this;
	}
	
	public void onShowFAQsClick(string currentLanguage)
	{
		// The identifier is set again on each open, so the support session carries the current
		// user's id whenever one is known.
		if(Game.instance != null && Game.instance.user != null && Game.instance.user.Id != null)
		{			
			_support.setUserIdentifier( Game.instance.user.Id );
		}
		
		_support.showFAQs();
	}

	public void onShowConversationClick()
	{
		if(Game.instance != null && Game.instance.user != null && Game.instance.user.Id != null)
		{			
			_support.setUserIdentifier( Game.instance.user.Id );
		}
		
		_support.showConversation ();
	}
	
	public void onShowReviewReminderClick()
	{
		_support.showAlertToRateAppWithURL("market://details?id=com.example.shopheroes");
	}
}
