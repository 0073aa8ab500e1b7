/*
 * Runs one session with a device: the connection builder creates a connection, then a chain of
 * request callbacks identifies the device and its application. On a first connection the chain
 * also probes symbol table and function support and obtains an interface description document
 * before the session reports Connected. A one-shot timer re-sends the control identifier request
 * about every two seconds to detect a swapped device. Communication failures and builder-started
 * reconnections drop the current connection and ask the builder for a new one. Shutdown, reset and
 * run status requests report through stored callbacks, and Dispose releases everything, raises
 * Disposed and then clears all subscribers.
 */
using System;
using Obtanix.DataAccess;
using Obtanix.DataAccess.Security;
using Obtanix.Servlink.Request.Programming;
using Obtanix.Sid;
using Obtanix.Tcp;

namespace Obtanix.Servlink
{
	public sealed class Session: ISession
	{
		/// <summary>
		/// Milliseconds between identity checks; also passed as the send timeout for the periodic
		/// GetControlIdentifier request.
		/// </summary>
		private const int IdentityCheckInterval = 2000;

		/// <summary>
		/// Sentinel meaning no application identifier has been received yet; the handshake compares
		/// against it with == to tell a first identification from a reconnect.
		/// </summary>
		private static readonly ApplicationIdentifier InitialAppId = new ApplicationIdentifier();

		/// <summary>
		/// Each pending-request callback is stored in a single field, so a second call of the same
		/// kind before the reply arrives replaces the first callback.
		/// </summary>
		private Action<SessionRequestResult> _shutdownFinished;
		private Action<SessionRequestResult> _resetFinished;
		private GetRunStatusResult _getRunStatusFinished;
		private IConnection _connection;
		private string _deviceId;
		private readonly System.Timers.Timer _identityCheckTimer;
		/// <summary>
		/// Error counts carried over from connections already destroyed, so the total in
		/// CommunicationStatistics survives reconnects.
		/// </summary>
		private int _communicationErrorCount;
		private bool _isSymbolTableSupported;
		private bool _isSidAvailable;
		private SidReader _sidReader;
		private readonly IConnectionBuilder _connectionBuilder;
		private readonly bool _interfaceDescriptionRequired;
		/// <summary>
		/// Set once the device accepts a reset, so PrepareForReconnect does not report the expected
		/// disconnect as a refusal; FinishReset clears it.
		/// </summary>
		private bool _resetStarted;
		private Action<string> _sidReadFailed;
		private ISecurity _security;
		private SessionConnectedDelegate _connected;
		private System.ComponentModel.PropertyChangedEventHandler _propertyChanged;
		private Action<DataAccess.ISession> _reconnecting;
		private Action<DataAccess.ISession> _sidRequested;
		private Action<DataAccess.ISession> _identifyingDevice;
		private Action<DataAccess.ISession> _disposed;
		private Action<DataAccess.ISession> _aborted;
		private Action<DataAccess.ISession> _deviceIdentityChanged;
		private SessionCredentialsRequiredDelegate _credentialsRequested;
		private ApplicationIdentifier _applicationId = InitialAppId;
		/// <summary>
		/// Placeholder document; the SidDocument setter accepts an assignment only while this is
		/// still a NullSidDocument.
		/// </summary>
		private ISidDocument _sidDocument = new NullSidDocument( InitialAppId );
		private Status _status = new Status( DataAccess.Status.SessionStatus.WaitingForRetry, 0 );
		private bool _supportsShutdown = true;
		/// <summary>
		/// True until the first IndicateConnected; it decides the reconnect flag passed to
		/// Connected subscribers and whether builder retries show as Reconnecting.
		/// </summary>
		private bool _isInitialConnect = true;

		/// <summary>
		/// _connectionBuilder must be set before the timer is built because
		/// CreateIdentityCheckTimer reads SynchronizingObject from it; Connect then starts the
		/// handshake immediately.
		/// </summary>
		public Session( bool interfaceDescriptionRequired, IConnectionBuilder connectionBuilder )
		{
			_interfaceDescriptionRequired = interfaceDescriptionRequired;
			_connectionBuilder = connectionBuilder;
			_identityCheckTimer = CreateIdentityCheckTimer();
			Identifier = _connectionBuilder.ConnectionIdentifier;
			Connect();
		}

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged
		{
			add { _propertyChanged += value; }
			remove { _propertyChanged -= value; }
		}

