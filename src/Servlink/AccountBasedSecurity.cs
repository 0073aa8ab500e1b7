/*
 * Adapts account-based login to the ISecurity contract for one session. Each login, logout or
 * re-login is an ISecurityLoginOperation run through SetSecurityLevel, and apart from session
 * disposal only a successful run replaces _lastLoginOperation. The logout operation built in the
 * constructor doubles as the "no credentials" state, so being logged in means holding any other
 * operation. Callers' success and failure callbacks are stored per request and cleared after the
 * first signal. Disposing the session resets to the logout state and drops SecurityLevelChanged
 * subscribers.
 */
using System;
using Obtanix.DataAccess;
using Obtanix.DataAccess.Security;

namespace Obtanix.Servlink
{
    public class AccountBasedSecurity : ISecurity
    {
        private readonly ISession _session;
        /// <summary>
        /// Built once and compared by reference in IsLoggedInWithCredentials; it is also the
        /// starting value of _lastLoginOperation.
        /// </summary>
        private readonly ISecurityLoginOperation _logoutOperation;

        /// <summary>
        /// The operation currently running; it becomes _lastLoginOperation only when its Login
        /// reports success, so a failed attempt leaves the previous login in force.
        /// </summary>
        private ISecurityLoginOperation _pendingLoginOperation;
        private ISecurityLoginOperation _lastLoginOperation;
        /// <summary>
        /// One-shot callbacks for the current request; a new LogIn, LogOut or ReLogin overwrites
        /// any that are still pending.
        /// </summary>
        private Action _loginOutSucceeded;
        private Action<string> _loginOutFailed;
        private Action<ISecurity,bool> _securityInitialized;

        public AccountBasedSecurity(ISession session)
        {
            _session = session;
            _session.Disposed += SessionDisposed;
            _logoutOperation = MessageBasedSecurityLoginOperation.CreateLogoutOperation(_session);
            _lastLoginOperation = _logoutOperation;
        }

        public event Action<ISecurity> SecurityLevelChanged;

        public event Action<ISecurity,bool> SecurityInitialized
        {
            add
            {
                // A subscriber added while a session is held is called at once with (this, true)
                // as well as being stored.
                _securityInitialized += value;
                if (_session != null)
                    value(this, true);
            }
            remove
            {
                _securityInitialized -= value;
            }
        }

        public bool AuthorizedAt(int level)
        {
            // Level 0 needs no login; otherwise the last successful account operation's Level must
            // reach the request, e.g. Level 3 grants 2 and 3 but not 4.
            return level == 0 || (IsLoggedInWithCredentials && ((AccountBasedSecurityLoginOperation)_lastLoginOperation).Level >= level);
        }

        public bool IsInitialized
        {
            get { return _session != null; }
        }

        public bool RequiresCredentials
        {
            get { return true; }
        }
        public bool IsLoggedInWithCredentials
        {
            get { return _lastLoginOperation != _logoutOperation;}
        }
        public object LastLoginCredentials
        {
            get
            {
                // When logged out, the last operation is the logout operation, which is read here
                // as a MessageBasedSecurityLoginOperation.
                if (IsLoggedInWithCredentials)
                    return ((AccountBasedSecurityLoginOperation)_lastLoginOperation).Credentials;
                else
                    return ((MessageBasedSecurityLoginOperation)_lastLoginOperation).Credentials;
            }
        }
        public bool IsValidCredentials(object securityCredentials)
        {
            // The is test also rejects null, so null credentials return false before any cast.
            if (!(securityCredentials is AccountBasedSecurityCredentials))
                return false;

            AccountBasedSecurityCredentials creds = (AccountBasedSecurityCredentials)securityCredentials;
            return !String.IsNullOrEmpty(creds.Name) && !String.IsNullOrEmpty(creds.Password);
        }

        public bool ReadyForLogIn
        {
            get { return OkayToLoginLogout; }
        }

        public void LogIn(ISecurityLoginOperation loginOperation, Action loginSucceeded, Action<string> loginFailed)
        {
            // When the session is missing or disposed, or lacks security support, the call returns
            // without invoking either callback.
            if (!OkayToLoginLogout)
                return;

            _loginOutSucceeded = loginSucceeded;
            _loginOutFailed = loginFailed;
            SetSecurityLevel((AccountBasedSecurityLoginOperation)loginOperation);
        }

