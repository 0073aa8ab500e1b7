/*
 * Describes array-typed parameter values in two forms. ArrayDescriptor repeats one element type
 * Size times at a single handle. MultiParameterArrayDescriptor holds one element descriptor per
 * element, and each of those has its own data type and communication properties. Both read
 * elements from the stream one after another in order and wrap them in a TextValue that holds the
 * element array. Writing walks the elements in the same order. Neither form has a type id of its
 * own: it writes the type id of its element type, or of its first element in the multi-parameter
 * form.
 */
using System;
using System.Collections;
using Obtanix.Utility;

namespace Obtanix.Sid.Descriptors
{
    /// <summary>
    /// An array parameter's type: Size elements of DeviceDataType. The value has one element per array element.
    /// </summary>
    public interface IArrayDescriptor : IDataTypeDescriptor
    {
        int Size { get; }

        IDataTypeDescriptor DeviceDataType { get; }
    }

    /// <summary>
    /// An array at one handle, read with ReadArray and written with WriteArray.
    /// </summary>
    public class ArrayDescriptor : IArrayDescriptor
    {
        private readonly int _size;
        private readonly IDataTypeDescriptor _deviceDataType;

        public ArrayDescriptor(int size, IDataTypeDescriptor deviceDataType)
        {
            _size = size;
            _deviceDataType = deviceDataType;
        }

        public int Size
        {
            get { return _size; }
        }

        public IDataTypeDescriptor DeviceDataType
        {
            get { return _deviceDataType; }
        }

        public int ByteCount
        {
            // For example, 4 elements of a 2-byte type take 8 bytes.
            get { return _size * _deviceDataType.ByteCount; }
        }

        public TextValue ReadValueFromStream(DataStream inStream)
        {
            var elements = new TextValue[_size];
            for (int i = 0; i < _size; i++)
            {
                // Each read consumes its element's bytes, so elements must come from the stream in
                // index order.
                elements[i] = _deviceDataType.ReadValueFromStream(inStream);
            }
            return new TextValue(elements);
        }

        public void WriteValueToStream(TextValue value, DataStream outStream)
        {
            // Writes every element that value carries, in order, each in the DeviceDataType
            // encoding.
            foreach (var element in value.Elements)
            {
                _deviceDataType.WriteValueToStream(element, outStream);
            }
        }

        public void WriteServlinkTypeIdToStream(DataStream outStream)
        {
            // Uses the element type's id as the array's type id.
            _deviceDataType.WriteServlinkTypeIdToStream(outStream);
        }
    }

    /// <summary>
    /// An array whose elements are separate parameters (each with its own handle).
    /// </summary>
    public class MultiParameterArrayDescriptor : IArrayDescriptor
    {
        /// <summary>
        /// Element casts each entry to MultiParamArrayElementDescriptor, so an entry of any other
        /// type throws InvalidCastException when it is used.
        /// </summary>
        private readonly ArrayList _elementDescriptors;

        public MultiParameterArrayDescriptor(ArrayList elementDescriptors)
        {
            _elementDescriptors = elementDescriptors;
        }

        /// <summary>
        /// The MultiParamArrayElementDescriptor of each element, in order.
        /// </summary>
        public ArrayList ElementDescriptors
        {
            get { return _elementDescriptors; }
        }

        public int Size
        {
            get { return _elementDescriptors.Count; }
        }

        public IDataTypeDescriptor DeviceDataType
        {
            // Takes the first element's type. An empty list makes the ArrayList indexer throw
            // ArgumentOutOfRangeException.
            get { return Element(0).DataType; }
        }

        public int ByteCount
        {
            get
            {
                // Sums the byte count of each element's own type. For example, elements of 1, 2
                // and 4 bytes give 7.
                int count = 0;
                foreach (MultiParamArrayElementDescriptor element in _elementDescriptors)
                {
                    count += element.DataType.ByteCount;
                }
                return count;
            }
        }

        /// <summary>
        /// The limit of one element from the array's limit: the array's limit, or its first element when the
        /// limit is given per element.
        /// </summary>
        public RangeLimitDescriptor ElementRangeLimit(RangeLimitDescriptor arrayLimit)
        {
            // A null limit is returned as it is. A limit with no Elements is a single value that
            // applies unchanged to each element.
            if (arrayLimit == null || arrayLimit.Value.Elements == null)
            {
                return arrayLimit;
            }
            // A per-element limit is reduced to its first element's value, and IsInclusive is
            // kept.
            return new RangeLimitDescriptor(arrayLimit.IsInclusive, arrayLimit.Value.Elements[0]);
        }

        public TextValue ReadValueFromStream(DataStream inStream)
        {
            var elements = new TextValue[Size];
            for (int i = 0; i < Size; i++)
            {
                // Each element is read with its own data type, so elements may differ in size.
                elements[i] = Element(i).DataType.ReadValueFromStream(inStream);
            }
            return new TextValue(elements);
        }

        public void WriteValueToStream(TextValue value, DataStream outStream)
        {
            for (int i = 0; i < Size; i++)
            {
                // Reads value.Elements by index up to Size, so value needs at least Size elements.
                Element(i).DataType.WriteValueToStream(value.Elements[i], outStream);
            }
        }

        public void WriteServlinkTypeIdToStream(DataStream outStream)
        {
            // The first element's type id stands for the whole array.
            DeviceDataType.WriteServlinkTypeIdToStream(outStream);
        }

        private MultiParamArrayElementDescriptor Element(int index)
        {
            return (MultiParamArrayElementDescriptor)_elementDescriptors[index];
        }
    }

    /// <summary>
    /// One element of a MultiParameterArrayDescriptor.
    /// </summary>
    public class MultiParamArrayElementDescriptor
    {
        private readonly CommunicationProperties _communicationProperties;
        private readonly IDataTypeDescriptor _dataType;
        /// <summary>
        /// Nullable: null when the element has no non-volatile group.
        /// </summary>
        private readonly uint? _nonVolatileGroupId;

        public MultiParamArrayElementDescriptor(CommunicationProperties communicationProperties, IDataTypeDescriptor dataType,
                                                uint? nonVolatileGroupId)
        {
            _communicationProperties = communicationProperties;
            _dataType = dataType;
            _nonVolatileGroupId = nonVolatileGroupId;
        }

        public CommunicationProperties CommunicationProperties
        {
            get { return _communicationProperties; }
        }

        public IDataTypeDescriptor DataType
        {
            get { return _dataType; }
        }

        public uint? NonVolatileGroupId
        {
            get { return _nonVolatileGroupId; }
        }
    }
}