		private void NotifyPropertyChanged( string info )
		{
			if( _propertyChanged != null )
			{
				_propertyChanged( this, new System.ComponentModel.PropertyChangedEventArgs( info ) );
			}
		}

		public event SessionConnectedDelegate Connected
		{
			add
			{
				_connected += value;
				// A subscriber added after the session is already connected is called at once with
				// false, so it does not miss the notification.
				if( IsConnected )
				{
					value( this, false );
				}
			}

			remove
			{
				_connected -= value;
			}
		}

		public event Action<DataAccess.ISession> Reconnecting
		{
			add { _reconnecting += value; }
			remove { _reconnecting -= value; }
		}

		public event Action<DataAccess.ISession> SidRequested
		{
			add { _sidRequested += value; }
			remove { _sidRequested -= value; }
		}

		public event Action<DataAccess.ISession> IdentifyingDevice
		{
			add { _identifyingDevice += value; }
			remove { _identifyingDevice -= value; }
		}

		public event Action<DataAccess.ISession> Disposed
		{
			add { _disposed += value; }
			remove { _disposed -= value; }
		}

		public event Action<DataAccess.ISession> Aborted
		{
			add { _aborted += value; }
			remove { _aborted -= value; }
		}

		public event Action<DataAccess.ISession> DeviceIdentityChanged
		{
			add { _deviceIdentityChanged += value; }
			remove { _deviceIdentityChanged -= value; }
		}

		public event SessionCredentialsRequiredDelegate CredentialsRequested
		{
			add { _credentialsRequested += value; }
			remove { _credentialsRequested -= value; }
		}

		/// <summary>
		/// IsDisposed reads the status that IndicateDisposed sets, so repeated calls return early;
		/// delegates are cleared last so DeviceId and Disposed subscribers are still notified.
		/// </summary>
		public void Dispose()
		{

			if( IsDisposed )
			{
				return;
			}

			SetDeviceId( null );
			_identityCheckTimer.Stop();
			_connectionBuilder.Dispose();
			DestroyConnection();

			if( _sidReader != null )
			{
				_sidReader.Dispose();
				_sidReader = null;
			}

			_sidDocument.Dispose();

			IndicateDisposed();

			_identityCheckTimer.Elapsed -= IdentityCheckTimerElapsed;
			_identityCheckTimer.Dispose();

			ClearAllDelegates();
		}

		public bool IsConnected
		{
			get { return _status.IsConnectedStatus; }
		}

		public bool IsDisposed
		{
			get { return _status.IsDisposedStatus; }
		}

		public bool IsLoggedInWithCredentials
		{
			get { return ( _security != null ) && _security.IsLoggedInWithCredentials; }
		}

		public string DeviceId
		{
			get { return _deviceId; }
		}

		private void SetDeviceId( string deviceId )
		{
			if( deviceId != _deviceId )
			{
				_deviceId = deviceId;
				NotifyPropertyChanged( "DeviceId" );
				NotifyPropertyChanged( "DeviceNetworkId" );
			}
		}

		public string Identifier { get; private set; }

		/// <summary>
		/// For example, device "A12" with Identifier "COM3" gives "A12-COM3"; an empty Identifier
		/// gives "A12".
		/// </summary>
		public string DeviceNetworkId
		{
			get
			{
				if( String.IsNullOrEmpty( _deviceId ) )
				{
					return "Unidentified Device";
				}
				else if( String.IsNullOrEmpty( Identifier ) )
				{
					return _deviceId;
				}
				else
				{
					return ( _deviceId + "-" + Identifier );
				}
			}
		}

		public ApplicationIdentifier ApplicationId
		{
			get { return _applicationId; }
		}

		public IProgressIndicator Status
		{
			get { return _status; }
		}

