/*
 * Drives a Servlink firmware load as a state machine in which every reply handler first checks
 * _currentState, so steps must run in order or VerifyCurrentStateIs throws. The caller starts with
 * GetPlatformId, then StartLoading, which shuts the device down and hands control to the IFirmware
 * object. That object calls back into PrepareForLoading, Write and FinishLoad, and this class
 * answers with PrepareFinished, WriteFinished and the final callbacks. Between the first
 * begin-programming reply and the writes, the application session is dropped and a new boot
 * session is picked up from the network, with an optional security login in between. SignalFailed
 * moves to LoadCancelledOrFailed, after which late replies are ignored.
 */
using System;
using System.Diagnostics;
using Obtanix.DataAccess;
using Obtanix.DataAccess.Security;
using Obtanix.Firmware;
using Obtanix.Servlink.Request;
using Obtanix.Servlink.Request.Programming;
using Obtanix.Sid;

namespace Obtanix.Servlink
{
    /// <summary>
    /// Orchestrates the sequence of operations for loading firmware using the ServLink protocol.
    /// Here is a quick summary of all of the different request/reply pairs that are sent during
    /// a login sequence:
    /// 1. GetProductIdentifier/Reply
    /// 2. Shutdown/Reply (actually reboot instead of shutdown, but same thing)
    /// 3. BeginProgramming/Reply
    /// 4. ConnectRequest/ConnectReply x 2 (first App, then Boot)
    /// 5a. QuerySecuritySeedRequest/QuerySecuritySeedReply - Check the lockout bit to see if we need to login
    /// 5b. QuerySecurityLogin/Reply - *ONLY IF SECURITY LOCKOUT BIT IS SET IN STEP 5a
    /// 5c. QuerySecurityLogin/Reply - *ONLY IF SECURITY LOCKOUT BIT IS SET IN STEP 5a
    /// 6. WriteToProgramMemory/Reply x n
    /// 7. EndProgramming/Reply
    /// </summary>
    public class FirmwareLoader : IFirmwareLoader
    {
        /// <summary>
        /// Order matters: StartedLoading compares states with &gt;, and the two terminal states sit
        /// last.
        /// </summary>
        private enum State
        {
            Initial,
            WaitForGetProductIdReply,
            WaitForStartLoadRequest,
            WaitForShutdownReply,
            WaitForBeginProgReply,
            WaitForBootConnectReply,
            QueryingBootSecurity,
            WaitForBootLogIn,
            WaitForWriteReply,
            WaitForEndProgReply,
            LoadCancelledOrFailed,
            LoadSucceeded
        }

        /// <summary>
        /// Replaced when the boot session is created and set to null by Disconnect, so it refers to
        /// the application session only until ConnectToBoot.
        /// </summary>
        private ISession _session;
        private INetwork _network;
        private Obtanix.Firmware.IFirmware _firmware;

        private Action _platformIdMatched;
        private Action _platformIdMismatched;
        private State _currentState;
        /// <summary>
        /// Set by StartLoading; this one, _requestForBootLogIn and _firmwareWrite are cleared by
        /// DisposeReferences, so after a failure no further progress is reported.
        /// </summary>
        private Action<string> _firmwareLoadingStateChange; 
        private Action<IProgrammingSecurityLoginOperationFactory> _requestForBootLogIn; 
        private Action<int> _firmwareWrite;
        private Action _loadFinished;
        private Action<string> _loadFailed;
        /// <summary>
        /// One-shot handlers for the boot session's Connected and SidRequested events; each clears
        /// itself after its first run, so later events on that session are ignored.
        /// </summary>
        private Action _sessionConnected; 
        private Action _sessionSidRequested;
        private Action _clearCachedDeviceNetworkId;

        /// <summary>
        /// Counts PrepareForLoading calls and is never reset, so only the first begin-programming
        /// reply of a loader instance triggers the switch to the boot session.
        /// </summary>
        private int _beginProgramModeCount;
        private IProgrammingSecurityLoginOperationFactory _securityLoginOperationFactory;

        public FirmwareLoader(Action loadFinished, Action<string> loadFailed)
        {
            _loadFailed = loadFailed;
            _loadFinished = loadFinished;
        }

