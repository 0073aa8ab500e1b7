/*
 * Keeps the values of one session up to date for their users. BasicParameter instances go to a
 * dedicated Add overload, and other values are held in UpdateNotificationRegistry entries.
 * UpdateValues does nothing while earlier multi-read requests are still pending. Otherwise it
 * refreshes the registries and batches the multi-read elements into ReadMultipleValues requests,
 * tracking each request until its reply arrives. The first reply reporting that multi-read is
 * unsupported switches the group to updating each element individually for good. A reconnect or
 * Clear discards the pending requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtanix.DataAccess;
using Obtanix.Servlink.Request;

namespace Obtanix.Servlink.Parameter
{
    internal partial class UpdateGroup : IUpdateGroup
    {
        public delegate int UpdateRateProviderDelegate();

        private readonly ISession _session;
        /// <summary>
        /// Requests sent and not yet answered. While this list is non-empty, UpdatePending blocks
        /// new update cycles.
        /// </summary>
        private readonly List<ReadMultipleValues> _pendingMultipleValueReads = new List<ReadMultipleValues>();
        private readonly List<MultiReadElement> _multiReadElements = new List<MultiReadElement>();
        /// <summary>
        /// Starts true and is overwritten by each multi-read reply. Once false it is never set true
        /// again, because no multi-read is sent afterwards.
        /// </summary>
        private bool _supportsMultiRead = true;
        private readonly List<UpdateNotificationRegistry> _updateNotificationRegistries = new List<UpdateNotificationRegistry>();

        public UpdateGroup(ISession session, int priority)
        {
            _session = session;
            // Priority is passed as the send priority for requests and as the argument to each
            // individual UpdateValue call.
            Priority = priority;
            _session.Reconnecting += delegate { _pendingMultipleValueReads.Clear(); }; // the lost connection dropped them
        }

        public int Priority { get; set; }

        public void Add(IUpdateValue parameter, object user)
        {
            if (parameter is BasicParameter)
            {
                Add((BasicParameter)parameter, user);
            }
            else
            {
                // A registry returns true from AddUser when it already covers this parameter; only
                // when none does is a new registry made.
                foreach (UpdateNotificationRegistry notificationRegistry in _updateNotificationRegistries)
                {
                    if (notificationRegistry.AddUser(parameter, user))
                    {
                        return;
                    }
                }
                _updateNotificationRegistries.Add(new UpdateNotificationRegistry(parameter, user));
            }
        }

        public void Remove(IUpdateValue parameter, object user)
        {
            var wasRemoved = false;

            // Iterating over a copy lets an element be removed from the list inside the loop.
            foreach (var element in _multiReadElements.ToArray())
            {
                wasRemoved = element.RemoveUser(parameter, user);
                if (wasRemoved && !element.IsBeingUsed)
                {
                    _multiReadElements.Remove(element);
                    return;
                }
            }
            if (!wasRemoved)
            {
                RemoveFromUpdateNotificationRegistries(parameter, user);
            }
        }

        private void RemoveFromUpdateNotificationRegistries(IUpdateValue parameter, object user)
        {
            foreach (UpdateNotificationRegistry registry in _updateNotificationRegistries)
            {
                // A registry is removed only once it has no users left. The break is needed
                // because removing from the list being enumerated and then continuing would throw.
                if (registry.RemoveUser(parameter, user) && !registry.IsBeingUsed)
                {
                    _updateNotificationRegistries.Remove(registry);
                    break;
                }
            }
        }

        public void Clear()
        {
            // Pending reads are aborted first so that no reply comes back for elements that are
            // about to be cleared.
            AbortMultipleValueReads();
            _updateNotificationRegistries.Clear();
            _multiReadElements.Clear();
        }

        public bool IsEmpty
        {
            get
            {
                return _multiReadElements.Count == 0 && _updateNotificationRegistries.Count == 0;
            }
        }

        public void UpdateValues()
        {
            if (!_session.IsConnected)
            {
                // Callers must check IsConnected first, as ParameterPollingGroup does.
                throw new InvalidOperationException("Call to UpdateGroup.UpdateValues when not connected.");
            }
            if (UpdatePending)
            {
                // While any earlier batch is outstanding, the whole cycle is skipped, including
                // the registries.
                return;
            }
            if (_supportsMultiRead)
            {
                UpdateValuesInGroups();
            }
            else
            {
                UpdateValuesIndividually();
            }
        }

        private void AbortMultipleValueReads()
        {
            // Aborting needs a live connection, but the list is cleared either way so
            // UpdatePending cannot stay stuck after a disconnect.
            if (_session.IsConnected)
            {
                _pendingMultipleValueReads.ForEach(request => _session.Connection.AbortMessageExchange(request));
            }
            _pendingMultipleValueReads.Clear();
        }

        private void UpdateValuesInGroups()
        {
            // Registries are always updated one by one, even in multi-read mode.
            foreach (UpdateNotificationRegistry registry in _updateNotificationRegistries)
            {
                registry.UpdateValue(Priority);
            }
            if (_multiReadElements.Count <= 0) return;
            // The loop depends on ReadMultipleValues.Create taking elements off this queue for
            // each request, so a large group is split across several requests.
            var multiReadElements = new Queue<MultiReadElement>(_multiReadElements);
            while (multiReadElements.Count > 0)
            {
                // Send multi reads until the multiReadElements queue is empty
                ReadMultipleValues request = ReadMultipleValues.Create(multiReadElements, _session.Connection, ReadMultiReplyReceived);
                SendRequest(request);
            }
        }

        private bool UpdatePending
        {
            get
            {
                return _pendingMultipleValueReads.Count > 0;
            }
        }

        private void SendRequest(ReadMultipleValues readMultipleValuesRequest)
        {
            // The request is recorded before it is sent so that a quick reply always finds it in
            // the pending list.
            _pendingMultipleValueReads.Add(readMultipleValuesRequest);
            _session.Connection.Send(readMultipleValuesRequest, Priority);
        }

        private void ReadMultiReplyReceived(Request.Request request)
        {
            ReadMultipleValues readMultipleValuesRequest = (ReadMultipleValues)request;
            _pendingMultipleValueReads.Remove(readMultipleValuesRequest);
            // Each reply decides the mode. On an unsupported reply, the other requests of this
            // batch are aborted and this cycle's values are fetched one by one instead.
            _supportsMultiRead = readMultipleValuesRequest.IsSupported;
            if (!_supportsMultiRead)
            {
                AbortMultipleValueReads();
                UpdateValuesIndividually();
                return;
            }
            // Passes the results of this request on to its elements' users.
            readMultipleValuesRequest.SignalFinished();
        }

        private void UpdateValuesIndividually()
        {
            // In individual mode, each element asks its own parameter to update at the group's
            // priority.
            foreach (MultiReadElement multiReadElement in _multiReadElements.ToArray())
            {
                multiReadElement.UpdateValue(Priority);
            }
            foreach (UpdateNotificationRegistry notificationRegistry in _updateNotificationRegistries)
            {
                notificationRegistry.UpdateValue(Priority);
            }
        }
    }
}
