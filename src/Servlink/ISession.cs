using System;
using System.ComponentModel;
using Obtanix.Sid;

namespace Obtanix.Servlink
{
    /// <summary>
    /// The handler answers by invoking CredentialsSupplied with the credentials for the device
    /// named by deviceId.
    /// </summary>
    public delegate void CredentialsRequiredDelegate( string deviceId,
                                                      Action<Obtanix.DataAccess.Security.AccountBasedSecurityCredentials>
                                                      CredentialsSupplied );

    public interface IConnection : IDisposable
    {
        /// <summary>
        /// Called when communication with the device has failed.  No exchange was
        /// in progress when this failure was detected, so this is an unsolicited 
        /// indication of communication failure.
        /// </summary>
        event Action CommunicationFailed;

        /// <summary>
        /// Occurs when reconnection has started, indicating that event streams and
        /// parameter values should be reestablished after the reconnection has completed.
        /// </summary>
        event Action ReconnectionStarted;

        void Send(DataAccess.IMessageExchange exchange);

        /// <summary>
        /// Sends the specified exchange. The specified priority determines the service ordering
        /// that it is given among other pending exchanges. Negative values indicate an emergency
        /// stop command: a negative priority exchange can bypass other exchanges that are in transit
        /// using a separate pipe to the device. Send a negative priority exchange with the highest
        /// non-negative priority exchange that is available, to ensure the next non-negative exchange
        /// is the next one processed by the device.
        /// </summary>
        /// <param name="exchange">The exchange to send</param> 
        /// <param name="priority">The priority to give the exchange. Positive, zero or negative.</param>
        void Send(DataAccess.IMessageExchange exchange, int priority);
        
        void AbortMessageExchange(DataAccess.IMessageExchange exchange);

		/// <summary>
		/// The number of bytes in a packet sent to the device.
		/// </summary>
		int RequestByteCountLimit { get; }

		/// <summary>
		/// The number of bytes in a reply to a packet sent to the device.
		/// </summary>
		int ReplyByteCountLimit { get; }

        /// <summary>
        /// Takes a while before declaring unsolicited message replies "illegal".
        /// This is necessary when uploading parameters that can take a while
        /// to activate and before streams are actually up.
        /// </summary>
        bool AllowSlowReplies { get; set; }

        string CommunicationStatistics { get; }

        int TotalErrorCount { get; }

        bool IsOwner { get; }

        bool HasPendingExchanges { get; }
    }

    public interface IConnectionBuilder : IDisposable
    {
        /// <summary>
        /// Results arrive through callbacks rather than a return value: finished receives the new
        /// connection and StatusChanged receives session status updates.
        /// </summary>
        void CreateConnection( Action<IConnection> finished, CredentialsRequiredDelegate credentialsRequired,
                               Action<DataAccess.Status.SessionStatus> StatusChanged );
        /// <summary>
        /// Reports the same way as CreateConnection, but takes no credentials callback.
        /// </summary>
        void Reconnect( Action<IConnection> finished, Action<DataAccess.Status.SessionStatus> StatusChanged );
        void WaitForReconnect( Action<IConnection> finished, Action<DataAccess.Status.SessionStatus> StatusChanged );
        /// <summary>
        /// A standard ISynchronizeInvoke target, used to marshal calls onto the thread it
        /// represents.
        /// </summary>
        ISynchronizeInvoke SynchronizingObject { get; }
        string ConnectionIdentifier { get; }
        object Credentials { get; }
    }

    /// <summary>
    /// Extends the data-access session with the Servlink connection, symbol table and SID
    /// availability, and raises property change notifications.
    /// </summary>
    public interface ISession : Obtanix.DataAccess.ISession, IDisposable, INotifyPropertyChanged
    {
        IConnection Connection { get; }

        bool IsSymbolTableSupported { get; }

        bool IsSidAvailable { get; }
    }
}