        public void Dispose()
        {
            DisposeReferences();
        }

        private void DisposeReferences()
        {
            // Callbacks given to the constructor and GetPlatformId are kept; only StartLoading's
            // callbacks and the object references are cleared.
            _firmware = null;
            _firmwareLoadingStateChange = null;
            _requestForBootLogIn = null;
            _firmwareWrite = null;
            // Listeners must be removed while _session and _network are still set, since
            // RemoveNetworkListeners reaches them through these fields.
            RemoveNetworkListeners();
            if (_session != null)
            {
                _session = null;
            }
            if (_network != null)
            {
                _network = null;
            }
        }

        public bool StartedLoading
        {
            // True from WaitForBeginProgReply onward, including LoadCancelledOrFailed and
            // LoadSucceeded because of where they sit in the enum.
            get { return _currentState > State.WaitForShutdownReply; }
        }

        /// <summary>
        /// Soft-boot firmware is rejected, which matches WriteSoftBoot and StartSoftBoot throwing
        /// NotSupportedException.
        /// </summary>
        public bool IsCompatible(Obtanix.Firmware.IFirmware firmware)
        {
            // only jsl do compatibility test, servlink does not - let the device fail it during application load for a servlink device
            return (firmware.RequiresSoftBootLoading == false);
        }

        public void GetPlatformId(Firmware.IFirmware firmware, INetwork network, Obtanix.DataAccess.ISession session, Action platformIdMatched, Action platformIdMismatched)
        {
            _firmware = firmware;
            _platformIdMatched = platformIdMatched;
            _platformIdMismatched = platformIdMismatched;
            _network = network;
            // If SetSession throws, neither platform callback runs; SignalFailed has already
            // reported the error and set LoadCancelledOrFailed, so a later StartLoading throws
            // InvalidOperationException.
            try
            {
                SetSession(session);

                _currentState = State.WaitForGetProductIdReply;

                _session.Connection.Send(new GetProductIdentifier(GetProductIdReceived));
            }
            catch (Exception)
            {
                // Swallow the exception and let the LoadApplication do it.
            }
        }
        private void GetProductIdReceived(Request.Request request)
        {
            // the request could have timed out, in which case it is irrelevant at this point.
            if (_currentState == State.LoadCancelledOrFailed)
                return;

            VerifyCurrentStateIs(State.WaitForGetProductIdReply);
            _currentState = State.WaitForStartLoadRequest;

            // From here on, the application session's Aborted and Reconnecting events are no
            // longer handled; SetSession subscribes again only for the boot session.
            RemoveNetworkListeners();

            if (request.DidSucceed)
            {
                string productId = ((GetProductIdentifier)request).ProductIdentifier;
                // The firmware object decides compatibility from the device's product identifier
                // string.
                if (_firmware.IsCompatible(productId))
                {
                    _platformIdMatched();
                }
                else
                {
                    _platformIdMismatched();
                }
            }
            else
            {
                // we are going to let the shutdown decide if it can shutdown if its an old protocol version
                // particularly, AIC-L5 Boot 1.26 does not support GetProductId messages
                // this is also more secure, trying to shutdown will already indicate if we have the right security level
                _platformIdMatched();
            }
        }

        public void StartLoading(Action<string> firmwareLoadingStateChange, Action<IProgrammingSecurityLoginOperationFactory> requestSecurityLogIn, Action<int> firmwareWrite, Action clearCachedDeviceNetworkId )
        {
            // Valid only after GetProductIdReceived has run; calling it earlier throws
            // InvalidOperationException.
            VerifyCurrentStateIs(State.WaitForStartLoadRequest);
            _firmwareLoadingStateChange = firmwareLoadingStateChange;
            _requestForBootLogIn = requestSecurityLogIn;
            _firmwareWrite = firmwareWrite;
            _clearCachedDeviceNetworkId = clearCachedDeviceNetworkId;
            SendShutdownCmd();
        }

