/*
 * Invokes a device function through one invoke parameter that carries both the command and the
 * function's status. The constructor schedules the write; the scheduler then calls
 * InitializeParameters, which resolves the invoke parameter and starts polling it. The first
 * update must show the function idle (ready or error); the caller's invoke value is then written,
 * and later updates decide success or failure. Both end paths release the scheduler, call their
 * delegate and dispose the object.
 */
using System;
using System.Globalization;
using Obtanix.Sid;
using Obtanix.DataAccess;
using System.ComponentModel;
using Obtanix.Sid.Descriptors;

namespace Obtanix.Servlink.Parameter
{
    /// <summary>
    /// Writes a legacy function parameter.  
    /// 
    /// The write proceeds in the following manner:
    /// 1)  The InvokeParameter will be waited upon until it contains a value indicating the function is ready to be invoked (ready or error).
    /// 2)  The InvokeParameter is written with the proper invoke value.
    /// 3)  The InvokeParameter is waited upon until it reaches a value indicating the result of the function (ready or error)
    /// 
    /// The write is successfully completed when the write finished delegate is called.
    /// 
    /// This class owns its parameters and must be disposed.  Call Dispose when write or write failed events are called.
    /// </summary>
    internal class LegacyFunction2Write : IDisposable
    {
        public delegate void WriteFinishedDelegate();
        public delegate void WriteFailedDelegate(string failure);
        private WriteFinishedDelegate _writeFinishedDelegate;
        private WriteFailedDelegate _writeFailedDelegate;

        private LegacyFunction2Descriptor _functionDescriptor;
        /// <summary>
        /// Value written to the invoke parameter to start the function, supplied by the caller.
        /// </summary>
        private TextValue _invokeValue;
        private IBasicParameter _invokeParameter;
        private IParameterDocument _paramDocument;
        private ParameterPollingGroup _pollingGroup;

        private enum FunctionWriteState
        {
            WaitingForInitialInvokeValue = 0,
            WaitingForInvokeValueWriteAcknowledge = 1,
            WaitingForInvokeValueUpdate = 2,
            FunctionError = 3
        }

        /// <summary>
        /// Decides how each invoke update is read; FunctionError matches no case, so updates after
        /// an error are ignored.
        /// </summary>
        private FunctionWriteState _state;

        private object _writeLock;

        public LegacyFunction2Write(LegacyFunction2Descriptor functionDescriptor, TextValue invokeValue, 
                                    WriteFinishedDelegate writeFinishedDelegate, 
                                    WriteFailedDelegate writeFailedDelegate, IParameterDocument paramDocument, 
                                    ISynchronizeInvoke synchronizeObject, object writeLock = null)
        {
            _functionDescriptor = functionDescriptor;

            _invokeValue = invokeValue;

            _writeFinishedDelegate = writeFinishedDelegate;
            _writeFailedDelegate = writeFailedDelegate;
            _paramDocument = paramDocument;

            _pollingGroup = new ParameterPollingGroup(synchronizeObject);

            // The write waits for the scheduler, which hands InitializeParameters the lock used
            // for the invoke write.
            _paramDocument.ParameterWriteScheduler.ScheduleWrite(this, InitializeParameters, writeLock);
        }

        /// <summary>
        /// Destroys all the parameters and unregisters all event handlers.
        /// </summary>
        public void Dispose()
        {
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

            _paramDocument.ParameterWriteScheduler.WriteFinished(this);
            _writeFailedDelegate(error);
            Dispose();
        }


        private void InitializeParameters(object writeLock)
        {
            _writeLock = writeLock;
            
            // A missing invoke parameter fails the write before any handler is attached.
            _invokeParameter = _paramDocument.Parameter(_functionDescriptor.InvokeParameterDescriptor);
            if (_invokeParameter == null)
            {
                OnError("Function Parameter: " + _functionDescriptor.InvokeParameterDescriptor.Name.DisplayName
                        + " is not available in this control application.");
                return;
            }

            _invokeParameter.ValueUpdated += InvokeValueUpdated;
            _invokeParameter.AddToPollingGroup(_pollingGroup, this);
        }

        private void InvokeFunction()
        {
            _state = FunctionWriteState.WaitingForInvokeValueWriteAcknowledge;
            _invokeParameter.WriteValue(_invokeValue, InvokeParameterWritten, _writeLock);
        }

        private void InvokeValueUpdated(IParameter parameter)
        {
            // Null after disposal or an earlier error, so late updates are dropped.
            if (_invokeParameter == null)
            {
                return;
            }

            var value = 0;
            try
            {
                // The value is parsed as an invariant-culture integer; anything non-numeric ends
                // the write with an error.
                value = Int32.Parse(_invokeParameter.ValueAsString("g", CultureInfo.InvariantCulture));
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
                    // Both ReadyValue and ErrorValue count as idle, so a function whose last run
                    // failed can be invoked again; any other value means the device is busy and
                    // the write fails. InvokeFunction then replaces the state set here with
                    // WaitingForInvokeValueWriteAcknowledge.
                    if ((value == LegacyFunction2Descriptor.ReadyValue) || (value == LegacyFunction2Descriptor.ErrorValue))
                    {
                        _state = FunctionWriteState.WaitingForInvokeValueUpdate;
                        InvokeFunction();
                    }
                    else
                    {
                        OnError(DateTime.Now + " : The device is currently performing a " + _functionDescriptor.Name.DisplayName
                                + " function: " + value + ".");
                    }
                    break;
                case FunctionWriteState.WaitingForInvokeValueUpdate:
                    // ReadyValue completes the write and ErrorValue fails it; any other value
                    // keeps waiting for the next update.
                    if (value == LegacyFunction2Descriptor.ReadyValue)
                    {
                            
                        _paramDocument.ParameterWriteScheduler.WriteFinished(this);

                        _writeFinishedDelegate();
                        Dispose();
                        
                    }
                    else if (value == LegacyFunction2Descriptor.ErrorValue)
                    {
                        OnError("The function call " + _functionDescriptor.Name.DisplayName + " failed with an error value of " + value);
                    }
                    break;
                // Updates are not acted on until the invoke write has been acknowledged.
                case FunctionWriteState.WaitingForInvokeValueWriteAcknowledge:
                    //ignore this value change, we are waiting for a write acknowledgement
                    break;
            }
        }

        private void InvokeParameterWritten(bool succeeded)
        {
            if (!succeeded)
            {
                OnError("Function: " + _functionDescriptor.Name.DisplayName + ": write failed.");
                return;
            }
            // From here the next updates are checked for the function's final ready or error
            // value.
            _state = FunctionWriteState.WaitingForInvokeValueUpdate;
        }
    }
}
