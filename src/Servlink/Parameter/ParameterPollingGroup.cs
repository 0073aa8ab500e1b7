/*
 * Polls parameter values on a timer, keeping one UpdateGroup per session. The timer does not
 * repeat on its own and raises Elapsed through the given synchronizing object. On each tick, every
 * group whose session is connected refreshes its values, and the timer is then started again only
 * while polling is enabled. The next tick is therefore counted from the end of the previous pass,
 * not on a fixed beat. Add and Remove route each parameter to its session's group, creating groups
 * when first needed and dropping them once empty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Timers;
using Obtanix.DataAccess;

namespace Obtanix.Servlink.Parameter
{
    public class ParameterPollingGroup : IParameterPollingGroup
    {
        /// <summary>
        /// AutoReset is off, so the timer fires once per Start and UpdateTimerElapsed has to
        /// restart it.
        /// </summary>
        private readonly Timer _updateTimer;
        private Dictionary<ISession, IUpdateGroup> _updateGroups = new Dictionary<ISession, IUpdateGroup>();
        private bool _isDisposed;
        private bool _isPolling;

        /// <summary>
        /// Defaults to a 250 ms interval with polling enabled.
        /// </summary>
        public ParameterPollingGroup(ISynchronizeInvoke synchronizingObject) : this(250, true, synchronizingObject)
        {
        }

        public ParameterPollingGroup(int updateRate, bool enabled, ISynchronizeInvoke synchronizingObject)
        {
            // A null synchronizing object is rejected before any timer is created.
            if (synchronizingObject == null)
            {
                throw new NullReferenceException();
            }
            _updateTimer = new Timer(updateRate);
            // Elapsed is marshalled onto the synchronizing object's thread, not raised on a
            // thread-pool thread.
            _updateTimer.SynchronizingObject = synchronizingObject;
            _updateTimer.AutoReset = false;
            _updateTimer.Elapsed += UpdateTimerElapsed;
            Enabled = enabled;
        }

        public void Dispose()
        {
            // The flag is set first so that an Elapsed call already queued returns at once instead
            // of touching the cleared groups.
            _isDisposed = true;
            Clear();
            _updateTimer.Elapsed -= UpdateTimerElapsed;
            _updateTimer.Dispose();
        }

        public void Clear()
        {
            foreach (var ug in _updateGroups.Values)
            {
                ug.Clear();
            }
            _updateGroups.Clear();
        }

        public bool Enabled
        {
            get
            {
                return _isPolling;
            }
            set
            {
                // _isPolling is kept apart from the timer because a non-repeating timer turns its
                // own Enabled off after each tick. The flag remembers that polling should carry
                // on.
                _updateTimer.Enabled = value;
                _isPolling = value;
            }
        }

        public int UpdateRate
        {
            get
            {
                return (int)_updateTimer.Interval;
            }
            set
            {
                // The new rate is also given to each group as its Priority, which the groups pass
                // along when they send reads.
                _updateTimer.Interval = value;
                foreach (IUpdateGroup updateGroup in _updateGroups.Values)
                {
                    updateGroup.Priority = value;
                }
            }
        }

        public void Add(IUpdateValue parameter, object user)
        {
            GetUpdateGroup(parameter.Session as ISession).Add(parameter, user);
        }

        public void Remove(IUpdateValue parameter, object user)
        {
            var session = parameter.Session as ISession;
            if (_updateGroups.ContainsKey(session))
            {
                _updateGroups[session].Remove(parameter, user);
                // The group is dropped once its last user has gone, so the session stops being
                // polled.
                if (_updateGroups[session].IsEmpty)
                {
                    _updateGroups.Remove(session);
                }
            }
        }

        private void UpdateTimerElapsed(object source, ElapsedEventArgs args)
        {
            if (_isDisposed)
            {
                return;
            }
            try
            {
                try
                {
                    foreach (var kvp in _updateGroups)
                    {
                        // Disconnected sessions are skipped because UpdateGroup.UpdateValues
                        // throws when its session is not connected.
                        if (kvp.Key.IsConnected)
                        {
                            kvp.Value.UpdateValues();
                        }
                    }
                }
                catch (Exception e)
                {
                    // The loop sits inside this try, so an exception from one group skips the
                    // remaining groups for this tick.
                    Trace.WriteLine(e, "Servlink");
                }
            }
            finally
            {
                // The restart is in finally so that an exception does not stop polling, while
                // Enabled = false or Dispose stops it.
                if (_isPolling) _updateTimer.Start();
            }
        }

        private IUpdateGroup GetUpdateGroup(ISession session)
        {
            if (!_updateGroups.ContainsKey(session))
            {
                // A new group takes the current update rate as its priority.
                _updateGroups.Add(session, new UpdateGroup(session, UpdateRate));
            }
            return _updateGroups[session];
        }
    }
}
