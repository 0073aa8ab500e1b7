// Stand-in for the shared serial-port server and its client, which cannot be had here: the frames of its
// serial link (the device stand-in in stubs/ServlinkDevice compiles this file in).
//   frame = 0x7E, escaped body, 0x7E; inside the body 0x7E and 0x7D are sent as 0x7D, (b ^ 0x20).
//   body  = kind u8, exchange id u16, payload, CRC-16/CCITT-FALSE u16 over kind..payload (big-endian numbers).
//   kinds: 1 Connect (payload u32 baud), 2 ConnectReply (u8 maxExchangeCount, u16 maxDeviceIn, u16 maxDeviceOut),
//          3 Request (Servlink request bytes), 4 Reply (Servlink reply bytes), 5 Resend (device saw a bad CRC).
using System.Collections.Generic;

namespace Obtanix.Servlink.Serial
{
    internal static class SerialFrame
    {
        public const byte Flag = 0x7E;
        public const byte Escape = 0x7D;
        public const byte Connect = 0x01;
        public const byte ConnectReply = 0x02;
        public const byte Request = 0x03;
        public const byte Reply = 0x04;
        public const byte Resend = 0x05;
        public const int HeaderLength = 3;
        public const int MinimumBodyLength = HeaderLength + 2;

        public static byte[] Encode(byte kind, ushort exchangeId, byte[] payload)
        {
            var body = new List<byte>(payload.Length + MinimumBodyLength) {kind, (byte) (exchangeId >> 8), (byte) exchangeId};
            body.AddRange(payload);
            ushort crc = Crc16(body, body.Count);
            body.Add((byte) (crc >> 8));
            body.Add((byte) crc);
            var frame = new List<byte>(body.Count + 8) {Flag};
            foreach (byte b in body)
            {
                if (b == Flag || b == Escape)
                {
                    frame.Add(Escape);
                    frame.Add((byte) (b ^ 0x20));
                }
                else
                    frame.Add(b);
            }
            frame.Add(Flag);
            return frame.ToArray();
        }

        /// <summary>CRC-16/CCITT-FALSE: polynomial 0x1021, initial 0xFFFF, not reflected.</summary>
        public static ushort Crc16(IList<byte> data, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= (ushort) (data[i] << 8);
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 0x8000) != 0 ? (ushort) ((crc << 1) ^ 0x1021) : (ushort) (crc << 1);
            }
            return crc;
        }

        public static bool HasValidCrc(byte[] body)
        {
            int count = body.Length - 2;
            return Crc16(body, count) == (ushort) ((body[count] << 8) | body[count + 1]);
        }

        public static ushort ExchangeId(byte[] body)
        {
            return (ushort) ((body[1] << 8) | body[2]);
        }

        public static byte[] Payload(byte[] body)
        {
            var payload = new byte[body.Length - MinimumBodyLength];
            System.Array.Copy(body, HeaderLength, payload, 0, payload.Length);
            return payload;
        }
    }

    /// <summary>Collects unescaped frame bodies from received bytes; bytes outside frames are skipped.</summary>
    internal sealed class FrameReader
    {
        private readonly List<byte> _body = new List<byte>();
        private readonly Queue<byte[]> _bodies = new Queue<byte[]>();
        private bool _inFrame;
        private bool _escaped;

        public void Add(byte[] data, int count)
        {
            for (int i = 0; i < count; i++)
            {
                byte b = data[i];
                if (b == SerialFrame.Flag)
                {
                    // An empty body means this flag opens a frame; otherwise it closes one.
                    if (_inFrame && _body.Count > 0)
                    {
                        _bodies.Enqueue(_body.ToArray());
                        _inFrame = false;
                    }
                    else
                        _inFrame = true;
                    _body.Clear();
                    _escaped = false;
                }
                else if (!_inFrame)
                    continue;
                else if (b == SerialFrame.Escape)
                    _escaped = true;
                else
                {
                    _body.Add(_escaped ? (byte) (b ^ 0x20) : b);
                    _escaped = false;
                }
            }
        }

        public byte[] Next()
        {
            return _bodies.Count > 0 ? _bodies.Dequeue() : null;
        }

        public void Clear()
        {
            _bodies.Clear();
            _body.Clear();
            _inFrame = false;
            _escaped = false;
        }
    }
}
