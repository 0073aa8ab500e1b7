/*
 * Declares an array parameter and the value cache behind it. ArrayParameter itself holds no value:
 * values, restriction flags, element reads and writes all go to the IArrayParameterValueCache
 * passed in, and ParameterBase relays that cache's ValueUpdated and Changed events as the
 * parameter's own. The descriptor is kept only to be returned by Descriptor.
 */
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

        /// <summary>
        /// ArrayParameter satisfies this through ParameterBase.IsWriting, which asks the cache.
        /// </summary>
        bool IsWriting { get; }
        bool IsMultiParameterArray { get; }

        TextValue GetElementValue(uint index);

        /// <summary>Writes values[0..] to the elements from beginIndex on.</summary>
        void WriteValues(uint beginIndex, TextValue[] values, WriteFinishedDelegate writeFinished,
                         int priority = ParameterBase.DefaultWritePriority, object writeLock = null);

        void AbortWriteRequest();
    }

    public interface IArrayParameterValueCache : IValueCache
    {
        TextValue TextValue { get; }
        bool IsValued { get; }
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
        /// <summary>
        /// Kept with its full type because ParameterBase holds the same cache only as IValueCache.
        /// </summary>
        private readonly IArrayParameterValueCache _cache;
        private readonly ParameterDescriptor _descriptor;

        public ArrayParameter(IArrayParameterValueCache cache, ParameterDescriptor descriptor, IParameterDocument paramDocument)
            : base(descriptor.Name, cache)
        {
            _cache = cache;
            _descriptor = descriptor;
            // Session comes from the cache; with a null session no reconnect handler is attached.
            if (Session != null)
            {
                // On reconnect only the pending read is aborted here; the cached value and any
                // pending write are left to the cache.
                Session.Reconnecting += delegate { _cache.AbortReadRequest(); };
            }
        }

        public ParameterDescriptor Descriptor
        {
            get { return _descriptor; }
        }

        public TextValue TextValue
        {
            // Returns null while the cache reports not valued, even if it still holds a TextValue,
            // so callers get all elements or nothing.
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

        public bool IsMultiParameterArray
        {
            get { return _cache.IsMultiParameterArray; }
        }

        public TextValue GetElementValue(uint index)
        {
            return _cache.GetElementValue(index);
        }

        public void WriteValues(uint beginIndex, TextValue[] values, WriteFinishedDelegate writeFinished,
                                int priority = DefaultWritePriority, object writeLock = null)
        {
            // Values go straight to the cache; no write constraint is checked here, unlike
            // BasicParameter.WriteValue.
            _cache.WriteValues(beginIndex, values, writeFinished, priority, writeLock);
        }

        public void AbortWriteRequest()
        {
            _cache.AbortWriteRequest();
        }
    }
}