        private void SetSession(Obtanix.DataAccess.ISession session)
        {
            // Moving to a new session first unhooks the old one, so its loss events no longer fail
            // the load.
            if (_session != null)
            {
                _session.Reconnecting -= SessionReconnecting;
                _session.Aborted -= SessionAborted;
            }
            try
            {
                // A session that is not the Servlink ISession makes the cast throw; the load is
                // failed and the exception is rethrown to the caller.
                _session = (ISession)session;
                _session.Reconnecting += SessionReconnecting;
                _session.Aborted += SessionAborted;
            }
            catch (InvalidCastException e)
            {
                SignalFailed("Application load failed... Invalid protocol for file type.");
                throw e;
            }
        }

        private void SessionReconnecting(Obtanix.DataAccess.ISession session)
        {
            NotifyConnectionLost();
        }

        private void SessionAborted(Obtanix.DataAccess.ISession session)
        {
            NotifyConnectionLost();
        }

        /// <summary>
        /// Reconnecting is treated the same as aborting: either one fails the load.
        /// </summary>
        private void NotifyConnectionLost()
        {
            RemoveNetworkListeners();
            SignalFailed("Connection with the device was lost.  The device application was partially loaded and may need to be reloaded.");
        }
        
        private void SendShutdownCmd()
        {
            // Without shutdown support the load starts at once, and the state stays
            // WaitForStartLoadRequest until the firmware calls PrepareForLoading.
            if (!_session.SupportsShutdown)
            {
                _firmware.Load(this);
                return;
            }
            SignalShuttingDown();
            _session.Shutdown(ShutdownReplyReceived);
        }
        private void SignalShuttingDown()
        {
            _currentState = State.WaitForShutdownReply;
            SignalFirmwareLoadingStateChanged("Shutting Down Device...");
        }

        private void ShutdownReplyReceived(SessionRequestResult result)
        {
            // the request could have timed out, in which case it is irrelevant at this point.
            if (_currentState == State.LoadCancelledOrFailed)
                return;

            VerifyCurrentStateIs(State.WaitForShutdownReply);
            // SecurityInhibit and Failed end the load; any other result continues to
            // _firmware.Load.
            if (result == SessionRequestResult.SecurityInhibit)
            {
                SignalFailed("The application program cannot be loaded.  The current security level is not authorized to shut down the device.");
            }
            else if (result == SessionRequestResult.Failed)
            {
                SignalFailed("The application program cannot be loaded.  The attempt to shutdown the device failed.");
            }
            else
            {
                _firmware.Load(this);
            }
        }

        public void PrepareForLoading(uint beginAddress, uint endAddress)
        {
            // On the first call the count is 1 and the reply leads to ConnectToBoot; on later
            // calls the count is 2 or more and the reply goes straight to PrepareFinished.
            _beginProgramModeCount++;
            SignalSendingBeginProgram();
            // Slow replies stay allowed through the writes and are turned off again by FinishLoad.
            _session.Connection.AllowSlowReplies = true;
            _session.Connection.Send(new BeginProgramming(beginAddress, endAddress, BeginProgramReplyReceived));
        }
        private void SignalSendingBeginProgram()
        {
            _currentState = State.WaitForBeginProgReply;
            SignalFirmwareLoadingStateChanged("Preparing Device Memory...");
        }
        private void BeginProgramReplyReceived(Request.Request request)
        {
            // the request could have timed out, in which case it is irrelevant at this point.
            if (_currentState == State.LoadCancelledOrFailed)
                return;

            VerifyCurrentStateIs(State.WaitForBeginProgReply);
            if (!request.DidSucceed)
            {
                SignalFailed(" Application load falied: The attempt to begin programming failed.");
            }
            else
            {
                // Normally, we are going to continue to boot
                if (_beginProgramModeCount == 1)
                {
                    ConnectToBoot();
                }
                else
                {
                    _firmware.PrepareFinished();
                }
            }
        }
        private void ConnectToBoot()
        {
            SignalConnectingToBoot();
            _currentState = State.WaitForBootConnectReply;
            // Disconnect drops the application session, and ClearCachedDeviceNetworkId runs after
            // that and before Connect.
            Disconnect();
            SignalToClearCachedDeviceNetworkId();

            _sessionConnected = BootSessionConnected;
            _sessionSidRequested = BootSessionSidRequested;

            // Subscribing before Connect means a session created while Connect runs is still seen.
            _network.SessionCreated += SessionCreated;
            _network.Connect(false, NetworkConnectFailed);
        }