		/// <summary>
		/// Raises the Status property change only when Status.Equals reports a different state or
		/// progress.
		/// </summary>
		private void SetStatus( Status.SessionStatus status, int progress )
		{
			var newStatus = new Status( status, progress );
			if( !_status.Equals( newStatus ) )
			{
				_status = newStatus;
				NotifyPropertyChanged( "Status" );
			}
		}

		public string CommunicationStatistics
		{
			get
			{
				if( _connection == null )
				{
					return String.Empty;
				}

				// The total adds errors from earlier connections to those of the current one, e.g.
				// 3 carried over plus 2 now gives 5.
				return DeviceNetworkId + ":\n" +
					"  Communication Errors Total: " + ( _communicationErrorCount + _connection.TotalErrorCount ) + "\n" +
					_connection.CommunicationStatistics;
			}
		}

		public ISidDocument SidDocument
		{
			get { return _sidDocument; }
			// Allowed once per identification and only for the current application identifier.
			// With builder credentials, no security object yet and account-based authentication,
			// Connected waits for a successful login and a failed login aborts; otherwise
			// Connected is raised at once.
			set
			{
				if( !( _sidDocument is NullSidDocument ) || !value.Identifier.Equals( ApplicationId ) )
				{
					throw new System.InvalidOperationException( "Invalid SID Document assignment" );
				}

				_sidDocument = value;

				if( _connectionBuilder.Credentials != null && Security == null &&
					_sidDocument.SecurityDescriptor.ServlinkAuthenticationType == SecurityDescriptor.ServlinkAuthenticationTypes.AccountBased )
				{
					Security = new AccountBasedSecurity( this );
					Security.LogIn( new AccountBasedSecurityLoginOperation( this, (AccountBasedSecurityCredentials) _connectionBuilder.Credentials ), IndicateConnected, AcctLoginFailed );
				}
				else
				{
					IndicateConnected();
				}
			}
		}

		public System.ComponentModel.ISynchronizeInvoke SynchronizingObject
		{
			get { return _connectionBuilder.SynchronizingObject; }
		}

		public bool SupportsSecurityLogIn
		{
			get { return _sidDocument.SupportsSecurity; }
		}

		public bool SupportsSaveValues
		{
			get { return ( _sidDocument.NonVolatileProtocol != Sid.NonVolatileProtocolType.None ); }
		}

		public bool SupportsShutdown
		{
			get { return _supportsShutdown; }
		}

		public ISecurity Security
		{
			get { return _security; }

			set { _security = value; }
		}

		public bool AuthorizedAt( int level )
		{
			// With no security object, every level counts as authorized.
			return ( _security == null ) || _security.AuthorizedAt( level );
		}

		/// <summary>
		/// Returns false when the device reported no interface description; otherwise hooks the
		/// reader's events and hands it to the provider, and the outcome arrives through
		/// SidReadFinished or SidReadError.
		/// </summary>
		public bool GetSidFromDevice( ISidDocumentProvider sidProvider, Action<string> failed )
		{
			if( !_isSidAvailable )
			{
				return false;
			}

			_sidReadFailed = failed;
			_sidReader.Finished += SidReadFinished;
			_sidReader.Error += SidReadError;
			_sidReader.ProgressChanged += SidReadProgress;
			sidProvider.ReadSidFile( _sidReader, ApplicationId );

			return true;
		}

		public IConnection Connection
		{
			get { return _connection; }
		}

		public bool IsSymbolTableSupported
		{
			get { return _isSymbolTableSupported; }
		}

		public bool IsSidAvailable
		{
			get { return _isSidAvailable; }
		}

		private void Connect()
		{
			_connectionBuilder.CreateConnection( ConnectionCreated, GetCredentials, ConnectionBuilderStatusChanged );
		}

		private void GetCredentials( string deviceId, Action<AccountBasedSecurityCredentials> credentialsSupplied )
		{
			// Supplies null when nobody handles CredentialsRequested or the builder already holds
			// credentials.
			if( _credentialsRequested == null || _connectionBuilder.Credentials != null )
			{
				credentialsSupplied( null );
			}
			else
			{
				_credentialsRequested( this, credentialsSupplied );
			}
		}

