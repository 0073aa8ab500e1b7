/*
 * Wraps a MessageBasedSecurity in a digital-authenticator login. Every login first sends a seed
 * request on the session's connection and hands the 32-bit seed to KeyRequired on the
 * synchronizing object. When the handler supplies a key, it logs in through the wrapped security
 * with SecurityCredentials built from the level and that key. Authorization, credential checks,
 * logout and the level-changed event all come from the wrapped security. The two LogIn overloads
 * and ReLogin differ only in where the level comes from, and each does nothing while ReadyForLogIn
 * is false.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Obtanix.DataAccess.Security;
using Obtanix.Servlink.Request;

namespace Obtanix.Servlink
{
    /// <summary>
    /// Digital-authenticator security: a login asks the device for a seed, raises KeyRequired with it
    /// (the user reads the key for that seed off the authenticator), then sets the level with that key as
    /// message-based security does.
    /// </summary>
    public class DASecurity : ISecurity
    {
        /// <summary>Call keySupplied with the authenticator's key for seed (null or empty cancels the login).</summary>
        public delegate void KeyRequiredDelegate(DASecurity security, uint seed, Action<string> keySupplied);

        private readonly ISession _session;
        private readonly ISynchronizeInvoke _synchronizingObject;
        private readonly MessageBasedSecurity _security;

        public DASecurity(DataAccess.ISession session, ISynchronizeInvoke synchronizingObject)
        {
            // The cast needs a Servlink session, because LogInAt sends on its Connection; any
            // other session type throws InvalidCastException here.
            _session = (ISession)session;
            _synchronizingObject = synchronizingObject;
            _security = new MessageBasedSecurity(_session);
            // Re-raised so that listeners get this object, not the wrapped security, as the
            // sender.
            _security.SecurityLevelChanged += delegate
            {
                if (SecurityLevelChanged != null)
                    SecurityLevelChanged(this);
            };
        }

        public event KeyRequiredDelegate KeyRequired;

        public event Action<ISecurity> SecurityLevelChanged;

        public object LastLoginCredentials
        {
            get { return _security.LastLoginCredentials; }
        }

        public bool AuthorizedAt(int level)
        {
            return _security.AuthorizedAt(level);
        }

        public bool IsLoggedInWithCredentials
        {
            get { return _security.IsLoggedInWithCredentials; }
        }

        public bool IsValidCredentials(object securityCredentials)
        {
            return _security.IsValidCredentials(securityCredentials);
        }

        public bool ReadyForLogIn
        {
            get { return _security.ReadyForLogIn; }
        }

        public void LogIn(ISecurityLoginOperation loginOperation, Action loginSucceeded, Action<string> loginFailed)
        {
            // When not ready, neither callback is called. The operation must be an
            // IPasswordLevelSecurityLoginOperation, and only its Level is used: the password plays
            // no part, since the key comes from the authenticator.
            if (ReadyForLogIn)
                LogInAt(((IPasswordLevelSecurityLoginOperation)loginOperation).Level.Number, loginSucceeded, loginFailed);
        }

        public void LogIn(IDictionary<DeviceIdAndSidSpecification, object> credentialsDictionary, Action loginSucceeded, Action<string> loginFailed)
        {
            // A null dictionary or a security that is not ready returns without calling either
            // callback.
            if (credentialsDictionary == null || !ReadyForLogIn)
                return;
            // Needs SidDocument to be set, because its Specification is half of the lookup key.
            var key = new DeviceIdAndSidSpecification(_session.DeviceId, _session.SidDocument.Specification);
            object credentials;
            // Only the Level of the stored entry is used. The cast relies on entries that pass
            // IsValidCredentials being SecurityCredentials.
            if (!credentialsDictionary.TryGetValue(key, out credentials) || !IsValidCredentials(credentials))
                loginFailed("No valid credentials for session's SID Specification");
            else
                LogInAt(((SecurityCredentials)credentials).Level, loginSucceeded, loginFailed);
        }

        public void LogOut(Action logoutSucceeded, Action<string> logoutFailed)
        {
            _security.LogOut(logoutSucceeded, logoutFailed);
        }

        /// <summary>The old key does not fit the device's new seed: asks KeyRequired again, at the last level.</summary>
        public void ReLogin(Action loginSucceeded, Action<string> loginFailed)
        {
            // Takes the level from the wrapped security's last credentials. A fresh seed is asked
            // for, so the user must enter a new key.
            if (ReadyForLogIn)
                LogInAt(((SecurityCredentials)LastLoginCredentials).Level, loginSucceeded, loginFailed);
        }

        private void LogInAt(int level, Action succeeded, Action<string> failed)
        {
            // The delegate runs when the seed request's reply is delivered.
            _session.Connection.Send(SetSecurityLevel.CreateRequestForSecuritySeed(delegate(Request.Request request)
            {
                byte[] seed = ((SetSecurityLevel)request).Seed;
                // Copied once, so the null check and the later call use the same handler even if
                // it unsubscribes in between.
                KeyRequiredDelegate keyRequired = KeyRequired;
                if (seed == null)
                    failed("The device gave no security seed; result " + request.ResultCode);
                else if (keyRequired == null)
                    failed("No digital authenticator key can be asked for (KeyRequired not handled).");
                else
                {
                    // The handler may call this at any later time. The string constructor uses a
                    // decimal key as the authorization code as it stands, so "12345" gives 12345;
                    // other text is hashed.
                    Action<string> keySupplied = delegate(string key)
                    {
                        if (string.IsNullOrEmpty(key))
                            failed("No key entered.");
                        else
                            _security.LogIn(new MessageBasedSecurityLoginOperation(_session, new SecurityCredentials(level, key)), succeeded, failed);
                    };
                    // The first four seed bytes are read big-endian: {0x01, 0x02, 0x03, 0x04}
                    // gives 0x01020304. A seed shorter than four bytes throws
                    // IndexOutOfRangeException here.
                    uint seedValue = (uint)(seed[0] << 24 | seed[1] << 16 | seed[2] << 8 | seed[3]);
                    // Posted to the synchronizing object, so the handler runs on that object's
                    // thread and not inside the reply callback.
                    _synchronizingObject.BeginInvoke((Action)delegate { keyRequired(this, seedValue, keySupplied); }, null);
                }
            }));
        }
    }
}
