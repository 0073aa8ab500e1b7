using Obtanix.Utility;

namespace Obtanix.Servlink.Request.Programming
{
    /// <summary>
    /// Class used to write programming image to ECU in Servlink Programming Mode
    /// </summary>
    public class WriteToProgramMemory : Request
    {
        /// <summary>
        /// Class used to write programming image to ECU in Servlink Programming Mode
        /// </summary>
        /// <param name="addr"> Address to write</param>
        /// <param name="data">array of data to write</param>
        /// <param name="finished">finished</param>
        public WriteToProgramMemory(uint addr, byte[] data, FinishedDelegate finished)
            :
            base(finished)
        {
            _addr = addr;
            _data = data;
        }

        private readonly uint _addr;
        private readonly byte[] _data;


        protected override byte Identifier { get { return WriteToProgramMemoryId; } }

        /// <summary>
        /// Serializes the remaining request data to a stream.
        /// </summary>
        /// <param name="outStream">data stream to write to.</param>
        protected override void WriteRequestArguments(DataStream outStream)
        {
            // Layout is a 4-byte address, a 2-byte length, then the raw bytes. Example: 3 data
            // bytes give 9 argument bytes.
            outStream.WriteUInt32(_addr);
            // The length field is 16 bits wide, so data must be at most 65535 bytes long to be
            // described correctly.
            outStream.WriteUInt16((ushort)_data.Length);
            for (int i = 0; i < _data.Length; i++)
            {
                outStream.WriteUInt8(_data[i]);
            }
        }
    }
}
