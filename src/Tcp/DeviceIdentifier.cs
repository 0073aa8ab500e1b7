using System;
using Obtanix.DataAccess;

namespace Obtanix.Tcp
{
    /// <summary>True when a session to the host exists already (BuildSessions skips that host).</summary>
    public delegate bool ContainsSessionDelegate(string host);

    /// <summary>
    /// A device on a TCP network: host name or address, and port.
    /// </summary>
    [Serializable]
    public sealed class DeviceIdentifier
    {
        public DeviceIdentifier(string host, int port)
        {
            Host = host;
            Port = port;
        }

        public string Host { get; private set; }
        public int Port { get; private set; }

        /// <summary>A name to show for the device.</summary>
        public string Alias { get; set; }

        public override string ToString()
        {
            return Host + ":" + Port;
        }
    }

    /// <summary>
    /// An application protocol over TCP: builds sessions to devices.
    /// </summary>
    public interface ITcpApplicationProtocolFactory : IApplicationProtocolFactory
    {
        int? DefaultPort { get; }
        bool IsPortConfigurable { get; }

        IParameterPollingGroup CreatePollingGroup();

        /// <summary>
        /// Creates a session per device not yet connected (containsSession false) and hands it to sessionCreated;
        /// connectFailed gets the error and the device when a connection cannot be made.
        /// </summary>
        void BuildSessions(DeviceIdentifier[] deviceIds, bool interfaceDescriptionRequired, Action<Exception, string> connectFailed,
            Action<ISession> sessionCreated, ContainsSessionDelegate containsSession);

        DeviceIdentifier CreateDeviceIdentifier(string host, int port);
    }
}
