/*
 * Declares a single-value parameter and the abstract cache beneath it. BasicParameter checks each
 * write against a write constraint built from the descriptor and the parameter document; a refused
 * value never reaches the cache and the caller gets writeFinished(false) at once.
 * BasicParameterValueCache holds the last value and the callback of at most one pending write.
 * Subclasses do the protocol work in UpdateValue, BeginWrite, BeginWrite2 and the abort methods,
 * and report a write's result through WriteOperationFinished. The session's Reconnecting event
 * clears the value, aborts the read and fails any pending write.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Obtanix.Servlink.Parameter;

namespace Obtanix.DataAccess
{
    /// <summary>
    /// A parameter holding one value of a simple data type.
    /// </summary>
    public interface IBasicParameter : IParameter
    {
        ParameterDescriptor Descriptor { get; }

        /// <summary>The last value read or written, or null when there is none.</summary>
        TextValue TextValue { get; }

        bool IsWriting { get; }

        /// <summary>The value formatted as a number when it is one, else its text; String.Empty when not valued.</summary>
        string ValueAsString(string format, IFormatProvider provider);

        /// <summary>
        /// Writes the value. A value the write constraint refuses is not sent: writeFinished(false) is called at once.
        /// </summary>
        void WriteValue(TextValue value, WriteFinishedDelegate writeFinished, object writeLock = null);
        void WriteValue(TextValue value, WriteFinishedDelegate writeFinished, int priority, object writeLock = null);

        /// <summary>Writes the value without the follow-up a write operation may have (ProgramMode's prepare).</summary>
        void WriteValue2(TextValue value, WriteFinishedDelegate writeFinished, int priority, object writeLock = null);

        void AbortWriteRequest();
    }

    public interface IBasicParameterValueCache : IValueCache
    {
        ParameterDescriptor Descriptor { get; }
        TextValue TextValue { get; }

        void ReadValueFinished(bool didSucceed, TextValue value);
        void WriteValue(TextValue value, WriteFinishedDelegate writeFinished, int priority, object writeLock);
        void WriteValue2(TextValue value, WriteFinishedDelegate writeFinished, int priority, object writeLock);
        void AbortReadRequest();
        void AbortWriteRequest();
        IBasicParameterValueCache Clone();
    }

    public class BasicParameter : ParameterBase, IBasicParameter
    {
        private readonly IBasicParameterValueCache _cache;
        private readonly ParameterDescriptor _descriptor;
        private readonly IWriteConstraint _writeConstraint;

        public BasicParameter(IBasicParameterValueCache cache, ParameterDescriptor descriptor, IParameterDocument paramDocument)
            : base(descriptor.Name, cache)
        {
            _cache = cache;
            _descriptor = descriptor;
            // Built once here; every later write of this parameter is checked against this same
            // constraint.
            _writeConstraint = WriteConstraintBuilder.Build(descriptor, paramDocument);
        }

        public ParameterDescriptor Descriptor
        {
            get { return _descriptor; }
        }

        public TextValue TextValue
        {
            get { return _cache.TextValue; }
        }

        public override bool IsValued
        {
            // A failed read stores null in the cache, so IsValued turns false after it.
            get { return _cache.TextValue != null; }
        }

        public override bool IsReadRestricted
        {
            // Worked out from the session's authorization on every call, so it follows changes of
            // access level without any event.
            get { return !Session.AuthorizedAt(_descriptor.ReadSecurityLevel); }
        }

        public override bool IsWriteRestricted
        {
            get { return !Session.AuthorizedAt(_descriptor.WriteSecurityLevel); }
        }

        public string ValueAsString(string format, IFormatProvider provider)
        {
            if (!IsValued)
            {
                return String.Empty;
            }

            // Parsing uses the invariant culture so a device value like "1.5" is read the same
            // under any culture; only the output uses provider. Text "3" with format "0.0" gives
            // "3.0", while text that does not parse is returned unchanged.
            var text = TextValue.ToString();
            double number;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                return number.ToString(format, provider);
            }
            return text;
        }

        /// <summary>Takes a value read for the parameter by someone else (a ReadMultipleValues of an update group).</summary>
        public void ReadValueFinished(bool didSucceed, TextValue value)
        {
            _cache.ReadValueFinished(didSucceed, value);
        }

        public void WriteValue(TextValue value, WriteFinishedDelegate writeFinished, object writeLock = null)
        {
            // A write without a priority gets DefaultWritePriority, 0.
            WriteValue(value, writeFinished, DefaultWritePriority, writeLock);
        }

        public void WriteValue(TextValue value, WriteFinishedDelegate writeFinished, int priority, object writeLock = null)
        {
            // When CanWrite returns false it has already called writeFinished(false), so nothing
            // more is done here.
            if (CanWrite(value, writeFinished))
            {
                _cache.WriteValue(value, writeFinished, priority, writeLock);
            }
        }

        public void WriteValue2(TextValue value, WriteFinishedDelegate writeFinished, int priority, object writeLock = null)
        {
            if (CanWrite(value, writeFinished))
            {
                _cache.WriteValue2(value, writeFinished, priority, writeLock);
            }
        }

        public void AbortWriteRequest()
        {
            _cache.AbortWriteRequest();
        }

        private bool CanWrite(TextValue value, WriteFinishedDelegate writeFinished)
        {
            if (_writeConstraint.IsValid(value))
            {
                return true;
            }

            Trace.WriteLine(Name + ": value " + value + " is refused by its write constraint", "Servlink");
            if (writeFinished != null)
            {
                // Runs synchronously, before WriteValue returns, so callers must cope with
                // completion during the call.
                writeFinished(false);
            }
            return false;
        }
    }

    /// <summary>
    /// Keeps the value of a basic parameter; a protocol reads and writes it (Servlink's BasicParameterValueCache).
    /// Forgets the value and pending requests when the session starts reconnecting (a pending write finishes failed).
    /// </summary>
    public abstract class BasicParameterValueCache : IBasicParameterValueCache
    {
        private ISession _session;
        private readonly ParameterDescriptor _descriptor;
        private TextValue _value;
        /// <summary>
        /// Callback of the pending write; null when no write is pending or the caller gave none.
        /// </summary>
        private WriteFinishedDelegate _writeFinished;

        protected BasicParameterValueCache(ISession session, ParameterDescriptor descriptor)
        {
            _descriptor = descriptor;
            Attach(session);
        }

        /// <summary>
        /// Copies only session and descriptor: Attach starts the copy unvalued with its own
        /// Reconnecting handler, and no pending write is carried over.
        /// </summary>
        protected BasicParameterValueCache(BasicParameterValueCache other)
            : this(other._session, other._descriptor)
        {
        }

        public event Action ValueUpdated;
        public event Action Changed;

        public ISession Session
        {
            get { return _session; }
        }

        public ParameterDescriptor Descriptor
        {
            get { return _descriptor; }
        }

        public TextValue TextValue
        {
            get { return _value; }
        }

        public abstract bool IsWriting { get; }

        public abstract IBasicParameterValueCache Clone();
        public abstract void UpdateValue(int priority);
        public abstract void AbortReadRequest();
        protected abstract void AbortWrite();
        protected abstract void BeginWrite(TextValue value, int priority, object writeLock);
        protected abstract void BeginWrite2(TextValue value, int priority, object writeLock);

        /// <summary>Nothing calls it: it is there for the protocol's override (Servlink's BasicParameterValueCache).</summary>
        protected virtual void SessionAssigned()
        {
        }

        public void ReadValueFinished(bool didSucceed, TextValue value)
        {
            // A failed read drops the old value instead of keeping it; ValueUpdated is raised
            // either way, Changed never.
            _value = didSucceed ? value : null;
            ParameterBase.Signal(ValueUpdated);
        }

        public void WriteValue(TextValue value, WriteFinishedDelegate writeFinished, int priority, object writeLock)
        {
            // StartWrite throws while the subclass reports IsWriting, before BeginWrite, so a
            // pending write's callback is never overwritten.
            StartWrite(writeFinished);
            BeginWrite(value, priority, writeLock);
        }

        public void WriteValue2(TextValue value, WriteFinishedDelegate writeFinished, int priority, object writeLock)
        {
            StartWrite(writeFinished);
            BeginWrite2(value, priority, writeLock);
        }

        public void AbortWriteRequest()
        {
            AbortWrite();
            // The aborted write's callback is dropped without being called, unlike on reconnect,
            // where it gets false.
            _writeFinished = null;
        }

        /// <summary>Called by the protocol when a write finished; writtenValue is the value the device took.</summary>
        protected void WriteOperationFinished(bool didSucceed, TextValue writtenValue)
        {
            // The new value is stored and Changed raised before ValueUpdated and the caller's
            // callback, so all of them see the written value; after a failure the old value stays.
            if (didSucceed)
            {
                _value = writtenValue;
                ParameterBase.Signal(Changed);
            }
            else
            {
                Trace.WriteLine(_descriptor.Name + " write failed.", "Servlink");
            }
            ParameterBase.Signal(ValueUpdated);
            FinishWrite(didSucceed);
        }

        private void StartWrite(WriteFinishedDelegate writeFinished)
        {
            if (IsWriting)
            {
                throw new InvalidOperationException("Parameter: " + _descriptor.Name + " already has a write pending.");
            }
            _writeFinished = writeFinished;
        }

        private void FinishWrite(bool didSucceed)
        {
            var writeFinished = _writeFinished;
            // Cleared before the call, so a callback that starts another write keeps that write's
            // callback.
            _writeFinished = null;
            if (writeFinished != null)
            {
                writeFinished(didSucceed);
            }
        }

        private void Attach(ISession session)
        {
            _session = session;
            // Starts unvalued; the value appears after the first read or write.
            _value = null;
            if (_session != null)
            {
                _session.Reconnecting += SessionReconnecting;
            }
        }

        private void SessionReconnecting(ISession session)
        {
            _value = null;
            AbortReadRequest();
            // A pending write is aborted in the protocol and then finished with false, so its
            // caller learns of the failure.
            if (IsWriting)
            {
                AbortWrite();
                FinishWrite(false);
            }
        }
    }
}
