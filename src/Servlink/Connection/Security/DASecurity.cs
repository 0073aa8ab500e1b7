using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using Obtanix.DataAccess.Security;
using Obtanix.Servlink.Request;

namespace Obtanix.Servlink
{
    /// <summary>
    /// Digital-authenticator security: a login asks the device for a seed, raises KeyRequired with it
    /// (the user reads the key for that seed off the authenticator) and sends SetSecurityLevel with that key.
    /// </summary>
    public class DASecurity : ISecurity
    {
        /// <summary>Call keySupplied with the authenticator's key for seed (null or empty cancels the login).</summary>
        public delegate void KeyRequiredDelegate(DASecurity security, uint seed, Action<string> keySupplied);

        private readonly ISession _session;
        private readonly ISynchronizeInvoke _synchronizingObject;
        private SecurityCredentials _lastLoginCredentials = new SecurityCredentials(0, string.Empty);
        private Action _loginOutSucceeded;
        private Action<string> _loginOutFailed;

        public DASecurity(DataAccess.ISession session, ISynchronizeInvoke synchronizingObject)
        {
            _session = (ISession)session;
            _synchronizingObject = synchronizingObject;
            _session.Disposed += SessionDisposed;
        }

        public event KeyRequiredDelegate KeyRequired;

        public event Action<ISecurity> SecurityLevelChanged;

        public object LastLoginCredentials
        {
            get { return _lastLoginCredentials; }
        }

        public bool AuthorizedAt(int level)
        {
            return _lastLoginCredentials.Level >= level;
        }

        public bool IsLoggedInWithCredentials
        {
            get { return AuthorizedAt(1); }
        }

        public bool IsValidCredentials(object securityCredentials)
        {
            var credentials = securityCredentials as SecurityCredentials;
            if (credentials == null)
                return false;
            foreach (var level in _session.SidDocument.SecurityDescriptor.SecurityLevels)
                if (level.Number == credentials.Level)
                    return true;
            return false;
        }

        public bool ReadyForLogIn
        {
            get { return !_session.IsDisposed && _session.SidDocument != null && _session.SidDocument.SupportsSecurity && _session.IsConnected; }
        }

        public void LogIn(ISecurityLoginOperation loginOperation, Action loginSucceeded, Action<string> loginFailed)
        {
            if (ReadyForLogIn)
                LogInAt(((IPasswordLevelSecurityLoginOperation)loginOperation).Level.Number, loginSucceeded, loginFailed);
        }

        public void LogIn(IDictionary<DeviceIdAndSidSpecification, object> credentialsDictionary, Action loginSucceeded, Action<string> loginFailed)
        {
            if (credentialsDictionary == null || !ReadyForLogIn)
                return;
            var key = new DeviceIdAndSidSpecification(_session.DeviceId, _session.SidDocument.Specification);
            object credentials;
            if (!credentialsDictionary.TryGetValue(key, out credentials) || !IsValidCredentials(credentials))
                loginFailed("No valid credentials for session's SID Specification");
            else
                LogInAt(((SecurityCredentials)credentials).Level, loginSucceeded, loginFailed);
        }

        public void LogOut(Action logoutSucceeded, Action<string> logoutFailed)
        {
            if (ReadyForLogIn && IsLoggedInWithCredentials)
                LogInAt(0, logoutSucceeded, logoutFailed);
        }

        private void LogInAt(int level, Action succeeded, Action<string> failed)
        {
            _loginOutSucceeded = succeeded;
            _loginOutFailed = failed;
            if (level == 0)
                SendSecurityLevel(new SecurityCredentials(0, string.Empty));
            else
                _session.Connection.Send(SetSecurityLevel.CreateRequestForSecuritySeed(request => SeedReceived(level, (SetSecurityLevel)request)));
        }

        private void SeedReceived(int level, SetSecurityLevel request)
        {
            KeyRequiredDelegate keyRequired = KeyRequired;
            if (request.Seed == null)
                SignalLogInOutFailed("The device gave no security seed; result " + request.ResultCode);
            else if (keyRequired == null)
                SignalLogInOutFailed("No digital authenticator key can be asked for (KeyRequired not handled).");
            else
            {
                uint seed = (uint)(request.Seed[0] << 24 | request.Seed[1] << 16 | request.Seed[2] << 8 | request.Seed[3]);
                Action<string> keySupplied = delegate(string key)
                {
                    if (string.IsNullOrEmpty(key))
                        SignalLogInOutFailed("No key entered.");
                    else
                        SendSecurityLevel(new SecurityCredentials(level, key));
                };
                _synchronizingObject.BeginInvoke((Action)delegate { keyRequired(this, seed, keySupplied); }, null);
            }
        }

        private void SendSecurityLevel(SecurityCredentials credentials)
        {
            _session.Connection.Send(new SetSecurityLevel(credentials, delegate(Request.Request request)
            {
                if (!request.DidSucceed)
                {
                    SignalLogInOutFailed("SetSecurityLevel request failed with result " + request.ResultCode);
                    return;
                }
                _lastLoginCredentials = credentials;
                Action succeeded = _loginOutSucceeded;
                _loginOutSucceeded = null;
                _loginOutFailed = null;
                if (succeeded != null)
                    succeeded();
                if (SecurityLevelChanged != null)
                    SecurityLevelChanged(this);
            }));
        }

        private void SignalLogInOutFailed(string failure)
        {
            Trace.WriteLine(failure, "Servlink");
            Action<string> failed = _loginOutFailed;
            _loginOutSucceeded = null;
            _loginOutFailed = null;
            if (failed != null)
                failed(failure);
        }

        private void SessionDisposed(DataAccess.ISession session)
        {
            _session.Disposed -= SessionDisposed;
            _loginOutSucceeded = null;
            _loginOutFailed = null;
            SecurityLevelChanged = null;
        }
    }
}