		private void ConnectionCreated( IConnection connection )
		{
			try
			{
				// Handlers are attached before the first send so a failure during the handshake is
				// not lost.
				_connection = connection;
				_connection.CommunicationFailed += CommunicationFailed;
				_connection.ReconnectionStarted += ReconnectionStarted;
			
				// GetControlIdentifier will be the first message, so it is guaranteed to be the first response
				// thus we don't need to wait on any previous responses (see Send signature for rationale).
				_connection.Send( new Request.GetControlIdentifier( GetControlIdentifierFinished ) );
			}
			catch( Exception e )
			{
				// Exceptions are only traced; FinishReset still runs so a pending reset is
				// completed.
				System.Diagnostics.Trace.WriteLine( "Session.ConnectionCreated( ): " + e.Message );
				System.Diagnostics.Trace.WriteLine( e.StackTrace );
			}

			FinishReset();
		}

		private void Reconnect()
		{
			DestroyConnection();
			IndicateReconnecting();

			// Stops here if a Reconnecting subscriber disposed the session.
			if( IsDisposed )
			{
				return;
			}

			try
			{
				_connectionBuilder.Reconnect( ConnectionCreated, ConnectionBuilderStatusChanged );
			}
			catch( Exception e )
			{
				System.Diagnostics.Trace.WriteLine( e, "Servlink" );
			}
		}

		private void DestroyConnection()
		{
			if( _connection != null )
			{
				// The error count is folded in and the handlers are detached before disposal, so
				// the statistics survive and the old connection can no longer call back into the
				// session.
				_communicationErrorCount += _connection.TotalErrorCount;
				_connection.CommunicationFailed -= CommunicationFailed;
				_connection.ReconnectionStarted -= ReconnectionStarted;
				_connection.Dispose();
				_connection = null;
			}
		}

		/// <summary>
		/// Called when the Connection reports a communication failure.
		/// </summary>
		private void CommunicationFailed()
		{
			if( IsDisposed )
			{
				return;
			}

			PrepareForReconnect();

			// A connected session keeps its device and application identity, so the reconnect must
			// match them; a failure during the handshake resets identity and the document so the
			// next connect starts fresh.
			if( _status.IsConnectedStatus )
			{
				IndicateReconnecting();
			}
			else
			{
				SetStatus( DataAccess.Status.SessionStatus.WaitingForRetry, 0 );
				
				_isSymbolTableSupported = false;
				_isSidAvailable = false;
				_supportsShutdown = true;

				SetDeviceId( null );
				_applicationId = InitialAppId;
				NotifyPropertyChanged( "ApplicationId" );
				_sidDocument.Dispose();
				_sidDocument = new NullSidDocument( _applicationId );
			}

			_connectionBuilder.Reconnect( ConnectionCreated, ConnectionBuilderStatusChanged );
		}

		private void PrepareForReconnect()
		{
			// A reset the device has not yet accepted is reported as DeviceRefused; an accepted
			// reset is completed later by FinishReset.
			if( _resetFinished != null && !_resetStarted )
			{
				_resetFinished( SessionRequestResult.DeviceRefused );
				_resetFinished = null;
			}

			DestroyConnection();

			if( _sidReader != null )
			{
				_sidReader.Dispose();
				_sidReader = null;
			}
		}

		private void ReconnectionStarted()
		{
			if( IsDisposed )
			{
				return;
			}

			PrepareForReconnect();
			IndicateReconnecting();
			// Here the builder started the reconnection itself, so the session waits for it
			// instead of calling Reconnect.
			_connectionBuilder.WaitForReconnect( ConnectionCreated, ConnectionBuilderStatusChanged );
		}

		private System.Timers.Timer CreateIdentityCheckTimer()
		{
			var timer = new System.Timers.Timer( IdentityCheckInterval );
			// One-shot timer; it is restarted only after a reply or while exchanges are pending,
			// so checks never overlap.
			timer.AutoReset = false;
			timer.Elapsed += IdentityCheckTimerElapsed;
			timer.SynchronizingObject = SynchronizingObject;
			return timer;
		}

