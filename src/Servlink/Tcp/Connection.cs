/*
 * Runs a Servlink link over one TCP client. The constructor sends a connect packet and blocks
 * until the Reader calls AcceptConnect, which supplies the byte limits, or until the link fails.
 * After that, Send queues exchanges by priority and SendNext keeps at most one request on the
 * wire. AcceptMessage stores each reply, posts its delivery to the synchronizing object and sends
 * the next request. A timer checks the outstanding request for a timeout; a timeout or a transport
 * error marks the link failed, and the connection disposes itself before raising
 * CommunicationFailed. One lock guards the state shared by the caller, reader and timer threads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Obtanix.DataAccess;
using Obtanix.Utility;

namespace Obtanix.Servlink.Tcp
{
    /// <summary>
    /// A Servlink link over TCP: the connect packet exchange, then one request packet at a time
    /// (in priority order, lowest number first), replies delivered on the synchronizing object.
    /// </summary>
    internal sealed class Connection : IConnection, Reader.IListener
    {
        private const int ClientBufferSize = 4096;
        private const int ConnectTimeout = 5000;
        private const int DefaultTimeout = 3000;
        /// <summary>
        /// 9000 ms, used for exchanges whose IsLarge is true.
        /// </summary>
        private const int LargeExchangeTimeout = 3 * DefaultTimeout;
        /// <summary>
        /// Used for every exchange while AllowSlowReplies is set, whatever its size.
        /// </summary>
        private const int SlowReplyTimeout = 60000;
        private const int CheckInterval = 100;

        private readonly object _lock = new object();
        /// <summary>
        /// Kept sorted by priority, lowest first; equal priorities stay in the order they were
        /// sent.
        /// </summary>
        private readonly List<KeyValuePair<int, IMessageExchange>> _pendingExchanges = new List<KeyValuePair<int, IMessageExchange>>();
        /// <summary>
        /// Set by AcceptConnect, or by Fail so the constructor stops waiting.
        /// </summary>
        private readonly ManualResetEvent _connectReceived = new ManualResetEvent(false);
        private readonly ISynchronizeInvoke _synchronizingObject;
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly Reader _reader;
        private readonly Timer _timer;
        /// <summary>
        /// The one exchange waiting for its reply, or null.
        /// </summary>
        private SentMessageExchange _sentExchange;
        private bool _isDisposed;
        /// <summary>
        /// Once set, SendNext sends nothing more and Fail does nothing.
        /// </summary>
        private bool _hasFailed;
        private int _requestByteCountLimit;
        private int _replyByteCountLimit;

        // Diagnostic variables
        private int _sentCount;
        private int _receivedCount;
        private int _timeoutCount;
        private int _transportErrorCount;

        /// <summary>
        /// Opens the link over a connected client: sends the connect packet and waits for the device's.
        /// </summary>
        public Connection(TcpClient client, ISynchronizeInvoke synchronizingObject)
        {
            _client = client;
            _client.NoDelay = true;
            _synchronizingObject = synchronizingObject;
            _stream = client.GetStream();
            _reader = new Reader(_stream, this);
            Packet.CreateConnect(ClientBufferSize, ClientBufferSize).WriteTo(_stream);
            // _hasFailed is checked too, because Fail also sets the event; a timeout after 5000 ms
            // or a failure disposes the connection and throws.
            if (!_connectReceived.WaitOne(ConnectTimeout) || _hasFailed)
            {
                Dispose();
                throw new IOException("The device did not answer the connect packet.");
            }
            // Started only after the connect exchange, which is why Dispose checks for null.
            _timer = new Timer(CheckTimeouts, null, CheckInterval, CheckInterval);
        }

        public void Dispose()
        {
            lock (_lock)
            {
                // Makes Dispose safe to call more than once, from IndicateCommunicationFailed as
                // well as from the owner.
                if (_isDisposed)
                    return;
                _isDisposed = true;
                _pendingExchanges.Clear();
                _sentExchange = null;
            }
            if (_timer != null)
                _timer.Dispose();
            if (_reader != null) // null when the link closed while the constructor was making it
                _reader.Dispose();
            _client.Close();
            // Clears handlers, so a failure posted earlier raises nothing after disposal.
            CommunicationFailed = null;
        }

        public event Action CommunicationFailed;
        /// <summary>Not raised: a lost TCP link is reported by CommunicationFailed.</summary>
        public event Action ReconnectionStarted
        {
            add { }
            remove { }
        }

        public int RequestByteCountLimit
        {
            get { return _requestByteCountLimit; }
        }

        public int ReplyByteCountLimit
        {
            get { return _replyByteCountLimit; }
        }

        public bool AllowSlowReplies { get; set; }

        public string CommunicationStatistics
        {
            get
            {
                return "Statistics for this connection:\n Sent " + _sentCount + "\n" +
                    " Received " + _receivedCount + "\n" +
                    " Timeouts " + _timeoutCount + "\n" +
                    " Transport Errors " + _transportErrorCount;
            }
        }

        public int TotalErrorCount
        {
            get { return _timeoutCount + _transportErrorCount; }
        }

        public bool IsOwner
        {
            get { return true; }
        }

        public bool HasPendingExchanges
        {
            get
            {
                lock (_lock)
                    return _sentExchange != null || _pendingExchanges.Count > 0;
            }
        }

        public void Send(IMessageExchange exchange)
        {
            Send(exchange, 250);
        }

        public void Send(IMessageExchange exchange, int priority)
        {
            lock (_lock)
            {
                if (_isDisposed)
                {
                    Trace.WriteLine(GetType() + ".Send() called after Dispose().");
                    return;
                }
                // With priorities [100, 250, 250, 300], a new 250 gets index 3: after the existing
                // 250s and before 300. An empty queue gives -1 + 1 = 0.
                int index = _pendingExchanges.FindLastIndex(pending => pending.Key <= priority) + 1;
                _pendingExchanges.Insert(index, new KeyValuePair<int, IMessageExchange>(priority, exchange));
                // Goes out at once when no request is outstanding; otherwise it waits for
                // AcceptMessage.
                SendNext();
            }
        }

        public void AbortMessageExchange(IMessageExchange exchange)
        {
            // An exchange already on the wire stays as _sentExchange until its reply or timeout; a
            // queued one is removed, and SendNext skips aborted ones anyway.
            if (exchange.IsFinished)
                return;
            exchange.Abort();
            lock (_lock)
                _pendingExchanges.RemoveAll(pending => pending.Value == exchange);
        }

        public void AcceptConnect(DataStream serviceData)
        {
            // The device's two 16-bit limits are read in order: request first, then reply.
            _requestByteCountLimit = serviceData.ReadUInt16();
            _replyByteCountLimit = serviceData.ReadUInt16();
            _connectReceived.Set();
        }

        public void AcceptMessage(DataStream serviceData)
        {
            SentMessageExchange sent;
            lock (_lock)
            {
                sent = _sentExchange;
                // Cleared first, so a reply with nothing outstanding, or one arriving after
                // disposal, is dropped.
                _sentExchange = null;
                if (_isDisposed || sent == null)
                    return;
                _receivedCount++;
                sent.StoreReply(serviceData);
                // Delivery is posted before SendNext runs, so it is queued ahead of any failure
                // that sending the next request posts.
                Invoke(delegate { DeliverReply(sent); }); // before a failure of the next send
                SendNext();
            }
        }

        public void AcceptTransportError()
        {
            lock (_lock)
            {
                _transportErrorCount++;
                Fail("transport error");
            }
        }

        // Called with _lock held.
        private void SendNext()
        {
            // Loops until one request is in flight, the queue is empty or the link has failed.
            while (_sentExchange == null && _pendingExchanges.Count > 0 && !_hasFailed)
            {
                IMessageExchange exchange = _pendingExchanges[0].Value;
                _pendingExchanges.RemoveAt(0);
                if (exchange.Aborted)
                    continue;
                // For example, with AllowSlowReplies false and IsLarge true, the timeout is 9000
                // ms.
                int timeout = AllowSlowReplies ? SlowReplyTimeout : exchange.IsLarge ? LargeExchangeTimeout : DefaultTimeout;
                SentMessageExchange sent;
                try
                {
                    // A request that cannot be built is finished without failing the link, and the
                    // loop moves on to the next exchange.
                    sent = new SentMessageExchange(exchange, timeout);
                }
                catch (Exception e)
                {
                    Trace.WriteLine("Request " + exchange + " not sent: " + e.Message, "Servlink.Tcp");
                    IMessageExchange unsent = exchange;
                    Invoke(delegate { unsent.ReadReplyFrom(new MemoryDataStream(false, true)); }); // finishes it as failed
                    continue;
                }
                try
                {
                    // A write error fails the whole link, and the exchange is never recorded as
                    // sent.
                    sent.Send(_stream);
                }
                catch (Exception e)
                {
                    _transportErrorCount++;
                    Fail(e.Message);
                    return;
                }
                _sentExchange = sent;
                _sentCount++;
            }
        }

        private void CheckTimeouts(object state)
        {
            lock (_lock)
            {
                if (_isDisposed || _hasFailed)
                    return;
                // Only the outstanding request can time out; queued exchanges have no deadline.
                if (_sentExchange != null && _sentExchange.IsTimedout)
                {
                    _timeoutCount++;
                    Fail("no reply to " + _sentExchange);
                }
            }
        }

        // Called with _lock held.
        private void Fail(string reason)
        {
            if (_hasFailed || _isDisposed)
                return;
            _hasFailed = true;
            _connectReceived.Set(); // the constructor waits no longer for the connect packet
            Trace.WriteLine("Communication failed: " + reason, "Servlink.Tcp");
            // Posted rather than called, because Fail runs with the lock held on the reader or
            // timer thread.
            Invoke(IndicateCommunicationFailed);
        }

        private void IndicateCommunicationFailed()
        {
            if (_isDisposed)
                return;
            // Copied before Dispose, which clears CommunicationFailed.
            Action failed = CommunicationFailed;
            Dispose();
            if (failed != null)
                failed();
        }

        private void DeliverReply(SentMessageExchange sent)
        {
            if (_isDisposed)
                return;
            try
            {
                // Exceptions from reply handlers are traced and go no further, so they cannot
                // break the synchronizing thread.
                sent.DeliverReply();
            }
            catch (Exception e)
            {
                Trace.WriteLine(e, "Servlink.Tcp");
            }
        }

        private void Invoke(Action action)
        {
            try
            {
                // Failures to post, for example when the target can no longer accept work, are
                // only traced.
                _synchronizingObject.BeginInvoke(action, null);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e, "Servlink.Tcp");
            }
        }
    }
}
