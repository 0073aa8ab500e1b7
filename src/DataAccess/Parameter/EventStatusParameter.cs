using System;
using System.Collections.Generic;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;

namespace Obtanix.DataAccess
{
    /// <summary>
    /// One event of an event status list: the values of its non-constant attributes, in the descriptor's order.
    /// </summary>
    public class Structure
    {
        private readonly TextValue[] _elements;

        public Structure(IEnumerable<TextValue> elements)
        {
            _elements = new List<TextValue>(elements).ToArray();
        }

        public TextValue[] Elements
        {
            get { return _elements; }
        }

        public TextValue this[int index]
        {
            get { return _elements[index]; }
        }
    }

    /// <summary>
    /// The event status list of the device. It is read while StatusChanged has listeners; StatusChanged is
    /// raised when a new list has been read.
    /// </summary>
    public interface IEventStatusParameter : IUpdateValue
    {
        event Action<IEventStatusParameter> StatusChanged;

        EventStatusDescriptor Descriptor { get; }
        IList<Structure> Values { get; }

        void UpdateValue();

        /// <summary>Sends the command for the event eventId (for a command of all events, any id).</summary>
        void Command(EventStatusDescriptor.CommandDescriptor command, int eventId);
    }

    public abstract class EventStatusParameter : IEventStatusParameter
    {
        private readonly ISession _session;
        private readonly EventStatusDescriptor _descriptor;
        private readonly List<Structure> _values = new List<Structure>();
        private Action<IEventStatusParameter> _statusChanged;

        protected EventStatusParameter(ISession session, EventStatusDescriptor descriptor)
        {
            _session = session;
            _descriptor = descriptor;
            IsInitialRead = true;
            _session.Reconnecting += delegate
            {
                AbortReadRequest();
                IsInitialRead = true;
            };
        }

        /// <summary>The first listener starts a read of the list.</summary>
        public event Action<IEventStatusParameter> StatusChanged
        {
            add
            {
                var first = _statusChanged == null;
                _statusChanged += value;
                if (first)
                {
                    IsInitialRead = true;
                    UpdateValue();
                }
            }
            remove { _statusChanged -= value; }
        }

        public ISession Session
        {
            get { return _session; }
        }

        public EventStatusDescriptor Descriptor
        {
            get { return _descriptor; }
        }

        public IList<Structure> Values
        {
            get { return _values; }
        }

        /// <summary>True until the list has been read once (after a connection or a first listener).</summary>
        public bool IsInitialRead { get; protected set; }

        protected bool HasStatusChangedListeners
        {
            get { return _statusChanged != null; }
        }

        protected abstract bool IsUpdating { get; }
        protected abstract void AbortReadRequest();
        protected abstract void Command(EventStatusDescriptor.CommandDescriptor command, int eventId);
        protected abstract void BeginCommand(EventStatusDescriptor.CommandDescriptor command);

        /// <summary>Reads the list's state, then the list when the state changed or IsInitialRead.</summary>
        protected abstract void BeginReadEventsState();

        void IEventStatusParameter.Command(EventStatusDescriptor.CommandDescriptor command, int eventId)
        {
            Command(command, eventId);
        }

        public void UpdateValue()
        {
            UpdateValue(0);
        }

        public void UpdateValue(int priority)
        {
            if (!IsUpdating && HasStatusChangedListeners && _session.IsConnected)
            {
                BeginReadEventsState();
            }
        }

        protected void SignalStatusChanged()
        {
            if (_statusChanged != null)
            {
                _statusChanged(this);
            }
        }
    }
}
