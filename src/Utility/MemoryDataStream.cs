using System.IO;

namespace Obtanix.Utility
{
    /// <summary>
    /// A DataStream over its own growing memory buffer.
    /// </summary>
    public class MemoryDataStream : DataStream
    {
        public MemoryDataStream(bool isLittleEndian, bool ownsStream)
            : base(new MemoryStream(), isLittleEndian, ownsStream)
        {
        }

        /// <summary>
        /// All the bytes written so far.
        /// </summary>
        public byte[] EncodedData
        {
            get { return ((MemoryStream)EncodedStream).ToArray(); }
        }
    }
}
