using Obtanix.Utility;

namespace Obtanix.DataAccess
{
    public delegate void MessageExchangedFinishedDelegate(IMessageExchange exchange);

    /// <summary>
    /// One request and its reply, as a connection sends and delivers it.
    /// </summary>
    public interface IMessageExchange
    {
        event MessageExchangedFinishedDelegate Finished;

        /// <summary>True when the exchange may take longer than usual (the connection waits longer).</summary>
        bool IsLarge { get; }
        bool Aborted { get; }
        bool IsFinished { get; }

        void Abort();
        void WriteRequestTo(DataStream outStream);
        void ReadReplyFrom(DataStream inStream);
    }
}
