/*
 * Tracks the security level of one session by keeping the last login operation that succeeded and
 * running new ones through MessageBasedSecurityLoginOperation. LogIn, ReLogin and LogOut each
 * store one pair of caller callbacks. SetSecurityLevel then records the operation as pending and
 * starts it. On success the pending operation becomes the last one, the caller is told, and
 * SecurityLevelChanged is raised. Every entry point does nothing unless the session is not
 * disposed, is connected, and has a SID document that supports security; on disposal the state
 * falls back to a logout operation and all callbacks and subscribers are dropped.
 */
using System;
using System.Collections.Generic;
using Obtanix.DataAccess;
using Obtanix.DataAccess.Security;

namespace Obtanix.Servlink
{
    public class MessageBasedSecurity : ISecurity
    {
        readonly ISession _session;

        /// <summary>
        /// Set in SetSecurityLevel and promoted to _lastLoginOperation only when its login
        /// succeeds, so a failed attempt leaves the current level untouched.
        /// </summary>
        MessageBasedSecurityLoginOperation _pendingLoginOperation;
        MessageBasedSecurityLoginOperation _lastLoginOperation;

        /// <summary>
        /// Only one callback pair is held, so a request made while another is in flight replaces
        /// the earlier caller's callbacks.
        /// </summary>
        Action _loginOutSucceeded;
        Action<string> _loginOutFailed;

        public MessageBasedSecurity (ISession session)
        {
            _session = session;
            _session.Disposed += SessionDisposed;
            // Starts at level 0, so AuthorizedAt(1) and IsLoggedInWithCredentials stay false until
            // a login succeeds.
            _lastLoginOperation = MessageBasedSecurityLoginOperation.CreateLogoutOperation (_session);
        }

        #region ISecurity Members

        public event Action<ISecurity> SecurityLevelChanged;

        public event Action<ISecurity, bool> SecurityInitialized
        {
            // No handler is stored: security counts as initialized from the start, so each
            // subscriber is called at once with true and removal has nothing to undo.
            add { value (this, true); }
            remove { }
        }

        public object LastLoginCredentials
        {
            get { return _lastLoginOperation.Credentials; }
        }

        public bool AuthorizedAt (int level)
        {
            // Example: after a successful login at level 2, AuthorizedAt(1) and AuthorizedAt(2)
            // are true and AuthorizedAt(3) is false.
            return _lastLoginOperation.Credentials.Level >= level;
        }

        public bool RequiresCredentials
        {
            get { return true; }
        }

        public bool IsLoggedInWithCredentials
        {
            get { return AuthorizedAt (1); }
        }

        public bool IsInitialized
        {
            get { return true; }
        }

        public bool IsValidCredentials (object securityCredentials)
        {
            if (!(securityCredentials is SecurityCredentials))
                return false;

            var credentials = (SecurityCredentials)securityCredentials;

            // Credentials are valid only when their level number appears among the levels of the
            // session's SID document; the password is not checked here.
            foreach (var level in _session.SidDocument.SecurityDescriptor.SecurityLevels)
                if (level.Number == credentials.Level)
                    return true;

            return false;
        }

        public bool ReadyForLogIn
        {
            get { return OkayToSetSecurityLevel; }
        }

        public void ReLogin (Action loginSucceeded, Action<string> loginFailed)
        {
            if (!OkayToSetSecurityLevel)
                return;

            _loginOutSucceeded = loginSucceeded;
            _loginOutFailed =loginFailed;

            // Resends the credentials of the last successful operation, which is level 0 if no
            // login has succeeded or the session was reset.
            SetSecurityLevel (_lastLoginOperation);
        }

        public void LogIn (ISecurityLoginOperation loginOperation, Action loginSucceeded, Action<string> loginFailed)
        {
            if (!OkayToSetSecurityLevel)
                return;

            _loginOutSucceeded = loginSucceeded;
            _loginOutFailed = loginFailed;

            // The operation must be a MessageBasedSecurityLoginOperation; the cast throws for any
            // other ISecurityLoginOperation.
            SetSecurityLevel ((MessageBasedSecurityLoginOperation) loginOperation);
        }

        public void LogIn (IDictionary<DeviceIdAndSidSpecification, object> credentialsDictionary, Action loginSucceeded, Action<string> loginFailed)
        {
            if ((credentialsDictionary == null) || !OkayToSetSecurityLevel)
                return;

            _loginOutSucceeded = loginSucceeded;
            _loginOutFailed = loginFailed;

            // Credentials are looked up by the pair of the session's device id and SID
            // specification, and both failure branches below call the failure callback
            // synchronously.
            var deviceAndSidSpecification = new DeviceIdAndSidSpecification (_session.DeviceId, _session.SidDocument.Specification);

            if (!credentialsDictionary.ContainsKey (deviceAndSidSpecification))
                SignalLogInOutFailed ("No credentials for session's SID Specification");

            else if (!IsValidCredentials (credentialsDictionary [deviceAndSidSpecification]))
                SignalLogInOutFailed ("Credentials specified are invalid.");

            else
                SetSecurityLevel (new MessageBasedSecurityLoginOperation (_session, credentialsDictionary [deviceAndSidSpecification] as SecurityCredentials));
        }

        public void LogOut (Action logoutSucceeded, Action<string> logoutFailed)
        {
            // A logout is sent only when the current level is at least 1; otherwise neither
            // callback fires.
            if ((OkayToSetSecurityLevel == true) && (IsLoggedInWithCredentials == true))
            {
                _loginOutSucceeded = logoutSucceeded;
                _loginOutFailed = logoutFailed;

                SetSecurityLevel (MessageBasedSecurityLoginOperation.CreateLogoutOperation (_session));
            }
        }

        #endregion

        bool OkayToSetSecurityLevel
        {
            get { return !_session.IsDisposed && (_session.SidDocument != null) && _session.SidDocument.SupportsSecurity && _session.IsConnected; }
        }

        void SetSecurityLevel (MessageBasedSecurityLoginOperation loginOperation)
        {
            _pendingLoginOperation = loginOperation;
            _pendingLoginOperation.Login (LoginSucceeded, SignalLogInOutFailed);
        }

        private void LoginSucceeded ()
        {
            // Promoting before signalling means the success callback and event handlers already
            // see the new level through LastLoginCredentials and AuthorizedAt.
            _lastLoginOperation = _pendingLoginOperation;
            SignalLoginSucceeded ();
            SignalSecurityLevelChanged ();
        }

        void SignalSecurityLevelChanged ()
        {
            if (SecurityLevelChanged != null)
                SecurityLevelChanged (this);
        }

        void SignalLoginSucceeded ()
        {
            if (_loginOutSucceeded != null)
                _loginOutSucceeded ();

            // Both callbacks are cleared after either one runs, so each stored pair fires at most
            // once.
            _loginOutSucceeded = null;
            _loginOutFailed = null;
        }

        void SignalLogInOutFailed (string failure)
        {
            if (_loginOutFailed != null)
                _loginOutFailed (failure);

            _loginOutFailed = null;
            _loginOutSucceeded = null;
        }

        /// <summary>
        /// Unsubscribes, resets to level 0 and drops every SecurityLevelChanged subscriber, so
        /// nothing still waits on the disposed session.
        /// </summary>
        void SessionDisposed (DataAccess.ISession session)
        {
            _session.Disposed -= SessionDisposed;
            _lastLoginOperation = MessageBasedSecurityLoginOperation.CreateLogoutOperation (_session);

            _loginOutFailed = null;
            _loginOutSucceeded = null;

            SecurityLevelChanged = null;
        }
    }
}
