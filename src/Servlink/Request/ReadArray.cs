using System;
using System.Collections.Generic;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Obtanix.Utility;

namespace Obtanix.Servlink.Request
{
    /// <summary>
    /// Servlink request sent to invoke array read. 
    /// </summary>
    [Serializable]
    internal sealed class ReadArray : Request
    {
        /// <summary>
        /// The count is sent as a 16-bit field, so 65535 is the largest count that can be
        /// requested.
        /// </summary>
        public const int MaxReadCount = ushort.MaxValue;

        /// <summary>
        /// Servlink request sent to invoke array read. 
        /// </summary>
        /// <param name="handle">Memory address of first parameter element.</param>
        /// <param name="descriptor">Data type descriptor used to serialize value for transmission, and deserialize received value.</param>
        /// <param name="beginIndex">First array index</param>
        /// <param name="readCount">Number of elements to read.</param>
        /// <param name="finished">Delegate to call when request is complete.</param>
        public ReadArray(uint handle, IDataTypeDescriptor descriptor, int beginIndex, int readCount, FinishedDelegate finished)
            : base(finished)
        {
            _handle = handle;
            _descriptor = descriptor;
            // Index and count are stored as 16-bit values; larger ints keep only their low 16
            // bits.
            _beginIndex = (ushort) beginIndex;
            _readCount = (ushort) readCount;
        }


        protected override byte Identifier
        {
            get { return ReadArrayId; }
        }


        /// <summary>
        /// Array read result delivered by ECU. Can contain fewer than readCount elements if readCount exceeds maximum 
        /// value imposed by Servlink connection. 
        /// </summary>
        public TextValue[] Values
        {
            // Null until a reply has been read.
            get { return _arrayValues; }
        }

        /// <summary>
        /// First array index passed to ReadArray constructor. 
        /// </summary>
        public int BeginIndex
        {
            get { return _beginIndex; }
        }


        /// <summary>
        /// Deserializes the remaining reply data from a stream.
        /// </summary>
        /// <param name="inStream">data stream to read from.</param>
        protected override void ReadReplyArguments(DataStream inStream)
        {
            var valueList = new List<TextValue>();

            // The number of elements comes from the reply length, not from readCount, so getting
            // fewer values than requested is normal.
            while (inStream.Position < inStream.Length)
            {
                var value = _descriptor.ReadValueFromStream(inStream);
                valueList.Add(value);
            }

            _arrayValues = valueList.ToArray();
        }

        /// <summary>
        /// Serializes the remaining request data to a stream.
        /// </summary>
        /// <param name="outStream">data stream to write to.</param>
        protected override void WriteRequestArguments(DataStream outStream)
        {
            // Layout is a 4-byte handle, a 2-byte begin index and a 2-byte count: 8 argument bytes
            // in all.
            outStream.WriteUInt32(_handle);
            outStream.WriteUInt16(_beginIndex);
            outStream.WriteUInt16(_readCount);
        }

        public enum Result
        {
            /// <summary>
            /// Names the status value 0x02 as an invalid begin index.
            /// </summary>
            InvalidBeginIndex = 0x02
        }

        private readonly uint _handle;
        private readonly ushort _beginIndex;
        private readonly ushort _readCount;
        private readonly IDataTypeDescriptor _descriptor;

        private TextValue[] _arrayValues;
    }
}
