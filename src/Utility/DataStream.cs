using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Obtanix.Utility
{
    /// <summary>
    /// Reads and writes numbers and zero-terminated strings on a stream (Servlink order: most significant byte
    /// first; isLittleEndian is ignored). Reads and writes go straight to EncodedStream, at its position.
    /// </summary>
    public class DataStream
    {
        private readonly Stream _stream;
        private readonly bool _ownsStream;

        public DataStream(Stream stream, bool isLittleEndian, bool ownsStream)
        {
            _stream = stream;
            // Close disposes the underlying stream only when this is true.
            _ownsStream = ownsStream;
        }

        public Stream EncodedStream
        {
            get { return _stream; }
        }

        public long Position
        {
            get { return _stream.Position; }
            set { _stream.Position = value; }
        }

        public long Length
        {
            get { return _stream.Length; }
        }

        /// <summary>
        /// Throws at the end of the stream instead of returning -1, as Stream.ReadByte does.
        /// </summary>
        public byte ReadUInt8()
        {
            int value = _stream.ReadByte();
            if (value < 0)
            {
                throw new EndOfStreamException("Read past the end of the data stream.");
            }
            return (byte)value;
        }

        public ushort ReadUInt16()
        {
            return (ushort)ReadNumber(2);
        }

        public uint ReadUInt32()
        {
            return ReadNumber(4);
        }

        public int ReadInt32()
        {
            // Bit pattern reinterpreted: bytes FF FF FF FE read as -2.
            return unchecked((int)ReadNumber(4));
        }

        /// <summary>
        /// Reads a string that ends in a zero byte (or at the end of the stream).
        /// </summary>
        public string ReadString(Encoding encoding)
        {
            var bytes = new List<byte>();
            int value;
            // Stops at a zero byte, which is consumed but not kept, or at the end (-1). Reading
            // byte by byte leaves the stream just past the terminator.
            while ((value = _stream.ReadByte()) > 0)
            {
                bytes.Add((byte)value);
            }
            return encoding.GetString(bytes.ToArray());
        }

        public void WriteUInt8(byte value)
        {
            _stream.WriteByte(value);
        }

        public void WriteUInt16(ushort value)
        {
            WriteNumber(value, 2);
        }

        public void WriteUInt32(uint value)
        {
            WriteNumber(value, 4);
        }

        public void WriteInt32(int value)
        {
            WriteNumber(unchecked((uint)value), 4);
        }

        /// <summary>
        /// Writes the string's bytes followed by a zero byte.
        /// </summary>
        public void WriteString(string value, Encoding encoding)
        {
            // Null is written as just the zero byte. A zero character inside the string would end
            // it early when read back.
            byte[] bytes = encoding.GetBytes(value ?? String.Empty);
            _stream.Write(bytes, 0, bytes.Length);
            _stream.WriteByte(0);
        }

        /// <summary>
        /// Reads count bytes from the current position and writes them to target.
        /// </summary>
        public void MoveBytesTo(Stream target, int count)
        {
            var buffer = new byte[count];
            int read = 0;
            // Stream.Read may return fewer bytes than asked, so it loops. Ending early throws
            // before anything is written to target.
            while (read < count)
            {
                int n = _stream.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    throw new EndOfStreamException("Read past the end of the data stream.");
                }
                read += n;
            }
            target.Write(buffer, 0, count);
        }

        public void Close()
        {
            if (_ownsStream)
            {
                _stream.Dispose();
            }
        }

        private uint ReadNumber(int byteCount)
        {
            uint value = 0;
            for (int i = 0; i < byteCount; i++)
            {
                uint b = ReadUInt8();
                // Most significant byte first: 01 02 gives 0x0102, which is 258.
                value = (value << 8) | b;
            }
            return value;
        }

        private void WriteNumber(uint value, int byteCount)
        {
            for (int i = 0; i < byteCount; i++)
            {
                // For 4 bytes the shifts are 24, 16, 8, 0. Writing 258 with 2 bytes gives 01 02.
                _stream.WriteByte((byte)(value >> (8 * (byteCount - 1 - i))));
            }
        }
    }
}
