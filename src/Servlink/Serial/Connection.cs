/*
 * Wraps a SharedSerialClient as an IConnection. Send serializes a request and hands it to the
 * shared client under a ushort exchange id, then keeps the exchange in a dictionary until a
 * MessagesExchanged event brings back the reply for that id, which is decoded into the exchange.
 * Packet limits and timeouts are worked out once in the constructor from the device's reported
 * exchange count and byte counts. Diagnostic events feed error counters that
 * CommunicationStatistics reports and that are traced on disposal. A send failure or a reconnect
 * from the shared client disposes the connection, detaching every handler, before
 * CommunicationFailed or ReconnectionStarted is raised.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Obtanix.DataAccess;
using Obtanix.Utility;

namespace Obtanix.Servlink.Serial
{
   internal sealed class Connection : IConnection
   {
      /// <summary>
      /// Retry count passed to the shared client when AllowSlowReplies is true; RetryLimit is
      /// passed otherwise.
      /// </summary>
      private const byte UnlimitedRetries = 255;
      private const byte RetryLimit = 1;
      private delegate void DeliverRepliesDelegate();

      // Property fields
      private bool _isDisposed;
      private bool _retryForever;
      private readonly int _requestByteCountLimit;
      private readonly int _replyByteCountLimit;
      private ISynchronizeInvoke _synchronizingObject;
      private readonly SharedSerialClient _sharedSerialClient;

      // Variables for data reception and transmission
      private readonly Dictionary<ushort, IMessageExchange> _sentExchanges = new Dictionary<ushort, IMessageExchange>();
      /// <summary>
      /// Id that the next Send will use; IncrementExchangeId moves it on, wrapping past 65535 and
      /// skipping ids that are still pending.
      /// </summary>
      private ushort _exchangeId;
      /// <summary>
      /// Base of one second; the constructor adds 500 ms for each exchange the device reports.
      /// </summary>
      private readonly TimeSpan _defaultTimeout = TimeSpan.FromSeconds(1);
      /// <summary>
      /// Used for exchanges whose IsLarge is true and set to three times the default timeout.
      /// </summary>
      private readonly TimeSpan _largeExchangeTimeout;

      // Diagnostic variables
      private int _deviceInitiatedResendCounter;
      private int _resendCounter;
      private int _corruptCounter;
      private int _framingErrorCounter;

      // Constructor
      public Connection(SharedSerialClient sharedSerialClient, byte maxExchangeCount, ushort maxDeviceInByteCount,
         ushort maxDeviceOutByteCount, ISynchronizeInvoke synchronizingObject, bool isOwner)
      {
         _synchronizingObject = synchronizingObject;
         _sharedSerialClient = sharedSerialClient;
         _sharedSerialClient.MessagesExchanged += ExchangeMessagesCompleted;
         _sharedSerialClient.Reconnecting += Reconnecting;
         _sharedSerialClient.DiagnosticEvent += DiagnosticEvent;
         _sharedSerialClient.OwnershipAcquired += OwnershipAcquired;
         IsOwner = isOwner;

         // The device's input capacity is split evenly across its concurrent exchanges before
         // conversion, e.g. 256 bytes over 2 exchanges gives 128, and (128-2)/2-4 = 59 data bytes.
         _requestByteCountLimit = MinimumDataBytesInPacket(maxDeviceInByteCount/maxExchangeCount);
         // The reply limit uses the whole output byte count rather than a per-exchange share, and
         // falls back to the request limit when the device reports zero.
         _replyByteCountLimit = (maxDeviceOutByteCount > 0) ? MinimumDataBytesInPacket(maxDeviceOutByteCount) : _requestByteCountLimit;
         // For example, 4 exchanges give 1 s + 2000 ms = 3 s, so large exchanges get 9 s.
         _defaultTimeout += TimeSpan.FromMilliseconds(maxExchangeCount * 500);

         _largeExchangeTimeout = TimeSpan.FromSeconds(3*_defaultTimeout.TotalSeconds);
      }

      /// <summary>
      /// Repeated calls do nothing. Pending exchanges are dropped without a reply, and after this
      /// ExchangeMessagesCompleted ignores all replies.
      /// </summary>
      public void Dispose()
      {
         if (_isDisposed)
            return;
         _sentExchanges.Clear();
         _isDisposed = true;
         // Clearing the events here is why IndicateCommunicationFailed and Reconnecting copy the
         // handler before they call Dispose.
         CommunicationFailed = null;
         ReconnectionStarted = null;
         _synchronizingObject = null;
         _sharedSerialClient.MessagesExchanged -= ExchangeMessagesCompleted;
         _sharedSerialClient.Reconnecting -= Reconnecting;
         _sharedSerialClient.DiagnosticEvent -= DiagnosticEvent;
         _sharedSerialClient.OwnershipAcquired -= OwnershipAcquired;
         // The summary is traced only when at least one counter is nonzero.
         if (_resendCounter > 0 || _deviceInitiatedResendCounter > 0 || _corruptCounter > 0 || _framingErrorCounter > 0)
         {
            Trace.WriteLine(DateTime.Now.TimeOfDay + " Communication Errors");
            Trace.WriteLine("    Retries " + _resendCounter);
            Trace.WriteLine("    Device Initated Retries " + _deviceInitiatedResendCounter);
            Trace.WriteLine("    Corrupt Packets " + _corruptCounter);
            Trace.WriteLine("    Framing Errors " + _framingErrorCounter);
         }
      }

      public int RequestByteCountLimit
      {
         get { return _requestByteCountLimit; }
      }

      public int ReplyByteCountLimit
      {
         get { return _replyByteCountLimit; }
      }

      /// <summary>
      /// The retry count is read at each Send, so a change affects only exchanges sent afterwards.
      /// </summary>
      public bool AllowSlowReplies
      {
         get { return _retryForever; }
         set { _retryForever = value; }
      }

      public string CommunicationStatistics
      {
         get
         {
            return "Errors for this connection:\n Retries " + _resendCounter + "\n" +
               " Device Initated Retries " + _deviceInitiatedResendCounter + "\n" +
               " Corrupt Packets " + _corruptCounter + "\n" +
               " Framing Errors " + _framingErrorCounter;
         }
      }

      public int TotalErrorCount
      {
         get { return _corruptCounter + _framingErrorCounter + _resendCounter + _deviceInitiatedResendCounter; }
      }

      public bool HasPendingExchanges
      {
         get { return _sentExchanges.Count > 0; }
      }

      /// <summary>
      /// Default priority of 250 is passed through to the shared client.
      /// </summary>
      public void Send(IMessageExchange exchange)
      {
         Send(exchange, 250);
      }

      /// <summary>
      /// A call after disposal is only traced, and the exchange never gets a reply. Any exception
      /// while encoding or sending is treated as a lost connection.
      /// </summary>
      public void Send(IMessageExchange exchange, int priority)
      {
         if (_isDisposed)
         {
            Trace.WriteLine(this.GetType() + ".Send() called after dispose()."); // Connection has been lost.
            return;
         }
         try
         {
            // Send the message
            MemoryDataStream requestStream = new MemoryDataStream(false, true);
            exchange.WriteRequestTo(requestStream);
            TimeSpan timeout = (exchange.IsLarge) ? _largeExchangeTimeout : _defaultTimeout;
            byte retryCount = (_retryForever) ? UnlimitedRetries : RetryLimit;
            // The timeout goes to the client as float seconds and the priority is narrowed to
            // ushort.
            _sharedSerialClient.ExchangeMessages(_exchangeId, requestStream.EncodedData, (float) timeout.TotalSeconds, retryCount, (ushort) priority);

            // Record for returning reply
            _sentExchanges.Add(_exchangeId, exchange);
            IncrementExchangeId();
         }
         catch (Exception ex)
         {
            Trace.WriteLine(this.GetType() + ".Send() failure: " + ex); // Connection has probably been lost.
            IndicateCommunicationFailed();
            return;
         }
      }

      /// <summary>
      /// The handler is copied before Dispose nulls the event, so subscribers are still told once
      /// the connection has torn itself down.
      /// </summary>
      private void IndicateCommunicationFailed()
      {
         Action failed = CommunicationFailed;
         Dispose();
         if (failed != null)
            failed();
      }

      /// <summary>
      /// Exchanges already finished are ignored. Abort is called on the exchange even when it is no
      /// longer pending, and the shared client is asked to abort only when an id is found.
      /// </summary>
      public void AbortMessageExchange(IMessageExchange exchange)
      {
        if (exchange.IsFinished)
            return;
        exchange.Abort();
        ushort exchangeId;
        if (!FindExchangeId(exchange, out exchangeId))
            return;
        _sharedSerialClient.AbortMessageExchanges(new[] {exchangeId});
        _sentExchanges.Remove(exchangeId);
      }

      public bool IsOwner { get; private set; }
      public event Action CommunicationFailed;
      public event Action ReconnectionStarted;

      /// <summary>
      /// Linear search by reference. When nothing matches, FirstOrDefault gives the default pair
      /// with a null Value, which marks absence; the key is then 0.
      /// </summary>
      private bool FindExchangeId(IMessageExchange exchange, out ushort exchangeId)
      {
         var exchangeIdAndExchange =
            _sentExchanges.FirstOrDefault(id_exchg => exchange == id_exchg.Value);
         exchangeId = exchangeIdAndExchange.Key;
         return exchangeIdAndExchange.Value != null;
      }

      /// <summary>
      /// Loops until the id is not in _sentExchanges, so a wrapped counter never reuses an id that
      /// is still awaiting its reply.
      /// </summary>
      private void IncrementExchangeId()
      {
         do
         {
            // unchecked makes 65535 roll over to 0 even when the build enables overflow checking.
            unchecked
            {
               _exchangeId++;
            }
         } while (_sentExchanges.ContainsKey(_exchangeId));
      }

      private void Reconnecting()
      {
         Action reconnecting = ReconnectionStarted;
         Dispose();
         if (reconnecting != null)
            reconnecting();
      }

      private void ExchangeMessagesCompleted(ushort exchangeId, byte[] serverMessage, DateTime whenCompleted)
      {
         if (_isDisposed)
            return;
         CompleteExchange(exchangeId, serverMessage);
      }

      /// <summary>
      /// Unknown ids, such as aborted or already completed ones, are ignored. The entry is removed
      /// before the aborted and null checks so that those exchanges don't stay pending.
      /// </summary>
      private void CompleteExchange(ushort exchangeId, byte[] replyMessage)
      {
         if (!_sentExchanges.ContainsKey(exchangeId))
            return;
         var exchange = _sentExchanges[exchangeId];
         _sentExchanges.Remove(exchangeId);
         if (exchange.Aborted)
            return;
         // A null reply is only traced, and the exchange receives no reply.
         if (replyMessage == null)
         {
            Trace.WriteLine("Null reply message.", "Servlink.Serial");
            return;
         }
         DeliverReply(exchange, replyMessage);
      }

      private void DeliverReply(IMessageExchange exchange, byte[] replyMessage)
      {
         DataStream replyStream = new DataStream(new MemoryStream(replyMessage), false, true);
         exchange.ReadReplyFrom( replyStream);
         // Unread trailing bytes are traced but don't fail the exchange.
         if (replyStream.Length > replyStream.Position)
            Trace.WriteLine("Reply was longer than expected");
      }

      private void DiagnosticEvent(DiagnosticEventEnum diagnosticEvent, string message)
      {
         // Values not listed here, such as Debug, are ignored by this connection.
         switch (diagnosticEvent)
         {
            case DiagnosticEventEnum.Resend:
               _resendCounter++;
               break;
            case DiagnosticEventEnum.CorruptCount:
               _corruptCounter++;
               break;
            case DiagnosticEventEnum.DeviceInitiatedResend:
               _deviceInitiatedResendCounter++;
               break;
            case DiagnosticEventEnum.FramingErrorCount:
               _framingErrorCounter++;
               break;
         }
      }

      private void OwnershipAcquired()
      {
         IsOwner = true;
      }

      /// <summary>
      /// For example, 130 bytes gives (128)/2-4 = 60. Any packet of 11 bytes or fewer gives 0
      /// through the Max clamp.
      /// </summary>
      private static int MinimumDataBytesInPacket(int packetByteCount)
      {
         return Math.Max((packetByteCount-2)/2-4, 0);
      }
   }
}
