/*
 * Runs a device function through its single invoke parameter and reports the result through one of
 * two callbacks. The constructor only queues the work with the document's write scheduler; when
 * the scheduler calls InitializeParameters, the parameter is looked up, subscribed to and added to
 * a private polling group. The first polled value decides whether the function may start: the
 * ready or error value leads to writing the invoke value, and any other value is reported as a
 * function already in progress. After the write is acknowledged, later updates are watched until
 * the ready value (success) or the error value (failure) arrives. Each ending path tells the
 * scheduler the write is finished, calls the matching callback and then disposes the object, which
 * unhooks the update handler and disposes the polling group.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using Obtanix.DataAccess;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Obtanix.Utility;

namespace Obtanix.Servlink.Parameter
{
    internal class LegacyFunction3Write : IDisposable
    {
        /// <summary>
        /// WaitingForInitialInvokeValue is the first member, so it is the default value of _state,
        /// which the constructor never sets.
        /// </summary>
        private enum FunctionWriteState
        {
            WaitingForInitialInvokeValue,
            /// <summary>
            /// No switch case in InvokeValueUpdated matches this state, so updates arriving before
            /// the write acknowledgement are ignored.
            /// </summary>
            WaitingForInvokeValueWriteAcknowledge,
            WaitingForInvokeValueUpdate,
            /// <summary>
            /// Set by OnError; no switch case handles it, so any later update does nothing.
            /// </summary>
            FunctionError
        }

        public delegate void WriteFinishedDelegate();

        public delegate void WriteFailedDelegate(string failure);

        private WriteFinishedDelegate _writeFinishedDelegate;

        private WriteFailedDelegate _writeFailedDelegate;

        private LegacyFunction3Descriptor _functionDescriptor;
        
        private TextValue _invokeValue;

        private IBasicParameter _invokeParameter;

        private IParameterDocument _paramDocument;
        
        private ParameterPollingGroup _pollingGroup;

        private FunctionWriteState _state;

        /// <summary>
        /// Stored when the scheduler calls InitializeParameters and later passed to WriteValue in
        /// InvokeFunction.
        /// </summary>
        private object _writeLock;

        public LegacyFunction3Write
        (LegacyFunction3Descriptor functionDescriptor,
        TextValue invokeValue, 
        WriteFinishedDelegate writeFinishedDelegate, WriteFailedDelegate writeFailedDelegate,
        IParameterDocument paramDocument,
        ISynchronizeInvoke synchronizeObject, object writeLock = null)
        {
            _functionDescriptor = functionDescriptor;
            _invokeValue = invokeValue;
            _writeFinishedDelegate = writeFinishedDelegate;
            _writeFailedDelegate = writeFailedDelegate;
            _paramDocument = paramDocument;

            _pollingGroup = new ParameterPollingGroup(synchronizeObject);

            // No parameter lookup or write happens here; that is deferred until the scheduler
            // calls InitializeParameters.
            _paramDocument.ParameterWriteScheduler.ScheduleWrite(this, InitializeParameters, writeLock);
        }

        public void Dispose()
        {
			// The handler is removed before the reference is dropped, so later polls of the
			// parameter no longer reach InvokeValueUpdated.
			if (_invokeParameter != null)
            {
                _invokeParameter.ValueUpdated -= InvokeValueUpdated;
                _invokeParameter = null;
            }

            if (_pollingGroup != null)
            {
                _pollingGroup.Dispose();
            }
            
            _paramDocument = null;

            _writeFailedDelegate = null;
            _writeFinishedDelegate = null;
            _functionDescriptor = null;
        }

        private void OnError(string error)
        {
            _state = FunctionWriteState.FunctionError;
            // Order on failure: the scheduler is told first, the failure callback runs next, and
            // Dispose runs last, after the callback returns.
            _paramDocument.ParameterWriteScheduler.WriteFinished(this);
            _writeFailedDelegate(error);
            Dispose();
        }

        private void InitializeParameters(object writeLock)
        {
            _writeLock = writeLock;
            // A null result means the document has no parameter for the descriptor, and the
            // failure message names it by display name.
            _invokeParameter = _paramDocument.Parameter(_functionDescriptor.InvokeParameterDescriptor);
            if (_invokeParameter == null)
            {
                OnError("Function Parameter: " + _functionDescriptor.InvokeParameterDescriptor.Name.DisplayName +
                        " is not available in this control application.");
                return;
            }

            // The handler is attached before the parameter joins the polling group, so it is
            // already in place for the first polled value.
            _invokeParameter.ValueUpdated += InvokeValueUpdated;
            _invokeParameter.AddToPollingGroup(_pollingGroup, this);
        }

        private void InvokeFunction()
        {
            // Until InvokeParameterWritten reports success, incoming updates are ignored because
            // this state has no switch case.
            _state = FunctionWriteState.WaitingForInvokeValueWriteAcknowledge;
            _invokeParameter.WriteValue(_invokeValue, InvokeParameterWritten, _writeLock);
        }
        
        private void InvokeValueUpdated(IParameter parameter)
        {
            // Guards against updates that arrive after Dispose or an error has cleared the
            // parameter.
            if (_invokeParameter == null)
            {
                return;
            }

            uint invokeValue = 0;
            try
            {
                // The value is read as invariant-culture "g" text, so "2" parses to 2, while text
                // such as "1.5" throws FormatException and is reported as an unsupported value.
                invokeValue = UInt32.Parse(_invokeParameter.ValueAsString("g", CultureInfo.InvariantCulture));
            }
            catch (FormatException)
            {
                OnError("Function: " + _functionDescriptor.Name.DisplayName + "'s value is unsupported.");
                if (_invokeParameter != null)
                {
                    _invokeParameter.ValueUpdated -= InvokeValueUpdated;
                    _invokeParameter = null;
                }
                return;
            }

            switch (_state)
            {
                case FunctionWriteState.WaitingForInitialInvokeValue:
                    // Only the ready or error value lets the function start; any other value, for
                    // example one the device reports while a function runs, ends the attempt with
                    // a time-stamped "currently performing" message.
                    if (invokeValue == LegacyFunction3Descriptor.ReadyValue || invokeValue == LegacyFunction3Descriptor.ErrorValue)
                    {
                        // InvokeFunction immediately replaces this with
                        // WaitingForInvokeValueWriteAcknowledge.
                        _state = FunctionWriteState.WaitingForInvokeValueUpdate;
                        InvokeFunction();
                    }
                    else
                    {
                        OnError(DateTime.Now + " : The device is currently performing a " +
                            _functionDescriptor.Name.DisplayName + " function: " + invokeValue + ".");
                    }
                    break;

                case FunctionWriteState.WaitingForInvokeValueUpdate:
                    // Values other than ready or error leave the state unchanged, so polling
                    // continues until one of them arrives.
                    if (invokeValue == LegacyFunction3Descriptor.ReadyValue)
                    {
                        _paramDocument.ParameterWriteScheduler.WriteFinished(this);
                        _writeFinishedDelegate();
                        Dispose();
                    }
                    else if (invokeValue == LegacyFunction3Descriptor.ErrorValue)
                    {
                        OnError("The function call " + _functionDescriptor.Name.DisplayName + " failed with an error value of " +
                                invokeValue);
                    }
                    break;                
            }
        }

        private void InvokeParameterWritten(bool succeeded)
        {
            if (!succeeded)
            {
                OnError("Function: " + _functionDescriptor.Name.DisplayName + ": write failed.");
            }
            else
            {
                // From here the next ready value completes the call and the next error value fails
                // it.
                _state = FunctionWriteState.WaitingForInvokeValueUpdate;
            }
        }
    }
}
