/*
 * Keeps a structure parameter's value and its pending requests. StructureParameter takes its read
 * and write restrictions from the descriptor's security levels, checked against the session.
 * StructureParameterValueCache<T> holds the last value plus at most one pending read and one
 * pending write, each an operation of type T. Subclasses begin these operations and report them
 * back through FinishRead and FinishWrite, which drop results of any operation that is no longer
 * current. When the session reconnects, the cached value is dropped and pending requests are
 * aborted.
 */
using System;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Obtanix.Utility;

namespace Obtanix.DataAccess
{
    public interface IStructureParameterValueCache : IScheduledWriteValueCache<TextValue>
    {
        void AbortRequests();
    }

    /// <summary>
    /// A parameter holding a structure value (a TextValue with one element per field); its writes run on the
    /// document's write scheduler.
    /// </summary>
    public class StructureParameter : ScheduledWriteParameter<TextValue>
    {
        private readonly StructureParameterDescriptor _descriptor;

        public StructureParameter(IStructureParameterValueCache cache, StructureParameterDescriptor descriptor,
                                  ParameterWriteScheduler writeScheduler)
            : base(descriptor.Name, cache, writeScheduler)
        {
            _descriptor = descriptor;
        }

        public StructureParameterDescriptor Descriptor
        {
            get { return _descriptor; }
        }

        public override bool IsReadRestricted
        {
            // Restricted whenever the session is not authorized at the descriptor's read level;
            // the write property below does the same with the write level.
            get { return !Session.AuthorizedAt(_descriptor.ReadSecurityLevel); }
        }

        public override bool IsWriteRestricted
        {
            get { return !Session.AuthorizedAt(_descriptor.WriteSecurityLevel); }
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
            // Clears the value so nothing from before the reconnection is reported as current,
            // then aborts requests; a pending write's callback gets false.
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
            // A live read is shared: a second call while one is pending and not aborted starts
            // nothing. An aborted read is replaced. While disconnected, no read starts and Value
            // keeps whatever it holds.
            if ((_read != null && !IsAborted(_read)) || !_session.IsConnected)
            {
                return;
            }
            _read = BeginRead(priority);
        }

        public void WriteValue(TextValue value, WriteFinishedDelegate writeFinished, int priority)
        {
            // Only one write at a time; a caller must wait for the writeFinished callback
            // (IsWriting goes false just before it runs) before writing again.
            if (IsWriting)
            {
                throw new InvalidOperationException("The structure parameter already has a write pending.");
            }
            // Stored before the write begins so FinishWrite can hand the result to this caller.
            _writeFinished = writeFinished;
            _write = BeginWrite(value, priority);
        }

        /// <summary>Aborts the pending read and write; a pending write finishes failed.</summary>
        public void AbortRequests()
        {
            // The callback is taken only when a write is pending and is called after both
            // operations and the stored callback are cleared. It therefore runs at most once, sees
            // IsWriting false and may start a new write.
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
            // Drops replies of replaced or aborted operations. For example, after AbortRequests
            // sets _read to null, a late reply finds operation != _read and changes nothing.
            if (operation != _read)
            {
                return;
            }
            _read = null;
            // A failed read leaves no value (null) rather than the previous one; ValueUpdated is
            // raised either way.
            _value = succeeded ? value : null;
            ParameterBase.Signal(ValueUpdated);
        }

        protected void FinishWrite(T operation, bool succeeded, TextValue value)
        {
            if (operation != _write)
            {
                return;
            }
            _write = null;
            // A failed write leaves the value and raises no events; only the callback reports
            // false.
            if (succeeded)
            {
                _value = value;
                ParameterBase.Signal(Changed);
                ParameterBase.Signal(ValueUpdated);
            }

            // _write is already null here, so the callback may start the next write at once.
            var writeFinished = _writeFinished;
            _writeFinished = null;
            if (writeFinished != null)
            {
                writeFinished(succeeded);
            }
        }

        private void Abort(ref T operation)
        {
            // While disconnected the operation is only forgotten, not aborted through the
            // protocol.
            if (operation != null && _session.IsConnected)
            {
                AbortOperation(operation);
            }
            operation = null;
        }
    }
}