		private void IdentityCheckTimerElapsed( object source, System.Timers.ElapsedEventArgs args )
		{
			if( _connection == null || IsDisposed )
			{
				return;
			}

			// A busy connection postpones the check by another interval instead of queueing a
			// request behind pending exchanges.
			if( _connection.HasPendingExchanges )
			{
				_identityCheckTimer.Start();
			}
			else
			{
				try
				{
					_connection.Send( new Request.GetControlIdentifier( GetControlIdentifierFinished ), IdentityCheckInterval );
				}
				catch( Exception e )
				{
					System.Diagnostics.Trace.WriteLine( e, "Servlink" );
					Reconnect();
				}
			}
		}

		private void GetControlIdentifierFinished( Request.Request request )
		{
			if( IsDisposed )
			{
				return;
			}

			// The timer restarts even on failure so identity checks continue.
			_identityCheckTimer.Start();

			if( !request.DidSucceed )
			{
				return;
			}

			var getControlIdentifier = request as Request.GetControlIdentifier;
			// No identity yet: record it and ask for the application identifier. A different
			// identity aborts the session. The same identity re-asks only while the application is
			// unknown or reconnecting; routine checks end here.
			if( _deviceId == null )
			{
				SetDeviceId( getControlIdentifier.ControlIdentifier );
				IndicateIdentifyingDevice();

				_connection.Send( new Request.GetApplicationIdentifier( GetApplicationIdFinished ) );
			}
			else if( !_deviceId.Equals( getControlIdentifier.ControlIdentifier ) )
			{
				System.Diagnostics.Trace.WriteLine( String.Format( "Unable to reconnect: Device identifier changed from {0} to {1}.", _deviceId, getControlIdentifier.ControlIdentifier ) );
				AbortDueToDeviceIdentityChange();
			}
			else if( ( _applicationId == InitialAppId ) || _status.IsReconnectingStatus )
			{
				_connection.Send( new Request.GetApplicationIdentifier( GetApplicationIdFinished ) );
			}
		}

		private void GetApplicationIdFinished( Request.Request request )
		{
			if( !request.DidSucceed )
			{
				System.Diagnostics.Trace.WriteLine( "GetApplicationIdentifier failed", "Servlink" );
				Reconnect();
			}
			else
			{
				ApplicationIdentifier id = ( (Request.GetApplicationIdentifier) request ).ApplicationIdentifier;
				// First identification (or no real document yet) accepts the id; a changed id on
				// reconnect aborts; a matching id while reconnecting completes the reconnect
				// without repeating the probing steps.
				if( ( _applicationId == InitialAppId ) || ( _sidDocument.Identifier == InitialAppId ) )
				{
					_applicationId = id;
					System.Diagnostics.Trace.WriteLine( "Application ID received:  " + id.ToString() );
					NotifyPropertyChanged( "ApplicationId" );
				}
				else if( !id.Equals( _applicationId ) )
				{
					System.Diagnostics.Trace.WriteLine( String.Format( "Unable to reconnect: Device's service interface identifier changed from {0} to {1}.", _applicationId, id ) );
					AbortDueToDeviceIdentityChange();
					return;
				}
				else if( _status.IsReconnectingStatus )
				{
					System.Diagnostics.Trace.WriteLine( "Reconnected" );
					IndicateConnected();
					return;
				}

				// An owning connection first clears tables left on the device, then continues with
				// the same symbol table size request.
				if( _connection.IsOwner )
				{
					_connection.Send( new Request.DestroyAllTables( DestroyAllTablesFinished ) );
				}
				else
				{
					_connection.Send( new Request.GetSymbolTableSize( GetSymbolTableSizeFinished ) );
				}
			}
		}

		private void AbortDueToDeviceIdentityChange()
		{
			// The handler is copied first because Abort disposes the session, which clears every
			// delegate.
			var identityChanged = _deviceIdentityChanged;
			Abort();

			if( identityChanged != null )
			{
				identityChanged( this );
			}
		}

