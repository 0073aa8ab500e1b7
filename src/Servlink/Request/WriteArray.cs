using System;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Obtanix.Utility;

namespace Obtanix.Servlink.Request
{
    /// <summary>
    /// Servlink request sent to invoke array write. Use ValuesByteCountLimit to determine how many array elements that 
    /// can be contained in one request.
    /// </summary>
    internal sealed class WriteArray : Request
    {
        /// <summary>
        /// Servlink request sent to invoke array write. 
        /// </summary>
        /// <param name="handle">Address of first parameter element.</param>
        /// <param name="descriptor">Data type descriptor used to encode values for transmission.</param>
        /// <param name="beginIndex">Index of first array element to be written.</param>
        /// <param name="values">Values to be written.</param>
        /// <param name="finished">Delegate to call when request is complete.</param>
        public WriteArray(uint handle, IDataTypeDescriptor descriptor, uint beginIndex, TextValue[] values, FinishedDelegate finished)
            :
            base(finished)
        {
            _handle = handle;
            _descriptor = descriptor;
            _beginIndex = beginIndex;
            _values = values;
        }

        /// <summary>
        /// While constructing a WriteArray request, ValuesByteCountLimit should be used to determine how large values 
        /// array can be. Data that is requested to be written must not exceed this value. 
        /// Note that the request may be smaller than the argument, it will never be larger. If the request's size is 
        /// exact matches the limit, the values written will start at an address that is a multiple of 4.  
        /// </summary>
        /// <param name="requestByteCountLimit"></param>
        /// <returns></returns>
        public static int ValuesByteCountLimit(int requestByteCountLimit)
        {
            // These sizes must match the header written in WriteRequestArguments: a 4-byte handle,
            // a 16-bit begin index and a 16-bit element count.
            const byte handleSize = 4;
            const ushort beginIndexSize = 2;
            const ushort numberOfDataElementSize = 2;

            // The 8 header bytes are subtracted from the request limit. For example, a limit of
            // 123 leaves 115 bytes for encoded values. A limit below 8 gives a negative result, so
            // no values fit.
            return requestByteCountLimit - handleSize - beginIndexSize - numberOfDataElementSize;
        }

        protected override byte Identifier
        {
            get { return WriteArrayId; }
        }


        /// <summary>
        /// First array element index passed to WriteArray constructor.
        /// </summary>
        public uint BeginIndex
        {
            get { return _beginIndex; }
        }

        /// <summary>
        /// Array values passed to WriteArray constructor.
        /// </summary>
        public TextValue[] Values
        {
            get { return _values; }
        }


        /// <summary>
        /// Serializes the remaining request data to a stream.
        /// </summary>
        /// <param name="outStream">data stream to write to.</param>
        protected override void WriteRequestArguments(DataStream outStream)
        {
            outStream.WriteUInt32(_handle);
            // Begin index and count are truncated to 16 bits, so an index above 65535 or more than
            // 65535 values would be sent wrapped.
            outStream.WriteUInt16((ushort) _beginIndex);
            outStream.WriteUInt16((ushort) _values.Length);
            // Values are encoded in array order by the one descriptor, so all elements must share
            // its data type. Their encoded size must stay within ValuesByteCountLimit.
            Array.ForEach(_values, value => _descriptor.WriteValueToStream(value, outStream));
        }

        private readonly uint _handle;
        private readonly IDataTypeDescriptor _descriptor;
        private readonly uint _beginIndex;
        private readonly TextValue[] _values;
    }
}
