/*
 * Encodes a structure as its fields' values back to back, with each field's own descriptor reading
 * or writing its part in order. The value is a TextValue whose elements match the fields one to
 * one.
 */
using System;
using Obtanix.Utility;

namespace Obtanix.Sid.Descriptors
{
    /// <summary>
    /// A structure: its fields in order, no padding (type id 0x10). The value has one element per field.
    /// </summary>
    public class StructureDescriptor : IDataTypeDescriptor
    {
        private readonly IDataTypeDescriptor[] _fields;

        public StructureDescriptor(IDataTypeDescriptor[] fields)
        {
            _fields = fields;
        }

        public int ByteCount
        {
            get
            {
                int count = 0;
                foreach (var fieldType in _fields)
                {
                    // The sum of the field sizes with no padding: an int16 field and a uint32
                    // field give 2 + 4 = 6, and no fields give 0.
                    count += fieldType.ByteCount;
                }
                return count;
            }
        }

        public TextValue ReadValueFromStream(DataStream inStream)
        {
            var elements = new TextValue[_fields.Length];
            for (int i = 0; i < _fields.Length; i++)
            {
                // Each field consumes its own bytes from the stream, so the next field starts
                // right after it.
                elements[i] = _fields[i].ReadValueFromStream(inStream);
            }
            return new TextValue(elements);
        }

        public void WriteValueToStream(TextValue value, DataStream outStream)
        {
            // The value must have exactly one element per field; element i is written with field
            // i's descriptor.
            if (value.Elements == null || value.Elements.Length != _fields.Length)
            {
                throw new FormatException("A structure value needs " + _fields.Length + " elements.");
            }
            for (int i = 0; i < _fields.Length; i++)
            {
                _fields[i].WriteValueToStream(value.Elements[i], outStream);
            }
        }

        public void WriteServlinkTypeIdToStream(DataStream outStream)
        {
            // Only the structure id is written, not the ids of its fields.
            outStream.WriteUInt8(ServlinkDataTypeIds.Structure);
        }
    }
}
