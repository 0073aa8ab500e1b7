using System.IO;

namespace Obtanix.Servlink.Tcp
{
    public sealed class Packet
    {
        public const int MinimumRequestPacketSize = 3;

        public enum TypeId : int
        {
            Connect = 0x00,
            Request = 0x01
        };

        /// <summary>
        /// Creates a Servlink connect packet.  Used to instruct the Server
        /// to instantiate a new Servlink Tcp.Connection and associate it with the Tcp.Server.
        /// </summary>
		public static Packet CreateConnect(int inBufferSize, int outBufferSize)
		{
			// Each size is written as two big-endian bytes, so only values up to 65535 fit; 1024
			// becomes 0x04, 0x00.
			byte[ ] serviceData={(byte)( inBufferSize >> 8),(byte)( inBufferSize & 0xff),
			                     (byte)(outBufferSize >> 8),(byte)(outBufferSize & 0xff)};
			return new Packet(TypeId.Connect, serviceData);
		}

        /// <summary>
        /// Creates a message packet that can be sent using the Servlink connection.
        /// </summary>
        public static Packet CreateMessage(byte[ ] serviceData)
        {
			return new Packet(TypeId.Request, serviceData);
        }

        /// <summary>
        /// Serializes the packet.
        /// </summary>
		public void WriteTo(Stream outStream)
		{
			// The frame is one channel byte, then a two-byte big-endian length, then the payload.
			// This 3-byte header equals MinimumRequestPacketSize. A 5-byte Request payload is sent
			// as 01 00 05 followed by those 5 bytes.
			outStream.WriteByte((byte)_channelId);
			WriteDataSize(outStream);
			outStream.Write(_serviceData,0,_serviceData.Length);
			// Flushing here keeps a buffered stream from holding the packet back.
			outStream.Flush();
		}

		private void WriteDataSize(Stream outStream)
		{
            outStream.WriteByte((byte)(_serviceData.Length >> 8));
            outStream.WriteByte((byte)(_serviceData.Length & 0xff));
		}

        #region Private Struct Members
		private readonly TypeId _channelId;
		private readonly byte[ ] _serviceData;
        #endregion

        #region Private Constructor
		private Packet(TypeId channelId, byte[ ] serviceData)
		{
			_channelId=channelId;
			_serviceData=serviceData;
		}
        #endregion
    }
}
