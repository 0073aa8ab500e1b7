using System;
using Obtanix.Sid.Descriptors;
using Obtanix.Utility;

namespace Obtanix.Servlink.Request
{
    /// <summary>
    /// Servlink request sent to invoke parameter write. 
    /// </summary>
    internal sealed class WriteValue : Request
    {
        /// <summary>
        /// Servlink request sent to invoke parameter write. To use this constructor, an encoding type descriptor must 
        /// be passed that is able to serialize and deserialize the data (make sure value's data type name matches the one of 
        /// the descriptor).
        /// </summary>
        /// <param name="servlinkHandle">Servlink memory address (handle) of the destination variable.</param>
        /// <param name="value">Sequence of binary data to write.</param>
        /// <param name="descriptor">Encoding type descriptor capable of serializing and deserializing value.</param>
        /// <param name="finished">Delegate to call when request is complete.</param>
        public WriteValue(uint servlinkHandle, DataStream value, IDataTypeDescriptor descriptor, FinishedDelegate finished)
            :
            base(finished)
        {
            _handle = servlinkHandle;
            _value = value;
            _descriptor = descriptor;
        }


        protected override byte Identifier
        {
            get { return WriteValueId; }
        }

        /// <summary>
        /// Retrieves the data that will be written to the parameter.  
        /// </summary>
        public DataStream Value
        {
            // Reading this property resets the stream position as a side effect, so a caller
            // partway through reading the stream loses its place.
            get
            {
                // Reset position before we return the value
                _value.Position = 0;
                return _value;
            }
        }


        /// <summary>
        /// Serializes the remaining request data to a stream.
        /// </summary>
        /// <param name="outStream">data stream to write to.</param>
        protected override void WriteRequestArguments(DataStream outStream)
        {
            outStream.WriteUInt32(_handle);
            // Wire order is handle, then the descriptor's type id, then the raw value bytes. The
            // device reads the data according to that type id.
            _descriptor.WriteServlinkTypeIdToStream(outStream);

            // Move the stream reader position to the beginning, since we do not know if anyone else has touched the 
            // position since this object was constructed (they shouldn't, but you never know). If we don't do this 
            // the reader which pops the data off the stream may end up with a zero length stream even if the 
            // stream contains data.
            _value.Position = 0;
            // Copies exactly Length bytes from position 0. The value must already be encoded for
            // the descriptor, because no conversion happens here.
            _value.MoveBytesTo(outStream.EncodedStream, (int)_value.Length);
        }

        public override bool Equals(object obj)
        {
            var writeValue = obj as WriteValue;
            if (writeValue == null) return false;

            // Equality compares only the handle and the DataStream by its own Equals. The
            // descriptor is not compared.
            return writeValue._handle.Equals(_handle) && writeValue._value.Equals(_value);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        private readonly uint _handle;
        private readonly DataStream _value;
        private readonly IDataTypeDescriptor _descriptor;
    }
}