        private void Disconnect()
        {
            RemoveNetworkListeners();
            // The session reference is dropped before the network disconnects, and the network is
            // disconnected only when it still has sessions.
            _session = null;
            if (_network != null)
            {
                if (_network.Sessions.Length > 0)
                {
                    _network.Disconnect();
                }
            }
        }
        private void SignalToClearCachedDeviceNetworkId()
        {
            if (_clearCachedDeviceNetworkId != null)
                _clearCachedDeviceNetworkId();
        }
        private void NetworkConnectFailed(string deviceId)
        {
            RemoveNetworkListeners();
            Trace.WriteLine(" Application load falied: Unable to connect to device.");
            // Calls _loadFailed directly instead of SignalFailed, so the state is not set to
            // LoadCancelledOrFailed and the callback is not cleared.
            _loadFailed("Unable to connect to device " + deviceId + ". Try again later.");
        }
        private void SignalConnectingToBoot()
        {
            _currentState = State.WaitForBootConnectReply;
            SignalFirmwareLoadingStateChanged("Connecting to Bootloader...");
        }
        private void RemoveNetworkListeners()
        {
            if (_network != null)
            {
                _network.SessionCreated -= SessionCreated;
            }
            if (_session != null)
            {
                _session.Aborted -= SessionAborted;
                _session.Reconnecting -= SessionReconnecting;
                _session.Connected -= SessionConnected;
                _session.SidRequested -= SessionSidRequested;
            }
        }

        private void SessionCreated(Obtanix.DataAccess.ISession session)
        {
            // Sessions created outside the boot-connect step are ignored.
            if (_currentState != State.WaitForBootConnectReply)
                return;

            SetSession(session);
            _session.Connected += SessionConnected;
            _session.SidRequested += SessionSidRequested;
        }

        private void SessionConnected(Obtanix.DataAccess.ISession session, bool isReconnecting)
        {
            // Forwards to whichever one-shot handler is set; once that handler is cleared,
            // Connected events are ignored.
            if (_sessionConnected != null)
                _sessionConnected();
        }

        private void SessionSidRequested(Obtanix.DataAccess.ISession session)
        {
            if (_sessionSidRequested != null)
                _sessionSidRequested();
        }

        private void BootSessionConnected()
        {
            VerifyCurrentStateIs(State.WaitForBootConnectReply);
            // Clearing the handler makes a later Connected event, such as one after a reconnect,
            // skip the security query.
            _sessionConnected = null;
            QueryBootSecurity();
        }

        private void BootSessionSidRequested()
        {
            VerifyCurrentStateIs(State.WaitForBootConnectReply);
            // Cleared like _sessionConnected, so only the first SidRequested receives the
            // NullSidDocument.
            _sessionSidRequested = null;
            // Since this session is not frontplane, a Sid Document will not sync up.
            // So we need to pass in a new NullSidDocument or we will have problems in the SetFromRawSBL function.
            _session.SidDocument = new NullSidDocument(_session.ApplicationId);
        }

        private void QueryBootSecurity()
        {
            VerifyCurrentStateIs(State.WaitForBootConnectReply);
            _currentState = State.QueryingBootSecurity;
            _session.Connection.Send(SetSecurityLevel.CreateRequestForSecuritySeed(QueryBootSecurityFinished));
        }
        private void QueryBootSecurityFinished(Request.Request request)
        {
            // the request could have timed out, in which case it is irrelevant at this point.
            if (_currentState == State.LoadCancelledOrFailed)
                return;

            VerifyCurrentStateIs(State.QueryingBootSecurity);
            // The cast assumes the reply is the SetSecurityLevel request sent by
            // QueryBootSecurity.
            SetSecurityLevel setSecLevelRequest = (SetSecurityLevel)request;

            // Lockout is checked before DidSucceed, so a seed reply with the lockout bit always
            // asks for a login. A failed query that the device does not support counts as no
            // lockout and goes on to PrepareFinished.
            if (setSecLevelRequest.IsSecurityLockout)
            {
                SignalRequestForBootLogIn(setSecLevelRequest.Seed);
            }
            else if (!request.DidSucceed && request.IsSupported)
            {
                SignalFailed("The application program cannot be loaded.  The boot loader's security level could not be queried.");
            }
            else
            {
                _firmware.PrepareFinished();
            }
        }
        private void SignalRequestForBootLogIn(byte[] seed)
        {
            _currentState = State.WaitForBootLogIn;
            // Without a login callback the load stays in WaitForBootLogIn; only
            // ContinueLoadAfterSecurityLogin moves it on.
            if (_requestForBootLogIn != null)
            {
                // The factory is built from the boot session and the seed in the reply, and is
                // also kept in _securityLoginOperationFactory.
                _securityLoginOperationFactory = new ProgrammingSecurityLoginOperationFactory(_session, seed);
                _requestForBootLogIn(_securityLoginOperationFactory);
            }
        }

