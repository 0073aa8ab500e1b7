using System;
using System.Collections.Generic;
using Obtanix.Sid.Descriptors;

namespace Obtanix.DataAccess.Security
{
    /// <summary>
    /// A session's security: the level it is logged in at, and logging in and out.
    /// </summary>
    public interface ISecurity
    {
        event Action<ISecurity> SecurityLevelChanged;

        object LastLoginCredentials { get; }
        bool IsLoggedInWithCredentials { get; }
        bool ReadyForLogIn { get; }

        bool AuthorizedAt(int level);
        bool IsValidCredentials(object securityCredentials);

        void LogIn(ISecurityLoginOperation loginOperation, Action loginSucceeded, Action<string> loginFailed);

        /// <summary>Logs in with the credentials stored for the session's device and SID specification.</summary>
        void LogIn(IDictionary<DeviceIdAndSidSpecification, object> credentialsDictionary, Action loginSucceeded, Action<string> loginFailed);

        void LogOut(Action logoutSucceeded, Action<string> logoutFailed);

        /// <summary>Logs in again as last logged in: the device forgets a login when the session reconnects.</summary>
        void ReLogin(Action loginSucceeded, Action<string> loginFailed);
    }

    /// <summary>
    /// One login to a session, handed to ISecurity.LogIn.
    /// </summary>
    public interface ISecurityLoginOperation
    {
        ISession Session { get; }

        void Login(Action succeeded, Action<string> failed);
    }

    /// <summary>
    /// A login at a security level with a password.
    /// </summary>
    public interface IPasswordLevelSecurityLoginOperation : ISecurityLoginOperation
    {
        string Password { get; set; }
        SecurityLevelDescriptor Level { get; set; }
        SecurityCredentials Credentials { get; }
    }

    /// <summary>
    /// Handed to the caller when a boot loader is locked during firmware loading: show SeedString,
    /// set Key (from the digital authenticator), then log in with SecurityLoginOperation.
    /// </summary>
    public interface IProgrammingSecurityLoginOperationFactory
    {
        ISecurityLoginOperation SecurityLoginOperation { get; }
        byte[] Seed { get; }
        string SeedString { get; }
        string Key { get; set; }
    }
}
