/*
 * Performs the programming-mode login. It parses the user's key as an integer, sends it in a
 * SetSecurityLevel request at level 1, and reports through the caller's callbacks. A key that does
 * not parse fails at once with no request sent. A reply is sorted into success, a security lockout
 * reported as a wrong key, or any other request failure, which is also traced.
 */
using System;
using System.Diagnostics;
using Obtanix.DataAccess;
using Obtanix.DataAccess.Security;
using Obtanix.Servlink.Request;
using Request=Obtanix.Servlink.Request.Request;

namespace Obtanix.Servlink
{
    public class ProgrammingSeedKeySecurityLoginOperation : ISecurityLoginOperation
    {
        Action _loginSucceeded;
        Action<string> _loginFailed;
        ISession _session;
        string _key;

        public ProgrammingSeedKeySecurityLoginOperation (ISession session, string key)
        {
            _session = session;
            _key = key;
        }

        #region ISecurityLoginOperation Members

        DataAccess.ISession ISecurityLoginOperation.Session
        {
            get { return _session; }
        }

        public DataAccess.ISession Session
        {
            get { return _session; }
        }

        public void Login (Action succeeded, Action<string> loginFailed)
        {
            _loginSucceeded = succeeded;
            _loginFailed = loginFailed;

            var key = 0;

            try
            {
                // int.Parse throws for empty, non-numeric or out-of-range text, and any exception
                // is reported synchronously as "Invalid Key".
                key = int.Parse (_key);
            }
            catch
            {
                loginFailed ("Invalid Key");
                return;
            }

            // Level 1 is requested, with the parsed key passed as the credential value.
            _session.Connection.Send (new SetSecurityLevel (new SecurityCredentials
                                                                (1, key),
                                                            BootLogInFinished));
        }

        #endregion

        private void BootLogInFinished (Request.Request request)
        {
            // Called from Request.ReadReplyFrom; the cast holds because this callback is given
            // only to a SetSecurityLevel request.
            var setSecurityLevel = (SetSecurityLevel) request;

            // A lockout result is reported as a wrong key; any other failure is traced with its
            // result code before being reported.
            if (setSecurityLevel.DidSucceed)
                _loginSucceeded ();
            else if (setSecurityLevel.IsSecurityLockout)
                _loginFailed ("The key is invalid.");
            else
            {
                Trace.WriteLine (" Application load failed: Log-in to boot during programming failed; SetSecurityLevel result = " + setSecurityLevel.ResultCode);
                _loginFailed ("The device is unable to perform the application load: Log-in failed due to Servlink request failure.");
            }
        }
    }
}