        public void ContinueLoadAfterSecurityLogin()
        {
            // Valid only in WaitForBootLogIn; the caller resumes the load here after handling the
            // login request.
            VerifyCurrentStateIs(State.WaitForBootLogIn);
            _firmware.PrepareFinished();
        }
        private void SignalFirmwareLoadingStateChanged(string message)
        {
            if (_firmwareLoadingStateChange != null)
                _firmwareLoadingStateChange(message);
        }

        public void WriteSoftBoot(uint address, byte[] data, int byteCount)
        {
            throw new NotSupportedException();
        }
        public void StartSoftBoot()
        {
            throw new NotSupportedException();
        }
        public void Write(uint address, byte[] data, int byteCount)
        {
            _currentState = State.WaitForWriteReply;
            _session.Connection.AllowSlowReplies = true;
            _session.Connection.Send(new WriteToProgramMemory(address, data, WriteToProgramMemoryReply));
            // Progress is reported with byteCount as soon as the request is sent, before its reply
            // arrives.
            SignalFirmwareWrite(byteCount);
        }
        private void SignalFirmwareWrite(int byteCount)
        {
            if (_firmwareWrite != null)
                _firmwareWrite(byteCount);
        }
        public void WriteToProgramMemoryReply(Request.Request request)
        {
            // the request could have timed out, in which case it is irrelevant at this point.
            if (_currentState == State.LoadCancelledOrFailed)
                return;

            VerifyCurrentStateIs(State.WaitForWriteReply);
            if (!request.DidSucceed)
            {
                Trace.WriteLine(" Application load failed: WriteToProgramMemory failure. Result Code: " + request.ResultCode);
                SignalFailed("The device is unable to perform the application load: Servlink WriteToProgramMemory failure.");
            }
            else
            {
                _firmware.WriteFinished();
            }
        }

        public void FinishLoad()
        {
            _currentState = State.WaitForEndProgReply;
            _session.Connection.AllowSlowReplies = false;
            _session.Connection.Send(new EndProgramming(EndProgrammingReply));
        }
        public void EndProgrammingReply(Request.Request request)
        {
            // the request could have timed out, in which case it is irrelevant at this point.
            if (_currentState == State.LoadCancelledOrFailed)
                return;

            VerifyCurrentStateIs(State.WaitForEndProgReply);
            if (!request.DidSucceed)
            {
                Trace.WriteLine(" Application load failed: EndProgramming failure. Result Code: " + request.ResultCode);
                SignalFailed("The device is unable to perform the application load: Servlink EndProgramming failure.");
            }
            else
            {
                // On success the boot session is disconnected before the finished callback runs.
                Disconnect();
                SignalFinished();
            }
        }
        private void SignalFinished()
        {
            _currentState = State.LoadSucceeded;
            // Unlike SignalFailed, this does not clear references; Dispose does that.
            if (_loadFinished != null)
                _loadFinished();
        }
        
        public void SignalFailed(string failure)
        {
            // The state is set first so that replies still in flight hit the LoadCancelledOrFailed
            // guard and are dropped; _loadFailed is cleared so a failure is reported at most once.
            _currentState = State.LoadCancelledOrFailed;
            DisposeReferences();
            if (_loadFailed != null)
            {
                _loadFailed(failure);
                _loadFailed = null;
            }
        }


        private void VerifyCurrentStateIs(State expectedState)
        {
            // Out-of-order callbacks throw InvalidOperationException with no message, on the
            // thread that delivered them.
            if (_currentState != expectedState)
                throw new InvalidOperationException();
        }
    }
}
