using System;
using System.Collections.Generic;

namespace Bellanor
{
    public class AuthDeviceId : Auth
    {
        public AuthDeviceId() : base("device", Flags.Linkable | Flags.UnLinkable)
        {
        }

        public static string GetDeviceId()
        {
            // The id is the build target name, an underscore, and Unity's device unique
            // identifier.
            return string.Format("{0}_{1}", LoadingUtils.GetTarget(UnityEngine.Application.platform).ToString(), UnityEngine.SystemInfo.deviceUniqueIdentifier); 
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
            // Sign-in always succeeds and sets the device id; SignOut leaves it set.
            authId = GetDeviceId();
            SignInAsyncDone(true, "signed : " + authId);
        }

        public override void SignOut()
        {
        }

        public override void GetCommandParams(Dictionary<string, object> serverParams)
        {
            serverParams.Add("deviceId", authId);
        }

        public override bool IsLinked(User user)
        {
            // Unlike the other providers this does not check signedIn, so it compares whatever
            // authId holds.
            return user.DeviceId == authId;
        }

        public override string GetDisplayName()
        {
            return Game.instance.text.GetText("device");
        }

        public override string GetDisplaySpriteName()
        {
            return "icon_device";
        }

        public override string ToString()
        {
            return authId;
        }
    }
}
