using System;
using System.Collections.Generic;
using UnityEngine;

namespace Bellanor
{
    public abstract class Auth
    {
        /// <summary>
        /// Flags combine bitwise; each property below tests its own bit.
        /// </summary>
        [Flags]
        public enum Flags
        {
            None = 0,
            Linkable = 1 << 0,
            UnLinkable = 1 << 1,
            CannotSignout = 1 << 2,
            Secure = 1 << 3,
            Friends = 1 << 4,
        }

        public enum LinkResult
        {
            Linked,
            Success,
            Failed,
            Cancelled,

            NotSignIn,
            NoLinkable,
        }

        public enum UnlinkResult
        {
            Success,
            Error
        }

        public string name { get; private set; }
        public string authUser { get; protected set; }
        public string authId { get; protected set; }
        public string authEmail { get; protected set; }
        public string authLang { get; protected set; }
        public bool initialized { get; protected set; }
        public bool signedIn { get; protected set; }
        public bool linkable { get { return (flags & Flags.Linkable) == Flags.Linkable; } }
        public bool unlinkable { get { return (flags & Flags.UnLinkable) == Flags.UnLinkable; } }
        public bool secure { get { return (flags & Flags.Secure) == Flags.Secure; } }
        public bool friend { get { return (flags & Flags.Friends) == Flags.Friends; } }
        public bool cannotsignout { get { return (flags & Flags.CannotSignout) == Flags.CannotSignout; } }
        public Flags flags { get; protected set; }
        public string status { get; protected set; }

        /// <summary>
        /// Holds the callback of the one async operation in flight; null means idle.
        /// </summary>
        object _currentAsync;

        // status is dev user name or google play status for debug purpose

        protected abstract void AsyncInit();
        public abstract void Shutdown();

        protected abstract void SignInAsync(bool silent);
        public abstract void SignOut();

        public abstract void GetCommandParams(Dictionary<string, object> serverParams);

        public abstract bool IsLinked(User user);

        public abstract string GetDisplayName();

        public abstract string GetDisplaySpriteName();

        protected Auth(string name, Flags flags)
        {
            this.name = name;

            initialized = false;
            signedIn = false;
            this.flags = flags;

            authUser = string.Empty;
            authId = string.Empty;
            authEmail = string.Empty;
            authLang = string.Empty;
        }

        public bool OperationInProgress()
        {
            return _currentAsync != null;
        }

        void BeginAsync<T>(T callback)
            where T : class
        {
            // Only one Init or SignIn may run at a time; a second call before completion fails
            // this assert.
            Debug.Assert(_currentAsync == null, "async call already in progress");
            _currentAsync = callback;
        }

        T EndAsync<T>()
            where T : class
        {
            Debug.Assert(_currentAsync != null, "no async call in progress");
            // The slot is cleared before the callback runs, so the callback may start a new
            // operation.
            var temp = _currentAsync;
            _currentAsync = null;
            return (T)temp;
        }

        /// <summary>
        /// Subclasses must call AsyncInitDone exactly once, or the stored callback never runs and
        /// later calls assert.
        /// </summary>
        public void Init(Action callback)
        {
            BeginAsync(callback);
            AsyncInit();
        }

        protected void AsyncInitDone(bool initialized)
        {
            this.initialized = initialized;
            EndAsync<Action>().Invoke();
        }

        /// <summary>
        /// Subclasses must call SignInAsyncDone exactly once per SignIn.
        /// </summary>
        public void SignIn(bool silent, Action callback)
        {
            BeginAsync(callback);
            SignInAsync(silent);
        }

        protected void SignInAsyncDone(bool signedIn, string status)
        {
            this.signedIn = signedIn;
            this.status = status;
            EndAsync<Action>().Invoke();
        }

        public virtual void OnLogin(bool result)
        {

        }

        public virtual void OnLink(bool result)
        {

        }

        public void AsyncUnLink(User user, Action<LinkResult> callback)
        {

        }

        public virtual void InviteFriend()
        {

        }

        public override string ToString()
        {
            return string.Format("{0} {1}", name, authUser);
        }
    }
}
