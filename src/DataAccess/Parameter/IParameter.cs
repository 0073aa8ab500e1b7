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
    /// What the parameters share: their name, events and polling.
    /// </summary>
    public abstract class ParameterBase : IParameter
    {
        /// <summary>The priority of a write when the caller gives none.</summary>
        public const int DefaultWritePriority = 0;

        protected ParameterBase(ParameterName name)
        {
            Name = name;
        }

        public event Action<IParameter> ValueUpdated;

        public event Action<IParameter> Changed;

        public ParameterName Name { get; private set; }
        public abstract ISession Session { get; }
        public abstract bool IsValued { get; }
        public abstract bool IsReadRestricted { get; }
        public abstract bool IsWriteRestricted { get; }

        public abstract void UpdateValue(int priority);

        public void AddToPollingGroup(IParameterPollingGroup group, object user)
        {
            group.Add(this, user);
        }

        public void RemoveFromPollingGroup(IParameterPollingGroup group, object user)
        {
            group.Remove(this, user);
        }

        protected void SignalValueUpdated()
        {
            if (ValueUpdated != null)
            {
                ValueUpdated(this);
            }
        }

        protected void SignalChanged()
        {
            if (Changed != null)
            {
                Changed(this);
            }
        }

        /// <summary>
        /// Runs the write on the scheduler when its turn comes; the write ends by calling the delegate it is given.
        /// </summary>
        protected static void ScheduleWrite(ParameterWriteScheduler scheduler, Action<WriteFinishedDelegate> write,
                                            WriteFinishedDelegate writeFinished, object writeLock)
        {
            var writer = new object();
            scheduler.ScheduleWrite(writer, delegate
            {
                write(delegate(bool succeeded)
                {
                    try
                    {
                        scheduler.WriteFinished(writer);
                    }
                    finally
                    {
                        if (writeFinished != null)
                        {
                            writeFinished(succeeded);
                        }
                    }
                });
            }, writeLock);
        }

        public override string ToString()
        {
            return Name.ToString();
        }
    }
}
