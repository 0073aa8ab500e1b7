using System;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Obtanix.Utility;

namespace Obtanix.DataAccess
{
    public interface IStructureParameterValueCache : IUpdateValue
    {
        event Action ValueUpdated;
        event Action Changed;

        TextValue Value { get; }

        bool IsWriting { get; }

        void WriteValue(TextValue value, WriteFinishedDelegate writeFinished, int priority);
        void AbortRequests();
    }

    /// <summary>
    /// A parameter holding a structure value; its writes run on the document's write scheduler.
    /// </summary>
    public class StructureParameter : ParameterBase
    {
        private readonly IStructureParameterValueCache _cache;
        private readonly StructureParameterDescriptor _descriptor;
        private readonly ParameterWriteScheduler _writeScheduler;

        public StructureParameter(IStructureParameterValueCache cache, StructureParameterDescriptor descriptor,
                                  ParameterWriteScheduler writeScheduler)
            : base(descriptor.Name)
        {
            _cache = cache;
            _descriptor = descriptor;
            _writeScheduler = writeScheduler;
            _cache.ValueUpdated += SignalValueUpdated;
            _cache.Changed += SignalChanged;
        }

        public StructureParameterDescriptor Descriptor
        {
            get { return _descriptor; }
        }

        public override ISession Session
        {
            get { return _cache.Session; }
        }

        /// <summary>The last value read or written (a TextValue with one element per field), or null.</summary>
        public TextValue Value
        {
            get { return _cache.Value; }
        }

        public override bool IsValued
        {
            get { return _cache.Value != null; }
        }

        public override bool IsReadRestricted
        {
            get { return !Session.AuthorizedAt(_descriptor.ReadSecurityLevel); }
        }

        public override bool IsWriteRestricted
        {
            get { return !Session.AuthorizedAt(_descriptor.WriteSecurityLevel); }
        }

        public bool IsWriting
        {
            get { return _cache.IsWriting; }
        }

        public override void UpdateValue(int priority)
        {
            _cache.UpdateValue(priority);
        }

        public void WriteValue(TextValue value, WriteFinishedDelegate writeFinished,
                               int priority = DefaultWritePriority, object writeLock = null)
        {
            ScheduleWrite(_writeScheduler, delegate(WriteFinishedDelegate finished)
            {
                if (!_cache.IsWriting && Session.IsConnected)
                {
                    _cache.WriteValue(value, finished, priority);
                }
                else
                {
                    finished(false);
                }
            }, writeFinished, writeLock);
        }
    }

    /// <summary>
    /// Keeps the value of a structure parameter; T is the protocol's operation (Servlink: its Request),
    /// which the protocol begins and finishes with FinishRead and FinishWrite.
    /// </summary>
    public abstract class StructureParameterValueCache<T> : IStructureParameterValueCache where T : class
    {
        private readonly ISession _session;
        private readonly StructureParameterDescriptor _descriptor;
        private TextValue _value;
        private T _read;
        private T _write;
        private WriteFinishedDelegate _writeFinished;

        protected StructureParameterValueCache(ISession session, StructureParameterDescriptor descriptor)
        {
            _session = session;
            _descriptor = descriptor;
            _session.Reconnecting += delegate
            {
                _value = null;
                AbortRequests();
            };
        }

        public event Action ValueUpdated;
        public event Action Changed;

        public ISession Session
        {
            get { return _session; }
        }

        public TextValue Value
        {
            get { return _value; }
        }

        public bool IsWriting
        {
            get { return _write != null; }
        }

        protected IDataTypeDescriptor DataType
        {
            get { return _descriptor.DataType; }
        }

        protected CommunicationProperties Communication
        {
            get { return _descriptor.Communication; }
        }

        protected abstract T BeginRead(int priority);
        protected abstract T BeginWrite(TextValue value, int priority);
        protected abstract void AbortOperation(T operation);
        protected abstract bool IsAborted(T operation);

        public void UpdateValue(int priority)
        {
            if ((_read != null && !IsAborted(_read)) || !_session.IsConnected)
            {
                return;
            }
            _read = BeginRead(priority);
        }

        public void WriteValue(TextValue value, WriteFinishedDelegate writeFinished, int priority)
        {
            if (IsWriting)
            {
                throw new InvalidOperationException("The structure parameter already has a write pending.");
            }
            _writeFinished = writeFinished;
            _write = BeginWrite(value, priority);
        }

        /// <summary>Aborts the pending read and write; a pending write finishes failed.</summary>
        public void AbortRequests()
        {
            var writeFinished = _write != null ? _writeFinished : null;
            Abort(ref _read);
            Abort(ref _write);
            _writeFinished = null;
            if (writeFinished != null)
            {
                writeFinished(false);
            }
        }

        protected TextValue ValueFromStream(DataStream stream)
        {
            return DataType.ReadValueFromStream(stream);
        }

        protected void FinishRead(T operation, bool succeeded, TextValue value)
        {
            if (operation != _read)
            {
                return;
            }
            _read = null;
            _value = succeeded ? value : null;
            Signal(ValueUpdated);
        }

        protected void FinishWrite(T operation, bool succeeded, TextValue value)
        {
            if (operation != _write)
            {
                return;
            }
            _write = null;
            if (succeeded)
            {
                _value = value;
                Signal(Changed);
                Signal(ValueUpdated);
            }

            var writeFinished = _writeFinished;
            _writeFinished = null;
            if (writeFinished != null)
            {
                writeFinished(succeeded);
            }
        }

        private void Abort(ref T operation)
        {
            if (operation != null && _session.IsConnected)
            {
                AbortOperation(operation);
            }
            operation = null;
        }

        private static void Signal(Action handler)
        {
            if (handler != null)
            {
                handler();
            }
        }
    }
}
