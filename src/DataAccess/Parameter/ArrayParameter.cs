using System;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;

namespace Obtanix.DataAccess
{
    /// <summary>
    /// A parameter holding an array of values (an array, or a multi-parameter array of basic parameters).
    /// </summary>
    public interface IArrayParameter : IParameter
    {
        ParameterDescriptor Descriptor { get; }

        /// <summary>All elements (a TextValue with Elements), or null when not all are valued.</summary>
        TextValue TextValue { get; }

        bool IsWriting { get; }
        bool IsMultiParameterArray { get; }

        TextValue GetElementValue(uint index);

        /// <summary>Writes values[0..] to the elements from beginIndex on; writeFinished(false) at once when not connected.</summary>
        void WriteValues(uint beginIndex, TextValue[] values, WriteFinishedDelegate writeFinished,
                         int priority = ParameterBase.DefaultWritePriority, object writeLock = null);

        void AbortWriteRequest();
    }

    public interface IArrayParameterValueCache : IUpdateValue
    {
        event Action ValueUpdated;
        event Action Changed;

        TextValue TextValue { get; }
        bool IsValued { get; }
        bool IsWriting { get; }
        bool IsReadRestricted { get; }
        bool IsWriteRestricted { get; }
        bool IsMultiParameterArray { get; }
        bool HasChanges { get; }

        TextValue GetElementValue(uint index);
        void BeUnvalued();
        void AbortReadRequest();
        void AbortWriteRequest();
        void WriteValues(uint beginIndex, TextValue[] newValues, WriteFinishedDelegate writeFinished, int priority, object writeLock = null);
        void WriteValues2(uint beginIndex, TextValue[] newValues, WriteFinishedDelegate writeFinished, int priority, object writeLock = null);
        void ClearChanges();
    }

    public class ArrayParameter : ParameterBase, IArrayParameter
    {
        private readonly IArrayParameterValueCache _cache;
        private readonly ParameterDescriptor _descriptor;

        public ArrayParameter(IArrayParameterValueCache cache, ParameterDescriptor descriptor, IParameterDocument paramDocument)
            : base(descriptor.Name)
        {
            _cache = cache;
            _descriptor = descriptor;
            _cache.ValueUpdated += SignalValueUpdated;
            _cache.Changed += SignalChanged;
            if (Session != null)
            {
                Session.Reconnecting += delegate { _cache.AbortReadRequest(); };
            }
        }

        public ParameterDescriptor Descriptor
        {
            get { return _descriptor; }
        }

        public override ISession Session
        {
            get { return _cache.Session; }
        }

        public TextValue TextValue
        {
            get { return IsValued ? _cache.TextValue : null; }
        }

        public override bool IsValued
        {
            get { return _cache.IsValued; }
        }

        public override bool IsReadRestricted
        {
            get { return _cache.IsReadRestricted; }
        }

        public override bool IsWriteRestricted
        {
            get { return _cache.IsWriteRestricted; }
        }

        public bool IsWriting
        {
            get { return _cache.IsWriting; }
        }

        public bool IsMultiParameterArray
        {
            get { return _cache.IsMultiParameterArray; }
        }

        public TextValue GetElementValue(uint index)
        {
            return _cache.GetElementValue(index);
        }

        public override void UpdateValue(int priority)
        {
            _cache.UpdateValue(priority);
        }

        public void WriteValues(uint beginIndex, TextValue[] values, WriteFinishedDelegate writeFinished,
                                int priority = DefaultWritePriority, object writeLock = null)
        {
            if (Session == null || !Session.IsConnected)
            {
                if (writeFinished != null)
                {
                    writeFinished(false);
                }
                return;
            }
            _cache.WriteValues(beginIndex, values, writeFinished, priority, writeLock);
        }

        public void AbortWriteRequest()
        {
            _cache.AbortWriteRequest();
        }
    }
}
