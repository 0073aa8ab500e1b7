/*
 * Runs one account login over a session's connection. Login stores the callbacks and sends an
 * AccountSecurityLogin request, and the reply handler copies the name, password and level back
 * before signalling. Each callback fires at most once, and failures are also written to trace
 * under the Servlink category.
 */
using System;
using System.Diagnostics;
using Obtanix.DataAccess;
using Obtanix.DataAccess.Security;
using Obtanix.Servlink.Request;

namespace Obtanix.Servlink
{
    public class AccountBasedSecurityLoginOperation : ISecurityLoginOperation
    {
        private readonly Session _session;
        private Action _loginSucceeded;
        private Action<string> _loginFailed;

        /// <summary>
        /// This constructor leaves _session null; Login needs the overload that takes a session.
        /// </summary>
        public AccountBasedSecurityLoginOperation( AccountBasedSecurityCredentials securityCredentials)
        {
            Name = securityCredentials.Name;
            Password = securityCredentials.Password;
        }

        public AccountBasedSecurityLoginOperation(Obtanix.DataAccess.ISession session, AccountBasedSecurityCredentials securityCredentials):this(securityCredentials)
        {
            // The cast to the concrete Session throws InvalidCastException for other ISession
            // implementations.
            _session = (Session)session;
        }

        public string Password {get;set;}
        public string Name {get;set;}
        /// <summary>
        /// Stays 0 until a login succeeds; AccountBasedSecurity.AuthorizedAt compares against it.
        /// </summary>
        public int Level { get; private set; }
        public AccountBasedSecurityCredentials Credentials
        {
            // Builds a new credentials object on each read from the current Name and Password.
            get { return new AccountBasedSecurityCredentials(Name, Password);}
        }

        public void Login(Action succeeded, Action<string> failed)
        {
            _loginSucceeded = succeeded;
            _loginFailed = failed;
            _session.Connection.Send(new AccountSecurityLogin(Credentials, AcctLoginFinished));
        }

        public Obtanix.DataAccess.ISession Session
        {
            get { return _session; }
        }

        private void AcctLoginFinished(Request.Request request)
        {
            if (request.DidSucceed)
            {
                // Values are taken from the completed request before the success callback runs, so
                // the callback already sees them updated.
                Password = ((AccountSecurityLogin) request).Credentials.Password;
                Name = ((AccountSecurityLogin) request).Credentials.Name;
                Level = ((AccountSecurityLogin) request).Level;
                SignalLoginSucceeded();
            }
            else
            {
                SignalLoginFailed("AccountSecurityLogin request failed with result " + request.ResultCode );
            }
        }

        private void SignalLoginSucceeded()
        {
            if (_loginSucceeded != null)
            {
                _loginSucceeded();
                _loginSucceeded = null;
            }
            _loginFailed = null;
        }

        private void SignalLoginFailed(string failure)
        {
            Trace.WriteLine(failure, "Servlink");
            if (_loginFailed != null)
            {
                _loginFailed(failure);
                _loginFailed = null;
            }
            _loginSucceeded = null;
        }
    }
}
