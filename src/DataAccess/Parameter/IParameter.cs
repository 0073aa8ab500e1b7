using System;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;

namespace Obtanix.DataAccess
{
    public delegate void SaveFinishedDelegate();

    public delegate void SaveFailedDelegate(string failure);

    public delegate void ReadValueFinishedDelegate(bool didSucceed, TextValue value);

    public delegate void WriteFinishedDelegate(bool succeeded);

    /// <summary>
    /// Something whose value can be read from the device; what update and polling groups update.
    /// </summary>
    public interface IUpdateValue
    {
        ISession Session { get; }

        /// <summary>Reads the value from the device; a lower priority number is served first.</summary>
        void UpdateValue(int priority);
    }

    /// <summary>
    /// The values of one session that are updated together, with one priority.
    /// </summary>
    public interface IUpdateGroup
    {
        int Priority { get; set; }
        bool IsEmpty { get; }

        void Add(IUpdateValue parameter, object user);
        void Remove(IUpdateValue parameter, object user);
        void Clear();
        void UpdateValues();
    }

    /// <summary>
    /// Updates the values added to it every UpdateRate milliseconds while Enabled.
    /// </summary>
    public interface IParameterPollingGroup : IDisposable
    {
        bool Enabled { get; set; }
        int UpdateRate { get; set; }

        void Add(IUpdateValue parameter, object user);
        void Remove(IUpdateValue parameter, object user);
        void Clear();
    }

    /// <summary>
    /// A value of the device described by the session's SID document.
    /// </summary>
    public interface IParameter : IUpdateValue
    {
        /// <summary>Raised when a read or a write of the value finished (IsValued false when the read failed).</summary>
        event Action<IParameter> ValueUpdated;

        /// <summary>Raised when the value was written to the device.</summary>
        event Action<IParameter> Changed;

        ParameterName Name { get; }
        bool IsValued { get; }
        bool IsReadRestricted { get; }
        bool IsWriteRestricted { get; }

        void AddToPollingGroup(IParameterPollingGroup group, object user);
        void RemoveFromPollingGroup(IParameterPollingGroup group, object user);
    }

    /// <summary>
    /// Builds the parameters of a protocol (Servlink: Obtanix.Servlink.Parameter.ParameterBuilder).
    /// </summary>
    public interface IParameterBuilder
    {
        IBasicParameter Parameter(ParameterDescriptor descriptor, ISession session, IParameterDocument paramDocument);
        IArrayParameter ArrayParameter(ParameterDescriptor descriptor, ISession session, IParameterDocument paramDocument);
        IEventStatusParameter EventStatusParameter(EventStatusDescriptor descriptor, ISession session);
        ILogicManagerParameter LogicManagerParameter(LogicManagerDescriptor descriptor, ISession session, IParameterDocument paramDocument);
        StructureParameter StructureParameter(StructureParameterDescriptor descriptor, ISession session, IParameterDocument paramDocument);
        bool IsCompatibleWithSession(ISession session);
    }

    /// <summary>
    /// The parameters of one session: one parameter object per descriptor, built on first use.
    /// </summary>
    public interface IParameterDocument
    {
        ISession Session { get; }

        /// <summary>Runs function writes (and logic manager and structure writes) one at a time, in order.</summary>
        ParameterWriteScheduler ParameterWriteScheduler { get; }

        /// <summary>The parameter of the descriptor, or null when descriptor is null.</summary>
        IBasicParameter Parameter(ParameterDescriptor descriptor);
        IArrayParameter ArrayParameter(ParameterDescriptor descriptor);
        ILogicManagerParameter LogicManagerParameter(LogicManagerDescriptor descriptor);
        StructureParameter StructureParameter(StructureParameterDescriptor descriptor);
        IEventStatusParameter EventStatusParameter(EventStatusDescriptor descriptor);
    }

    /// <summary>
    /// What a parameter's value cache gives the parameter: reads, whether a write is pending, and the events.
    /// </summary>
    public interface IValueCache : IUpdateValue
    {
        event Action ValueUpdated;
        event Action Changed;

