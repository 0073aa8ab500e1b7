using System;

namespace Obtanix.DataAccess
{
    /// <summary>
    /// A network's settings (baud rate, phone number ...), kept by an INetworkPropertiesStore.
    /// </summary>
    public interface INetworkProperties
    {
        event Action PropertyChanged;

        bool AreValid { get; }
    }

    /// <summary>
    /// Supplied by the caller: keeps network properties by network name.
    /// </summary>
    public interface INetworkPropertiesStore
    {
        /// <summary>The properties stored for the network, or defaultProperties when none are.</summary>
        INetworkProperties GetNetworkProperties(string networkName, INetworkProperties defaultProperties);
    }

    /// <summary>
    /// A path to devices (a serial port, a modem line ...) on which sessions are connected.
    /// </summary>
    public interface INetwork : IDisposable
    {
        /// <summary>Raised when a session is created on the network (before it connects).</summary>
        event Action<ISession> SessionCreated;
        event Action<INetwork> StatusChanged;
        event Action<INetwork> Disconnected;
        event Action<INetwork> PropertiesChanged;

        ISession[] Sessions { get; }
        bool CanConnect { get; }
        bool IsSingleDeviceNetwork { get; }
        bool SupportsApplicationLoading { get; }
        INetworkProperties Properties { get; }
        IApplicationProtocolFactory ApplicationProtocolFactory { get; }
        ParameterDocumentBuilder ParameterDocumentBuilder { get; }

        /// <summary>Creates a session; connectFailed gets the network name when it cannot be created.</summary>
        void Connect(bool interfaceDescriptionRequired, Action<string> connectFailed);

        /// <summary>Disposes every session of the network.</summary>
        void Disconnect();

        IParameterPollingGroup CreatePollingGroup();
    }
}
