using Obtanix.Utility;

namespace Obtanix.Sid.Descriptors
{
    /// <summary>
    /// Encodes and decodes the values of one Servlink data type.
    /// </summary>
    public interface IDataTypeDescriptor
    {
        /// <summary>
        /// Bytes of one encoded value (a string: its maximum length plus the terminating zero).
        /// </summary>
        int ByteCount { get; }

        TextValue ReadValueFromStream(DataStream inStream);

        void WriteValueToStream(TextValue value, DataStream outStream);

        /// <summary>
        /// Writes the type id byte (ServlinkDataTypeIds), as WriteValue sends it before the value.
        /// </summary>
        void WriteServlinkTypeIdToStream(DataStream outStream);
    }

    /// <summary>
    /// A number type: has a range (a symbol table's read-write entry carries its minimum and maximum).
    /// </summary>
    public interface INumericDescriptor : IDataTypeDescriptor
    {
    }

    public delegate IDataTypeDescriptor DescriptorBuilderDelegate(byte typeId);
}
