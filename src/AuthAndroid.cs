using System;
using System.Collections.Generic;

namespace Bellanor
{
    public class AuthAndroid : Auth
    {
        string _authToken;
        Prime31.GPGPlayerInfo _playerInfo;

        public AuthAndroid() : base("googleplay", Flags.Linkable | Flags.Secure)
        {
        }

        protected override void AsyncInit()
        {
            AsyncInitDone(true);
        }

        public override void Shutdown()
        {
            SignOut();
        }

        protected override void SignInAsync(bool silent)
        {
            // When already signed in, player data is read at once and no auth events are hooked.
            if (Prime31.PlayGameServices.isSignedIn())
            {
                _playerInfo = Prime31.PlayGameServices.getLocalPlayerInfo();
                _authToken = Prime31.PlayGameServices.getAuthToken(null);

                authUser = _playerInfo.name;
                authId = _playerInfo.playerId;

                SignInAsyncDone(true, "signed : " + authId);
            }
            else
            {
                // Handlers are hooked before authentication starts and unhooked in both handlers,
                // so each attempt completes once.
                Prime31.GPGManager.authenticationSucceededEvent += OnGooglePlayServiceAuthenticationSucceeded;
                Prime31.GPGManager.authenticationFailedEvent += OnGooglePlayServiceAuthenticationFailed;

                if (silent)
                {
                    Prime31.PlayGameServices.attemptSilentAuthentication();
                }
                else
                {
                    Prime31.PlayGameServices.authenticate();
                }
            }
        }

        void OnGooglePlayServiceAuthenticationSucceeded(string param)
        {
            Prime31.GPGManager.authenticationSucceededEvent -= OnGooglePlayServiceAuthenticationSucceeded;
            Prime31.GPGManager.authenticationFailedEvent -= OnGooglePlayServiceAuthenticationFailed;

            // A success event is checked again against isSignedIn and treated as failure if no
            // session exists.
            if (Prime31.PlayGameServices.isSignedIn())
            {
                _playerInfo = Prime31.PlayGameServices.getLocalPlayerInfo();
                _authToken = Prime31.PlayGameServices.getAuthToken(null);

                authUser = _playerInfo.name;
                authId = _playerInfo.playerId;

                SignInAsyncDone(true, "signed : " + authId);
            }
            else
            {
                SignInAsyncDone(false, "cannot sign in");
            }
        }

        void OnGooglePlayServiceAuthenticationFailed(string error)
        {
            Prime31.GPGManager.authenticationSucceededEvent -= OnGooglePlayServiceAuthenticationSucceeded;
            Prime31.GPGManager.authenticationFailedEvent -= OnGooglePlayServiceAuthenticationFailed;

            SignInAsyncDone(false, "cannot sign: " + error);
        }

        public override void SignOut()
        {
            Prime31.PlayGameServices.signOut();

            _playerInfo = null;
            // Clearing the token and ids keeps IsLinked and GetCommandParams from reporting the
            // old account.
            _authToken = string.Empty;

            authUser = string.Empty;
            authId = string.Empty;

            signedIn = false;
        }

        public override void GetCommandParams(Dictionary<string, object> serverParams)
        {
            // The server gets the Google Play id, the token and the device id together.
            serverParams.Add("playerId", authId);
            serverParams.Add("authToken", _authToken);
            serverParams.Add("deviceId", AuthDeviceId.GetDeviceId());
        }

        public override bool IsLinked(User user)
        {
            if (signedIn)
            {
                // Linked only while signed in and when the user's Google Play id equals this id.
                return user.GooglePlayId == authId;
            }
            return false;
        }

        public override string GetDisplayName()
        {
            return "Google Play";
        }

        public override string GetDisplaySpriteName()
        {
            return "icon_googleplay";
        }

        public override string ToString()
        {
            // Without player info this returns an empty string, not the base name format.
            if (_playerInfo != null)
            {
                return string.Format("{0} {1}", _playerInfo.name, _playerInfo.playerId);
            }
            return string.Empty;
        }
    }
}