		private void DestroyAllTablesFinished( Request.Request request )
		{
			// We don't really care, this message is only used to clear symbol tables on the server from previous client sessions
			_connection.Send( new Request.GetSymbolTableSize( GetSymbolTableSizeFinished ) );
		}

		private void GetSymbolTableSizeFinished( Request.Request request )
		{
			// Symbol table support is taken to be whether the size request succeeded.
			_isSymbolTableSupported = request.DidSucceed;
			_connection.Send( new Request.QuerySupportedFunctions( QuerySupportedFunctionsFinished ) );
		}

		private void QuerySupportedFunctionsFinished( Request.Request request )
		{
			if( request.DidSucceed )
			{
				// If the query fails, _supportsShutdown keeps its earlier value, true by default.
				_supportsShutdown = Array.Exists( ( (Request.QuerySupportedFunctions) request ).SupportedFunctions,
													delegate( byte functionId )
						   							{
														return ( functionId == Request.Programming.Shutdown.FunctionIdentifier ); 
													} );
			}

			_sidReader = new SidReader( this );

			SetStatus( DataAccess.Status.SessionStatus.GetSid, 0 );
			_sidReader.IsSidAvailable( IsSidAvailableCallback );
		}

		private void IsSidAvailableCallback( bool isAvailable )
		{
			_isSidAvailable = isAvailable;

			// Without a required interface description, a NullSidDocument for the current
			// application passes the setter check and completes the connection.
			if( _interfaceDescriptionRequired )
			{
				IndicateSidRequested();
			}
			else
			{
				SidDocument = new NullSidDocument( _applicationId );
			}
		}

		private void IndicateSidRequested()
		{
			if( _sidRequested != null )
			{
				_sidRequested( this );
			}
		}

		private bool SidReadProgress( uint bytesAvailable, int count )
		{
			// For example, 512 of 2048 bytes gives 25.0, shown as 25; 1 of 3 gives 33.3, rounded
			// up to 34.
			double percent = (double) count / bytesAvailable * 100.0;
			int ceiling = (int) Math.Ceiling( percent );

			SetStatus( DataAccess.Status.SessionStatus.GetSidProgress, ceiling );
			return false;
		}

		private void SidReadFinished( ISidDocument sidDocument )
		{
			// The reader is released before the setter runs, since the setter may raise Connected.
			_sidReader.Dispose();
			_sidReader = null;

			SidDocument = sidDocument;
		}

		private void SidReadError( string message )
		{
			_sidReader.Dispose();
			_sidReader = null;

			// The caller is told first, then the whole session is disposed.
			_sidReadFailed( message );
			Dispose();
		}

		private void AcctLoginFailed( string failure )
		{
			System.Diagnostics.Trace.WriteLine( "Account Security was unable to login to device application. " + failure );
			Abort();
		}

		private void Abort()
		{
			// Aborted is raised before Dispose clears the subscribers.
			IndicateAborted();
			Dispose();
		}

		public override string ToString()
		{
			return DeviceNetworkId;
		}

		public void Shutdown( Action<SessionRequestResult> shutdownFinished )
		{
			// Needs a live connection; with none, _connection is null and the Send call throws.
			_shutdownFinished = shutdownFinished;
			_connection.Send( new Request.Programming.Shutdown( ShutdownFinished ) );
		}

		private void ShutdownFinished( Request.Request request )
		{
			// Checks run in order: unsupported, then security lockout, then any other failure.
			var result = SessionRequestResult.Success;
			if( !request.IsSupported )
			{
				result = SessionRequestResult.NotSupported;
			}
			else if( request.IsSecurityLockout )
			{
				result = SessionRequestResult.SecurityLockout;
			}
			else if( !request.DidSucceed )
			{
				result = SessionRequestResult.DeviceRefused;
			}

			_shutdownFinished( result );
			_shutdownFinished = null;
		}

