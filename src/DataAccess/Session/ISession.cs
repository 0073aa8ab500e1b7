using System;
using System.ComponentModel;
using Obtanix.DataAccess.Security;
using Obtanix.Sid;

namespace Obtanix.DataAccess
{
    public delegate void SessionConnectedDelegate(ISession session, bool isReconnecting);

    public delegate void SessionCredentialsRequiredDelegate(ISession session, Action<AccountBasedSecurityCredentials> credentialsSupplied);

    public delegate void GetRunStatusResult(SessionRequestResult result, bool isRunning);

    public enum SessionRequestResult
    {
        Success,
        NotSupported,
        SecurityLockout,
        SecurityInhibit = SecurityLockout,
        DeviceRefused,
        Failed = DeviceRefused
    }

    /// <summary>
    /// A connection to one device: identifies it, holds its interface description (SID document) and its security.
    /// </summary>
    public interface ISession : IDisposable, INotifyPropertyChanged
    {
        /// <summary>Raised when the session is connected; the bool is true after a reconnection.</summary>
        event SessionConnectedDelegate Connected;
        event Action<ISession> Reconnecting;
        /// <summary>Raised when the session needs its SidDocument: set it, or call GetSidFromDevice.</summary>
        event Action<ISession> SidRequested;
        event Action<ISession> IdentifyingDevice;
        event Action<ISession> Disposed;
        event Action<ISession> Aborted;
        event Action<ISession> DeviceIdentityChanged;
        event SessionCredentialsRequiredDelegate CredentialsRequested;

        bool IsConnected { get; }
        bool IsDisposed { get; }
        bool IsLoggedInWithCredentials { get; }
        string DeviceId { get; }
        string Identifier { get; }
        string DeviceNetworkId { get; }
        ApplicationIdentifier ApplicationId { get; }
        IProgressIndicator Status { get; }
        string CommunicationStatistics { get; }
        ISidDocument SidDocument { get; set; }
        ISynchronizeInvoke SynchronizingObject { get; }
        bool SupportsSecurityLogIn { get; }
        bool SupportsSaveValues { get; }
        bool SupportsShutdown { get; }
        ISecurity Security { get; set; }

        bool AuthorizedAt(int level);

        /// <summary>Reads the SID file from the device through the provider; false if the device has none.</summary>
        bool GetSidFromDevice(ISidDocumentProvider sidProvider, Action<string> failed);

        void Shutdown(Action<SessionRequestResult> shutdownFinished);
        void Reset(Action<SessionRequestResult> resetFinished);
        void GetRunStatus(GetRunStatusResult getRunStatusFinished);
    }
}
