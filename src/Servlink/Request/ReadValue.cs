using System;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Obtanix.Utility;

namespace Obtanix.Servlink.Request
{
    /// <summary>
    /// Servlink request sent to invoke read of a parameter. 
    /// </summary>
    internal sealed class ReadValue : Request
    {
        /// <summary>
        /// Servlink request sent to invoke read of a parameter. 
        /// </summary>
        /// <param name="handle">Parameter address.</param>
        /// <param name="dataTypeDescriptor"></param>
        /// <param name="finished">Delegate to call when request is complete.</param>
        public ReadValue(uint handle, IDataTypeDescriptor dataTypeDescriptor, FinishedDelegate finished)
            : base(finished)
        {
            // The descriptor must match the parameter at the handle; otherwise the reply bytes are
            // decoded as the wrong type.
            _handle = handle;
            _dataTypeDescriptor = dataTypeDescriptor;
        }


        protected override byte Identifier
        {
            get { return ReadValueId; }
        }


        /// <summary>
        /// Value read from memory location.  
        /// </summary>
        public TextValue Value
        {
            get { return _value; }
        }

        /// <summary>
        /// Deserializes the remaining reply data from a stream.
        /// </summary>
        /// <param name="inStream">data stream to read from.</param>
        protected override void ReadReplyArguments(DataStream inStream)
        {
            // The whole reply is one value whose width and format come from the data type
            // descriptor. Value stays null until then.
            _value = _dataTypeDescriptor.ReadValueFromStream(inStream);
        }

        /// <summary>
        /// Serializes the remaining request data to a stream.
        /// </summary>
        /// <param name="outStream">data stream to write to.</param>
        protected override void WriteRequestArguments(DataStream outStream)
        {
            // Only the 4-byte handle is sent; the descriptor is used solely to decode the reply.
            outStream.WriteUInt32(_handle);
        }

        private readonly uint _handle;
        private TextValue _value;
        private IDataTypeDescriptor _dataTypeDescriptor;
    }
}
