using System;
using System.Collections.Generic;

namespace Bellanor
{
    public class AuthDev : Auth
    {
        private string _authPassword;
        public const string COOKIE_KEY_DEV_USER = "loginTypeDevUser";
        public const string COOKIE_KEY_DEV_PASSWORD = "loginTypeDevPassword";

        public AuthDev() : base("dev", Flags.None)
        {

        }

        protected override void AsyncInit()
        {
            AsyncInitDone(true);
        }

        public override void Shutdown()
        {

        }

        protected override void SignInAsync(bool silent)
        {
            // Missing cookies read as empty strings, and either empty value makes sign-in fail.
            string username = Game.instance.gameCookie.GetString(COOKIE_KEY_DEV_USER, string.Empty);
            string password = Game.instance.gameCookie.GetString(COOKIE_KEY_DEV_PASSWORD, string.Empty);

            if ( string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password) )
            {
                SignInAsyncDone(false, "signedin failed, cannot load user and pw");
            }
            else
            {
                authUser = username;
                _authPassword = password;
                SignInAsyncDone(true, "sigedin success: " + username);
            }
        }

        public override void SignOut()
        {
            authUser = string.Empty;
            // Sign out clears the user name and password, so IsLinked turns false.
            _authPassword = null;
            signedIn = false;
        }

        public override void GetCommandParams(Dictionary<string, object> serverParams)
        {
            serverParams.Add("username", authUser);
            serverParams.Add("password", _authPassword);
        }

        public override bool IsLinked(User user)
        {
            if (signedIn)
            {
                // Dev accounts match by user name and only while signed in.
                return user.Name == authUser;
            }
            return false;
        }

        public override string GetDisplayName()
        {
            return "Dev";
        }

        public override string GetDisplaySpriteName()
        {
            return "ViewTopPanelButtonCheat";
        }

        public override string ToString()
        {
            return authUser;
        }
    }
}
