using System;
using Obtanix.Utility;

namespace Obtanix.Servlink.Request
{
    /// <summary>
    /// Servlink request sent to invoke read of untyped bytes. 
    /// 
    /// Some data cannot be read by reading integers as it is not in integer format.
    /// An example that currently exists is the trace buffer contents.
    /// 
    /// The ReadBytes contains two phases, where the first phase is in place to establish a successful communication path
    /// and provide Servlink host with information required to be able to fulfill phase 2, the actual request for data.
    ///  </summary>
    public sealed class ReadBytes : Request
    {
        /// <summary>
		/// Servlink request sent to invoke read of untyped bytes.
        /// Available to configure this instance for the first part of the request.
        ///  </summary>
        /// <param name="handle">Parameter address (or Unknown handle flag "0")</param>
		/// <param name="beginIndex">"0" indicates the first phase, the request to communicate with ServLink to know the byte count.
		/// This is to indicate the actual begin index in phase 2, the request to communicate with ServLink to obtain the beginning of the data bytes.</param>
        /// <param name="desiredCount">"0" indicates the first phase, the request to communicate with ServLink to know the byte count.
		/// This is to indicate the actual desired count in phase 2, the request to communicate with ServLink to obtain the desired data bytes.</param>
        /// <param name="finished">Delegate to call when request is complete.</param>
		public ReadBytes(uint handle, uint beginIndex, uint desiredCount, FinishedDelegate finished)
			: base(finished)
		{
			_handle = handle;
			_beginIndex = beginIndex;
			_desiredCount = desiredCount;
		}


        protected override byte Identifier
        {
            get { return ReadBytesId; }
        }

        /// <summary>
        /// First data index passed to ReadBytes constructor. 
        /// </summary>
        public uint BeginIndex
        {
            get { return _beginIndex; }
        }

        /// <summary>
        /// Specifies the number of bytes available.
        /// </summary>
        public uint BytesAvailable
        {
            get { return _bytesAvailable; }
        }

        /// <summary>
        /// Specifies the trace buffer data type.
        /// </summary>
        public DataTypes DataType
        {
            get { return _dataType; }
        }

        /// <summary>
        /// Returns the actual data bytes, which could be the trace buffer.
        /// </summary>
        public byte[] Bytes
        {
            get { return _bytes; }
	    }

        /// <summary>
        /// Deserializes the remaining reply data from a stream.
        /// </summary>
        /// <param name="inStream">data stream to read from.</param>
        protected override void ReadReplyArguments(DataStream inStream)
        {
            // A desired count of zero marks the first phase, whose reply holds the available byte
            // count and the data type. Any other count means the data phase.
            if (_desiredCount == 0)
            {
                _bytesAvailable = inStream.ReadUInt32();

                uint nrOfDataType = inStream.ReadUInt32();
                // A data type value outside DataTypes leaves DataType as Undefined and fails the
                // reply with a FormatException.
                if (!Enum.IsDefined(typeof(DataTypes), nrOfDataType))
                {
                    _dataType = DataTypes.Undefined;
                    throw new FormatException("Unknown datatype in Read Bytes request.");
                }
                _dataType = (DataTypes) nrOfDataType;
            }
            else
            {
                // Second phase of readBytes request:
                // _desiredCount is preserved and the actual data bytes are saved in _bytes[]
                int bytesLeft = (int)(inStream.Length - inStream.Position);
                // The data phase takes every remaining reply byte, so the array length follows the
                // reply rather than _desiredCount.
                _bytes = new byte[bytesLeft];
                inStream.EncodedStream.Read(_bytes, 0, bytesLeft);
            }            
        }

        /// <summary>
        /// Serializes the remaining request data to a stream.
        /// </summary>
        /// <param name="outStream">data stream to write to.</param>
        /// 
        /// Phase 1: 
        ///      first message to servLink to get information [_bytesAvailable] 
        ///      and data type [_dataType].
        /// Phase 2:
        ///      second message to servlink to get data from the index "_beginIndex", for the number of desired bytes - "_desiredCount".
        /// 
        protected override void WriteRequestArguments(DataStream outStream)
        {
            // Both phases send the same 12-byte layout: handle, begin index and desired count,
            // each 4 bytes. Only the values tell the phases apart.
            outStream.WriteUInt32(_handle);
            outStream.WriteUInt32(_beginIndex);
            outStream.WriteUInt32(_desiredCount);
        }

        public enum DataTypes : uint
        {
            /// <summary>
            /// Zero is reserved for the unknown case, so GZippedXml takes the value 1.
            /// </summary>
            Undefined = 0,
            GZippedXml
        };

        private readonly uint _handle;
        private readonly uint _beginIndex;
        private readonly uint _desiredCount;
        /// <summary>
        /// Zero until a first-phase reply has been read.
        /// </summary>
        private uint _bytesAvailable;
        private DataTypes _dataType;
        /// <summary>
        /// Starts empty, so Bytes is never null, even after a first-phase reply.
        /// </summary>
        private byte[] _bytes = new byte[0];
    }
}
