/*
 * Base for single-value data types: it stores a one-byte Servlink type id and a fixed byte size.
 * Subclasses supply the value encoding in ReadValueFromStream and WriteValueToStream.
 * WriteServlinkTypeIdToStream writes the stored id as one byte.
 */
using Obtanix.Utility;

namespace Obtanix.Sid.Descriptors
{
    /// <summary>
    /// A single-value data type with its Servlink type id.
    /// </summary>
    public abstract class BasicDataTypeDescriptor : IDataTypeDescriptor
    {
        private readonly byte _typeId;
        private readonly int _byteCount;

        protected BasicDataTypeDescriptor(byte typeId, int byteCount)
        {
            _typeId = typeId;
            _byteCount = byteCount;
        }

        /// <summary>
        /// Virtual, so a subclass can report a size other than the one given to the constructor.
        /// </summary>
        public virtual int ByteCount
        {
            get { return _byteCount; }
        }

        public abstract TextValue ReadValueFromStream(DataStream inStream);

        public abstract void WriteValueToStream(TextValue value, DataStream outStream);

        public void WriteServlinkTypeIdToStream(DataStream outStream)
        {
            outStream.WriteUInt8(_typeId);
        }
    }
}