        public void LogIn(System.Collections.Generic.IDictionary<DeviceIdAndSidSpecification,object> credentialsDictionary, Action loginSucceeded, Action<string> loginFailed)
        {
            if ((credentialsDictionary == null) || !OkayToLoginLogout)
                return;

            _loginOutSucceeded = loginSucceeded;
            _loginOutFailed = loginFailed;

            // Credentials are looked up by this session's device id paired with its SID
            // specification, so entries for other devices or SIDs are ignored.
            DeviceIdAndSidSpecification key = new DeviceIdAndSidSpecification(_session.DeviceId, _session.SidDocument.Specification);

            if (!credentialsDictionary.ContainsKey(key))
            {
                SignalLogInOutFailed("No credentials for session's SID Specification.");
                return;
            }

            if (!IsValidCredentials(credentialsDictionary[key]))
            {
                SignalLogInOutFailed("Credentials specified are invalid.");
                return;
            }

            if (credentialsDictionary[key] is AccountBasedSecurityCredentials)
            {
                var credentials = credentialsDictionary[key] as AccountBasedSecurityCredentials;
                var loginOperation = new AccountBasedSecurityLoginOperation(_session,credentials);
                SetSecurityLevel(loginOperation);
            }
            else
            {
                SetSecurityLevel(_logoutOperation);
            }
        }

        public void LogOut(Action logoutSucceeded, Action<string> logoutFailed)
        {   
            // Logging out while already logged out does nothing and calls neither callback.
            if (OkayToLoginLogout && IsLoggedInWithCredentials)
            {
                _loginOutSucceeded = logoutSucceeded;
                _loginOutFailed = logoutFailed;
                SetSecurityLevel(_logoutOperation);
            }
        }

        public void ReLogin(Action loginSucceeded, Action<string> loginFailed)
        {
            if (!OkayToLoginLogout)
                return;

            _loginOutSucceeded = loginSucceeded;
            _loginOutFailed = loginFailed;
            // Repeats whichever operation last succeeded, so after a logout this re-runs the
            // logout operation.
            SetSecurityLevel(_lastLoginOperation);
        }

        private bool OkayToLoginLogout
        {
            get { return ((_session != null) && !_session.IsDisposed && (_session.SidDocument != null) && _session.SidDocument.SupportsSecurity); }
        }

        private void SetSecurityLevel(ISecurityLoginOperation loginOperation)
        {
            _pendingLoginOperation = loginOperation;
            // For an account operation this only sends a request; the outcome comes back later
            // through LoginSucceeded or SignalLogInOutFailed.
            _pendingLoginOperation.Login(LoginSucceeded, SignalLogInOutFailed);
        }

        private void LoginSucceeded()
        {
            _lastLoginOperation = _pendingLoginOperation;  // set this before notifying anyone of success in order to have the previous login available.
            SignalLoginOutSucceeded();
            // The caller's callback runs before SecurityLevelChanged subscribers are told.
            SignalSecurityLevelChanged();
        }

        private void SignalSecurityLevelChanged()
        {
            if (SecurityLevelChanged != null)
                SecurityLevelChanged(this);
        }

        private void SignalLoginOutSucceeded()
        {
            // Clearing both callbacks makes each request report at most once; a second signal
            // finds them null and does nothing.
            if (_loginOutSucceeded != null)
            {
                _loginOutSucceeded();
                _loginOutSucceeded = null;
            }
            _loginOutFailed = null;
        }

        private void SignalLogInOutFailed(string failure)
        {
            if (_loginOutFailed != null)
            {
                _loginOutFailed(failure);
                _loginOutFailed = null;
            }
            _loginOutSucceeded = null;
        }

        private void SessionDisposed(Obtanix.DataAccess.ISession session)
        {
            // Besides unhooking itself, this drops pending callbacks and SecurityLevelChanged
            // subscribers; once the session reports IsDisposed, OkayToLoginLogout refuses further
            // requests.
            _session.Disposed -= SessionDisposed;
            _lastLoginOperation = _logoutOperation;
            _loginOutFailed = null;
            _loginOutSucceeded = null;
            SecurityLevelChanged = null;
        }
    }
}