		/// <summary>
		/// On acceptance the session reconnects, and Success is reported by FinishReset once the
		/// new connection has been created.
		/// </summary>
		public void Reset( Action<SessionRequestResult> resetFinished )
		{
			_resetFinished = resetFinished;
			_connection.Send( new Request.ResetControl( ResetStarted ) );
		}

		private void ResetStarted( Request.Request request )
		{
			if( !request.IsSupported )
			{
				_resetFinished( SessionRequestResult.NotSupported );
				_resetFinished = null;
			}
			else if( request.IsSecurityLockout )
			{
				_resetFinished( SessionRequestResult.SecurityLockout );
				_resetFinished = null;
			}
			else if( !request.DidSucceed )
			{
				_resetFinished( SessionRequestResult.DeviceRefused );
				_resetFinished = null;
			}
			else
			{
				_resetStarted = true;
				Reconnect();
			}
		}

		private void FinishReset()
		{
			// Runs after every ConnectionCreated; _resetStarted is cleared whether or not a reset
			// was pending.
			if( _resetStarted && _resetFinished != null )
			{
				_resetFinished( SessionRequestResult.Success );
				_resetFinished = null;
			}

			_resetStarted = false;
		}

		public void GetRunStatus( GetRunStatusResult getRunStatusFinished )
		{
			_getRunStatusFinished = getRunStatusFinished;
			_connection.Send( new Request.GetRunStatus( GetRunStatusFinished ) );
		}

		private void GetRunStatusFinished( Request.Request request )
		{
			// Results map as in ShutdownFinished; the running flag is false in every result except
			// Success.
			if( !request.IsSupported )
			{
				_getRunStatusFinished( SessionRequestResult.NotSupported, false );
				_getRunStatusFinished = null;
			}
			else if( request.IsSecurityLockout )
			{
				_getRunStatusFinished( SessionRequestResult.SecurityLockout, false );
				_getRunStatusFinished = null;
			}
			else if( !request.DidSucceed )
			{
				_getRunStatusFinished( SessionRequestResult.DeviceRefused, false );
				_getRunStatusFinished = null;
			}
			else
			{
				_getRunStatusFinished( SessionRequestResult.Success, ( (Request.GetRunStatus) request ).IsRunning );
			}
		}

		private void ConnectionBuilderStatusChanged( Status.SessionStatus status )
		{
			// After the first successful connect, the builder's WaitingForRetry is shown as
			// Reconnecting.
			if( !_isInitialConnect && status == DataAccess.Status.SessionStatus.WaitingForRetry )
			{
				SetStatus( DataAccess.Status.SessionStatus.Reconnecting, 0 );
			}
			else
			{
				SetStatus( status, 0 );
			}
		}

		private void ClearAllDelegates()
		{
			_sidReadFailed = null;
			_connected = null;
			_reconnecting = null;
			_sidRequested = null;
			_identifyingDevice = null;
			_disposed = null;
			_aborted = null;
			_deviceIdentityChanged = null;
			_credentialsRequested = null;
			_propertyChanged = null;
		}

		private void IndicateDisposed()
		{
			SetStatus( DataAccess.Status.SessionStatus.Disposed, 0 );
			if( _disposed != null )
			{
				_disposed( this );
			}
		}

		private void IndicateIdentifyingDevice()
		{
			SetStatus( DataAccess.Status.SessionStatus.IdentifyingDevice, 0 );
			if( _identifyingDevice != null )
			{
				_identifyingDevice( this );
			}
		}

		private void IndicateConnected()
		{
			SetStatus( DataAccess.Status.SessionStatus.Connected, 0 );
			if( _connected != null )
			{
				// Passes true for every connection after the first, telling subscribers this is a
				// reconnect.
				_connected( this, !_isInitialConnect );
			}

			_isInitialConnect = false;
		}

		private void IndicateReconnecting()
		{
			SetStatus( DataAccess.Status.SessionStatus.Reconnecting, 0 );
			if( _reconnecting != null )
			{
				_reconnecting( this );
			}
		}

		private void IndicateAborted()
		{
			if( _aborted != null )
			{
				_aborted( this );
			}
		}
	}
}