        bool IsWriting { get; }
    }

    /// <summary>
    /// What the parameters share: their name, value cache, events and polling.
    /// </summary>
    public abstract class ParameterBase : IParameter
    {
        /// <summary>The priority of a write when the caller gives none.</summary>
        public const int DefaultWritePriority = 0;

        private readonly IValueCache _cache;

        protected ParameterBase(ParameterName name, IValueCache cache)
        {
            Name = name;
            _cache = cache;
            _cache.ValueUpdated += delegate { Signal(ValueUpdated); };
            _cache.Changed += delegate { Signal(Changed); };
        }

        public event Action<IParameter> ValueUpdated;

        public event Action<IParameter> Changed;

        public ParameterName Name { get; private set; }
        public abstract bool IsValued { get; }
        public abstract bool IsReadRestricted { get; }
        public abstract bool IsWriteRestricted { get; }

        public ISession Session
        {
            get { return _cache.Session; }
        }

        public bool IsWriting
        {
            get { return _cache.IsWriting; }
        }

        public void UpdateValue(int priority)
        {
            _cache.UpdateValue(priority);
        }

        public void AddToPollingGroup(IParameterPollingGroup group, object user)
        {
            group.Add(this, user);
        }

        public void RemoveFromPollingGroup(IParameterPollingGroup group, object user)
        {
            group.Remove(this, user);
        }

        /// <summary>Raises an event of a parameter or of a value cache.</summary>
        internal static void Signal(Action handler)
        {
            if (handler != null)
            {
                handler();
            }
        }

        private void Signal(Action<IParameter> handler)
        {
            if (handler != null)
            {
                handler(this);
            }
        }

        public override string ToString()
        {
            return Name.ToString();
        }
    }

    /// <summary>
    /// A value cache that writes a whole value of type TValue (logic manager, structure).
    /// </summary>
    public interface IScheduledWriteValueCache<TValue> : IValueCache
    {
        /// <summary>The last value read or written, or null.</summary>
        TValue Value { get; }

        void WriteValue(TValue value, WriteFinishedDelegate writeFinished, int priority);
    }

    /// <summary>
    /// A parameter whose writes run on the document's write scheduler, one at a time.
    /// </summary>
    public abstract class ScheduledWriteParameter<TValue> : ParameterBase where TValue : class
    {
        private readonly IScheduledWriteValueCache<TValue> _cache;
        private readonly ParameterWriteScheduler _writeScheduler;

        protected ScheduledWriteParameter(ParameterName name, IScheduledWriteValueCache<TValue> cache,
                                          ParameterWriteScheduler writeScheduler)
            : base(name, cache)
        {
            _cache = cache;
            _writeScheduler = writeScheduler;
        }

        /// <summary>The last value read or written, or null.</summary>
        public TValue Value
        {
            get { return _cache.Value; }
        }

        public override bool IsValued
        {
            get { return _cache.Value != null; }
        }

        /// <summary>Whether the cache takes a write now, besides having none pending and a connected session.</summary>
        protected virtual bool WriteAllowed
        {
            get { return true; }
        }

        /// <summary>
        /// Writes the value when its turn on the scheduler comes; a write that cannot start then finishes failed.
        /// </summary>
        public void WriteValue(TValue value, WriteFinishedDelegate writeFinished,
                               int priority = DefaultWritePriority, object writeLock = null)
        {
            var writer = new object();
            WriteFinishedDelegate finished = delegate(bool succeeded)
            {
                try
                {
                    _writeScheduler.WriteFinished(writer);
                }
                finally
                {
                    if (writeFinished != null)
                    {
                        writeFinished(succeeded);
                    }
                }
            };
            _writeScheduler.ScheduleWrite(writer, delegate
            {
                if (WriteAllowed && !IsWriting && Session.IsConnected)
                {
                    _cache.WriteValue(value, finished, priority);
                }
                else
                {
                    finished(false);
                }
            }, writeLock);
        }
    }
}
