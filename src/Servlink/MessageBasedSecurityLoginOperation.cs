/*
 * Represents one attempt to put a session at a given security level. It holds a level descriptor
 * and a password, builds SecurityCredentials from them, and sends a SetSecurityLevel request on
 * the session's connection. The request's completion callback reports success or failure to the
 * caller's callbacks, which are cleared afterwards so each attempt reports once. The level comes
 * from the session's SID document (the first level, or the level matching given credentials), or
 * is a bare level 0 for a logout.
 */
using System;
using System.Diagnostics;
using Obtanix.DataAccess;
using Obtanix.DataAccess.Security;
using Obtanix.Servlink.Request;
using Obtanix.Sid.Descriptors;

namespace Obtanix.Servlink
{
    public class MessageBasedSecurityLoginOperation : IPasswordLevelSecurityLoginOperation
    {
        public static MessageBasedSecurityLoginOperation CreateLogoutOperation (ISession session)
        {
            // Level 0 here is a fresh descriptor not taken from the SID document, sent with an
            // empty password.
            return new MessageBasedSecurityLoginOperation (session, new SecurityLevelDescriptor (0, null));
        }

        readonly Session _session;

        Action _loginSucceeded;
        Action<string> _loginFailed;

        private MessageBasedSecurityLoginOperation (ISession session, SecurityLevelDescriptor level)
        {
            // The session must be the Servlink Session type; the cast throws otherwise.
            _session = (Session) session;
            Password = string.Empty;
            Level = level;
        }

        public MessageBasedSecurityLoginOperation (ISession session)
        {
            _session = (Session)session;
            Password = string.Empty;
            Level = _session.SidDocument.SecurityDescriptor.SecurityLevels[0];
        }

        public MessageBasedSecurityLoginOperation (ISession session, SecurityCredentials credentials)
        {
            _session = (Session)session;
            Password = credentials.Password;
            // If several levels share the number, the last one wins; if none match, Level stays
            // null, so callers validate first, as MessageBasedSecurity.LogIn does with
            // IsValidCredentials.
            foreach (var level in _session.SidDocument.SecurityDescriptor.SecurityLevels)
                if (level.Number == credentials.Level)
                    Level = level;
        }

        #region IPasswordLevelSecurityLoginOperation

        public string Password { get; set; }
        public SecurityLevelDescriptor Level { get; set; }
        /// <summary>
        /// Built afresh on each read from the current Level and Password, so later changes to
        /// either are reflected in the next Login.
        /// </summary>
        public SecurityCredentials Credentials { get { return new SecurityCredentials (Level.Number, Password); } }

        public void Login (Action succeeded, Action<string> failed)
        {
            _loginSucceeded = succeeded;
            _loginFailed = failed;

            _session.Connection.Send (new SetSecurityLevel (Credentials, SetSecurityLevelFinished));
        }
        #endregion

        #region ISecurityLoginOperation

        DataAccess.ISession ISecurityLoginOperation.Session { get { return _session; } }
        public ISession Session {
            get { return _session; }
        }

        #endregion

        private void SetSecurityLevelFinished (Request.Request request)
        {
            if (request.DidSucceed)
                SignalLoginSucceeded ();
            else {
                // The result code is the device's reply byte, or -1 when Request.ReadReplyFrom
                // could not read the reply.
                var failure = "SetSecurityLevel request failed with result " + request.ResultCode;
                Trace.WriteLine (failure, "Servlink");
                SignalLoginFailed (failure);
            }
        }

        private void SignalLoginSucceeded ()
        {
            if (_loginSucceeded != null)
                _loginSucceeded ();

            _loginSucceeded = null;
            _loginFailed = null;
        }

        private void SignalLoginFailed (string failure)
        {
            if (_loginFailed != null)
                _loginFailed (failure);

            _loginFailed = null;
            _loginSucceeded = null;
        }
    }
}
