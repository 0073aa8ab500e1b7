/*
 * Tracks the sessions of a network. Subclasses create sessions and register them with AddSession,
 * which subscribes to each session's Connected and Disposed events. On a first connection a
 * session gets security from the subclass's CreateSecurity. On a reconnection it logs in again if
 * it was logged in with credentials. Disconnect disposes every session, and the Disposed handler
 * removes each one, calls the SessionDisposed hook and raises StatusChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using Obtanix.DataAccess.Security;

namespace Obtanix.DataAccess
{
    /// <summary>
    /// Keeps a network's sessions: gives a connected session its security, forgets a disposed one.
    /// </summary>
    public abstract class NetworkBase : INetwork
    {
        /// <summary>
        /// Sessions hands out a copy of this list, so callers can iterate it while sessions remove
        /// themselves.
        /// </summary>
        private readonly List<ISession> _sessions = new List<ISession>();
        private readonly ISynchronizeInvoke _synchronizingObject;
        private readonly ParameterDocumentBuilder _parameterDocumentBuilder;
        private readonly INetworkPropertiesStore _propertiesStore;
        /// <summary>
        /// Stops re-entry when disposing a session leads back into Disconnect; a nested call
        /// returns without raising events.
        /// </summary>
        private bool _isDisconnecting;

        protected NetworkBase(ISynchronizeInvoke synchronizingObject, ParameterDocumentBuilder parameterDocumentBuilder,
            INetworkPropertiesStore propertiesStore)
        {
            _synchronizingObject = synchronizingObject;
            _parameterDocumentBuilder = parameterDocumentBuilder;
            _propertiesStore = propertiesStore;
        }

        public event Action<ISession> SessionCreated;
        public event Action<INetwork> StatusChanged;
        public event Action<INetwork> Disconnected;
        public event Action<INetwork> PropertiesChanged;

        public ISession[] Sessions
        {
            get { return _sessions.ToArray(); }
        }

        public ISynchronizeInvoke SynchronizingObject
        {
            get { return _synchronizingObject; }
        }

        public ParameterDocumentBuilder ParameterDocumentBuilder
        {
            get { return _parameterDocumentBuilder; }
        }

        protected INetworkPropertiesStore PropertiesStore
        {
            get { return _propertiesStore; }
        }

        public abstract bool CanConnect { get; }

        public abstract bool IsSingleDeviceNetwork { get; }

        public abstract IApplicationProtocolFactory ApplicationProtocolFactory { get; }

        public virtual bool SupportsApplicationLoading
        {
            get { return false; }
        }

        public virtual INetworkProperties Properties
        {
            get { return null; }
        }

        public abstract void Connect(bool interfaceDescriptionRequired, Action<string> connectFailed);

        public abstract IParameterPollingGroup CreatePollingGroup();

        protected abstract ISecurity CreateSecurity(ISession session);

        /// <summary>Called after a session of the network was disposed and removed from Sessions.</summary>
        protected virtual void SessionDisposed(ISession session)
        {
        }

        public void Disconnect()
        {
            if (_isDisconnecting)
            {
                return;
            }

            _isDisconnecting = true;
            try
            {
                // Iterates a copy because each Dispose removes that session from _sessions through
                // SessionWasDisposed.
                foreach (var session in Sessions)
                {
                    session.Dispose();
                }
            }
            finally
            {
                // The flag is reset even if a Dispose throws; in that case the exception
                // propagates and neither event below is raised.
                _isDisconnecting = false;
            }

            // StatusChanged fires once per disposed session and once more here, followed by
            // Disconnected.
            SignalStatusChanged();
            SignalDisconnected();
        }

        public virtual void Dispose()
        {
            Disconnect();
            // Subscribers are dropped only after Disconnect, so they still hear the final
            // StatusChanged and Disconnected.
            SessionCreated = null;
            StatusChanged = null;
            Disconnected = null;
            PropertiesChanged = null;
        }

        protected void AddSession(ISession session)
        {
            // Handlers are attached before SessionCreated is raised, so a session that connects
            // during that event still gets its security.
            _sessions.Add(session);
            session.Connected += SessionConnected;
            session.Disposed += SessionWasDisposed;

            if (SessionCreated != null)
            {
                SessionCreated(session);
            }
        }

        protected void SignalStatusChanged()
        {
            if (StatusChanged != null)
            {
                StatusChanged(this);
            }
        }

        protected void SignalDisconnected()
        {
            if (Disconnected != null)
            {
                Disconnected(this);
            }
        }

        protected void Properties_PropertyChanged()
        {
            if (PropertiesChanged != null)
            {
                PropertiesChanged(this);
            }
        }

        private void SessionConnected(ISession session, bool isReconnecting)
        {
            // A session that already has security keeps it. A re-login failure is only traced, and
            // success needs no action.
            if (session.Security != null)
            {
                if (isReconnecting && session.Security.IsLoggedInWithCredentials)
                    session.Security.ReLogin(delegate { }, failure => Trace.WriteLine("Re-login failed: " + failure, "Servlink"));
                return;
            }

            // If this yields null, the next Connected event calls CreateSecurity again, because
            // the Security check above fails.
            session.Security = CreateSecurity(session);
        }

        private void SessionWasDisposed(ISession session)
        {
            // Unsubscribing keeps the network from holding handlers on a disposed session.
            session.Connected -= SessionConnected;
            session.Disposed -= SessionWasDisposed;
            _sessions.Remove(session);
            SessionDisposed(session);
            SignalStatusChanged();
        }
    }
}
