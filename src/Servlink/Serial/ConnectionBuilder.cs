/*
 * Opens a session on the shared serial client, either on a serial port with a set of baud rates or
 * as a telephone call on a line, and turns the client's Connected event into a new Connection
 * passed to the caller's callback. CreateConnection, Reconnect and WaitForReconnect store the
 * completion and status callbacks. Connected uses them once, so later Connected events are ignored
 * until callbacks are stored again. Telephone call states are translated into session statuses,
 * and a dropped or unavailable line aborts the build.
 */
using System;
using System.Diagnostics;
using System.ComponentModel;
using static Obtanix.DataAccess.Status;

namespace Obtanix.Servlink.Serial
{
   internal sealed class ConnectionBuilder : IConnectionBuilder
   {
      private const int MaximumReplySize = 4096;
      private readonly int[] _baudRates;
      private readonly ISynchronizeInvoke _synchronizingObject;
      private readonly string _portName;
      private readonly string _telephoneNumber;
      private readonly SharedSerialClient _sharedSerialClient;

      private Action<IConnection> _connectionEstablished;
      private Action<SessionStatus> _statusChanged;

      /// <summary>
      /// Both public constructors chain here, so every builder is subscribed to the client's events
      /// until Abort runs.
      /// </summary>
      private ConnectionBuilder(SharedSerialClient sharedSerialClient, ISynchronizeInvoke synchronizingObject)
      {
         _sharedSerialClient = sharedSerialClient;
         _sharedSerialClient.Connected += Connected;
         _sharedSerialClient.TelephoneCallStatusChanged += CallStateChanged;
         _synchronizingObject = synchronizingObject;
      }

      public ConnectionBuilder(SharedSerialClient sharedSerialClient, string portName, int[] baudRates, ISynchronizeInvoke synchronizingObject)
         : this(sharedSerialClient, synchronizingObject)
      {
         _portName = portName;
         _baudRates = baudRates;
      }

      /// <summary>
      /// _baudRates stays null here, which is how IsTelephoneConnection tells the two kinds apart.
      /// </summary>
      public ConnectionBuilder(SharedSerialClient sharedSerialClient, string lineName, string telephoneNumber, ISynchronizeInvoke synchronizingObject)
         : this(sharedSerialClient, synchronizingObject)
      {
         _portName = lineName;
         _telephoneNumber = telephoneNumber;
      }


      /// <summary>
      /// Abort closes the session only while a callback is pending, but CloseSession is called
      /// again here regardless; failures are traced and not rethrown.
      /// </summary>
      public void Dispose()
      {
         Abort();
         try
         {
            _sharedSerialClient.CloseSession();
         }
         catch (Exception ex)
         {
            Trace.WriteLine(ex);
         }
      }

      public object Credentials { get; private set; }

      public void CreateConnection(Action<IConnection> finished, CredentialsRequiredDelegate credentialsReqd, Action<SessionStatus> statusChanged)
      {
         _connectionEstablished = finished;
         _statusChanged = statusChanged;
         if (IsTelephoneConnection)
            _sharedSerialClient.OpenTelephoneSession(_portName, _telephoneNumber);
         else
            _sharedSerialClient.OpenSession(_portName, _baudRates);
      }

      /// <summary>
      /// Only stores the callbacks and makes no call to the client; completion depends on the
      /// client raising Connected by itself.
      /// </summary>
      public void WaitForReconnect(Action<IConnection> finished, Action<SessionStatus> statusChanged)
      {
         _connectionEstablished = finished;
         _statusChanged = statusChanged;
      }

      public void Reconnect(Action<IConnection> finished, Action<SessionStatus> statusChanged)
      {
         _connectionEstablished = finished;
         _statusChanged = statusChanged;
         _sharedSerialClient.ReconnectSession();
      }

      /// <summary>
      /// Clearing both callbacks makes any later Connected or call status event a no-op.
      /// </summary>
      private void Abort()
      {
         _sharedSerialClient.Connected -= Connected;
         _sharedSerialClient.TelephoneCallStatusChanged -= CallStateChanged;
         if (_connectionEstablished != null)
         {
            try
            {
               _sharedSerialClient.CloseSession();
            }
            catch (Exception ex)
            {
               Trace.WriteLine(ex);
            }
         }
         _statusChanged = null;
         _connectionEstablished = null;
      }

      public ISynchronizeInvoke SynchronizingObject
      {
         get { return _synchronizingObject; }
      }

      public string ConnectionIdentifier
      {
         get { return String.Empty; }
      }

      private bool IsTelephoneConnection
      {
         get { return _baudRates == null; }
      }

      /// <summary>
      /// _statusChanged is cleared before the callback so no status follows the connection. If
      /// constructing the connection or the callback throws, the exception is traced and
      /// _connectionEstablished stays set.
      /// </summary>
      private void Connected(bool isOwner, byte maxExchangeCount, ushort maxDeviceInByteCount, ushort maxDeviceOutByteCount)
      {
        if (_connectionEstablished == null)
          return;
        try
        {
          IConnection connection = new Connection(_sharedSerialClient,
              maxExchangeCount, maxDeviceInByteCount, maxDeviceOutByteCount,
              _synchronizingObject, isOwner);
          _statusChanged = null;
          _connectionEstablished(connection);
          _connectionEstablished = null;
       }
       catch (Exception ex)
       {
          Trace.WriteLine(ex, "Servlink.Serial");
       }
      }

      /// <summary>
      /// Acts only for telephone builds that still have a status callback; statuses not listed are
      /// ignored.
      /// </summary>
      private void CallStateChanged(TelephoneCallStatus status)
      {
         if (_statusChanged == null || !IsTelephoneConnection)
            return;
         switch(status)
         {
            case TelephoneCallStatus.Disconnected:
               _statusChanged(SessionStatus.TelephoneUnavailable);
               break;
            case TelephoneCallStatus.Connecting:
               _statusChanged(SessionStatus.CallingDevice);
               break;
            case TelephoneCallStatus.Connected:
               _statusChanged(SessionStatus.SearchingForNetworks);
               break;
            case TelephoneCallStatus.Disconnecting:
               _statusChanged(SessionStatus.DisconnectingCall);
               break;
            case TelephoneCallStatus.RedirectCallRequired:
               _statusChanged(SessionStatus.RedirectRequired);
               break;
            case TelephoneCallStatus.CallNotConnected:
               _statusChanged(SessionStatus.CallFailed);
               break;
            // A dropped or unavailable line reports no status but aborts, which closes the session
            // and clears both callbacks.
            case TelephoneCallStatus.LineDropped:
               Abort();
               break;
            case TelephoneCallStatus.Unavailable:
               Abort();
               break;
         }
      }
   }
}
