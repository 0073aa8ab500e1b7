/*
 * Creates the Servlink TCP objects the data-access layer asks for: sessions from device
 * identifiers, polling and update groups, a security handler chosen by the device description's
 * authentication type, and a save operation chosen by its non-volatile protocol. Connection
 * failures are posted back through the synchronizing object to the most recently supplied
 * connectFailed callback, unless the factory has been disposed. One ParameterBuilder serves the
 * factory's whole lifetime, and the default port is fixed and not configurable.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using Obtanix.DataAccess;
using Obtanix.DataAccess.Security;
using Obtanix.Servlink.Parameter;
using Obtanix.Servlink.Request;
using Obtanix.Sid;
using Obtanix.Tcp;

namespace Obtanix.Servlink.Tcp
{
    /// <summary>
    /// ProtocolFactory is responsible for create all required objects
    /// for the Servlink Tcp Protocol.  Connections, ParameterBuilders,
    /// Sessions, plus any specialized receiving and sending Packets.
    /// </summary>
    public class ApplicationProtocolFactory : ITcpApplicationProtocolFactory
    {
        public const int DefaultPortNumber = 666;
        public const int DefaultSshPortNumber = 22;
        private readonly ISynchronizeInvoke _synchronizingObject;
        private IServiceProvider _serviceProvider;
        /// <summary>
        /// Replaced on each BuildSessions call, so later failures from sessions built in earlier
        /// calls also go to the newest callback.
        /// </summary>
        private Action<Exception, string> _connectFailed;
        private ParameterBuilder _parameterBuilder = new ParameterBuilder();
        /// <summary>
        /// Set by Dispose and checked only in ConnectRequestFailed, where it suppresses failure
        /// reports.
        /// </summary>
        private bool _isDisposed;

        /// <summary>
        /// Initialize requires a ISynchronizeInvoke.  One is required
        /// to EndInvoke to this thread (when your BeginInvoke returns).
        /// </summary>
        public ApplicationProtocolFactory(ISynchronizeInvoke synchronizingObject, IServiceProvider serviceProvider)
        {
            _synchronizingObject = synchronizingObject;
            _serviceProvider = serviceProvider;
        }

        public void Dispose()
        {
            // Nothing is released here; the flag only stops further failure reports.
            _isDisposed = true;
        }

        public int? DefaultPort
        {
            get { return DefaultPortNumber; }
        }

        public bool IsPortConfigurable
        {
            get { return false; }
        }

        public IParameterPollingGroup CreatePollingGroup()
        {
            return new ParameterPollingGroup(_synchronizingObject);
        }
        
        public void BuildSessions(DeviceIdentifier[] deviceIds, bool interfaceDescriptionRequired, Action<Exception, string> connectFailed,
            Action<Obtanix.DataAccess.ISession> sessionCreated, ContainsSessionDelegate containsSession)
        {
            _connectFailed = connectFailed;
            foreach (DeviceIdentifier deviceId in deviceIds)
            {
                // Hosts that already have a session are skipped without any callback.
                if (!containsSession(deviceId.Host))
                {
                    try
                    {
                        // ConnectRequestFailed is handed to the builder so its later failures take
                        // the same reporting path as exceptions caught below.
                        ConnectionBuilder connectionBuilder = new ConnectionBuilder(deviceId, ConnectRequestFailed, _synchronizingObject);
                        Session session = new Session(interfaceDescriptionRequired, connectionBuilder);
                        sessionCreated(session);
                    }
                    catch (Exception e)
                    {
                        // A failure for one device is reported asynchronously and the loop
                        // continues with the next identifier.
                        ConnectRequestFailed(e, deviceId.ToString());
                        continue;
                    }
                }
                
            }
        }

        public DeviceIdentifier CreateDeviceIdentifier(string host, int port)
        {
            // The alias defaults to the host string.
            return new DeviceIdentifier(host, port) {Alias = host};
        }

        public IParameterBuilder ParameterBuilder
        {
            get
            {
                return _parameterBuilder;
            }
        }

        public ISecurity CreateSecurity(Obtanix.DataAccess.ISession session)
        {
            // Devices whose description has no security support get no security object.
            if (!session.SidDocument.SupportsSecurity)
            {
                return null;
            }

            switch (session.SidDocument.SecurityDescriptor.ServlinkAuthenticationType)
            {
                case SecurityDescriptor.ServlinkAuthenticationTypes.MessageBased:
                    // Message- and account-based security take the Servlink session type, so the
                    // data-access session is cast; DA-based security keeps the general session
                    // plus the synchronizing object.
                    return new MessageBasedSecurity((ISession)session); 

                case SecurityDescriptor.ServlinkAuthenticationTypes.DaBased:
                    return new DASecurity(session, _synchronizingObject);
				
				case SecurityDescriptor.ServlinkAuthenticationTypes.AccountBased:
					return new AccountBasedSecurity((ISession)session);

                // An unknown authentication type is both traced and thrown as
                // ApplicationException.
                default:
                    Trace.WriteLine("Unsupported security protocol specified: " + session.SidDocument.SecurityDescriptor.ServlinkAuthenticationType);
                    throw new ApplicationException("Unsupported security protocol specified: " + session.SidDocument.SecurityDescriptor.ServlinkAuthenticationType);
            }
        }

        public IDisposable CreateSaveValuesOperation(IParameterDocument paramDocument, uint[] groupIds, SaveFinishedDelegate saveFinishedDelegate, 
            SaveFailedDelegate saveFailedDelegate, Obtanix.DataAccess.ISession session, ISynchronizeInvoke synchronizeObject)
        {
            // With no non-volatile support, the finished callback runs synchronously and null is
            // returned, so there is nothing for the caller to dispose.
            if (paramDocument.Session.SidDocument.NonVolatileProtocol == Sid.NonVolatileProtocolType.NotSupported)
            {
                saveFinishedDelegate();
                return null;
            }

            if (paramDocument.Session.SidDocument.NonVolatileProtocol == Sid.NonVolatileProtocolType.Native)
            {
                // Native protocol uses the device's own save request; any other supported protocol
                // runs the description's group save function over groupIds through
                // NonVolatileSave.
                return new SaveValuesOperation(saveFinishedDelegate, saveFailedDelegate, (ISession)session);
            }
            else
            {
                return new NonVolatileSave(paramDocument.Session.SidDocument.NonVolatileGroupSaveFunction, groupIds, 
                    saveFinishedDelegate, saveFailedDelegate, paramDocument, synchronizeObject, session);
            }
        }

        /// <exception cref="NotImplementedException"></exception>
        public bool IsCompatible(IProtocolProperties protocolProperties)
        {
            throw new NotImplementedException();
        }


        public IUpdateGroup CreateUpdateGroup(Obtanix.DataAccess.ISession session, int priority)
        {
            return new UpdateGroup((ISession)session, priority);
        }

        private void ConnectRequestFailed(Exception e, string sessionId)
        {
            if (_isDisposed)
            {
                return;
            }

            // BeginInvoke posts the callback to the synchronizing object, so connectFailed runs
            // later rather than inside BuildSessions or the builder's call.
            _synchronizingObject.BeginInvoke(_connectFailed, new object[] {e, sessionId});
        }

        public override string ToString()
        {
            return "Servlink";
        }
    }
}
