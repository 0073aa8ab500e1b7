using System;
using System.IO;
using Obtanix.DataAccess;
using Obtanix.Utility;

namespace Obtanix.Servlink.Tcp
{
    /// <summary>
    /// A SentMessageExchange is a 'tracking' object (maintains state information) that
    /// starts with a IMessageExchange from the client.  The SentMessageExchange obtains
    /// the request bytes by calling the exchange's WriteRequestTo(), sends them, and once
    /// the reply has been stored, hands it to the exchange to parse.
    /// </summary>
    public sealed class SentMessageExchange
    {
        private readonly IMessageExchange _exchange;
        private readonly int _timeoutDuration;
        private readonly Packet _outPacket;

        private DateTime _timeoutTime;
        private DataStream _replyDataStream;

        /// <summary>
        /// Constructs a SentMessageExchange
        /// </summary>
        public SentMessageExchange(IMessageExchange exchange, int timeoutDuration)
        {
            _exchange = exchange;
            _timeoutDuration = timeoutDuration;
            // The request bytes are captured once, at construction, so later changes to the
            // exchange do not alter what is sent.
            _outPacket = Packet.CreateMessage(ExchangeRequestAsByteArray);
        }

        /// <summary>
        /// Returns true if this exchange has timed out.  Only valid if
        /// the exchange has been sent.
        /// </summary>
        public bool IsTimedout
        {
            get
            {
                // Once a reply is stored, the exchange never counts as timed out.
                if (_replyDataStream != null)
                {
                    return false;
                }

                // Before Send, _timeoutTime is still default(DateTime), so this reports true.
                return DateTime.Now.CompareTo(_timeoutTime) >= 0;
            }
        }

        /// <summary>
        /// Writes the request packet to the given output stream and starts
        /// the timeout period.
        /// </summary>
        public void Send(Stream output)
        {
            try
            {
                _outPacket.WriteTo(output);
                // The deadline is set only after the write succeeds. With a duration of 2000, the
                // exchange times out two seconds after sending.
                _timeoutTime = DateTime.Now.AddMilliseconds(_timeoutDuration);
            }
            catch (IOException x)
            {
                // Adds the type name but keeps the original as the inner exception. Other
                // exception types pass through unwrapped.
                throw new IOException(GetType() + ".send( ) failure", x);
            }
        }

        /// <summary>
        /// Provides the reply object that was received related to this exchange.
        /// </summary>
        public void StoreReply(DataStream replyDataStream)
        {
            _replyDataStream = replyDataStream;
        }

        public void DeliverReply()
        {
            // An aborted exchange is never handed its reply, and the stored reply is dropped.
            if (_exchange.Aborted)
            {
                return;
            }

            // Requires StoreReply first: with no stored reply, the length check below dereferences
            // null.
            _exchange.ReadReplyFrom(_replyDataStream);

            // Unread trailing bytes are only traced, not treated as an error.
            if (_replyDataStream.Length > _replyDataStream.Position)
            {
                System.Diagnostics.Trace.WriteLine("Reply was longer than expected");
            }
        }

        public override string ToString()
        {
            return _exchange.ToString();
        }

        private byte[] ExchangeRequestAsByteArray
        {
            get
            {
                MemoryDataStream dataStream = new MemoryDataStream(false, true);
                _exchange.WriteRequestTo(dataStream);
                return dataStream.EncodedData;
            }
        }
    }
}
