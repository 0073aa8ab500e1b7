/*
 * Runs a multi-step handshake to invoke a device function through its argument parameters, an
 * invoke parameter and a result parameter. The constructor only schedules the write; the scheduler
 * later calls InitializeParameters, which resolves the parameters from the document and starts
 * polling the invoke parameter. Progress is driven by value updates and write acknowledgments, and
 * _state decides what each update means. Argument values are written one at a time, each
 * acknowledgment starting the next write. Success and error both tell the scheduler the write has
 * finished, then call their delegate and dispose the object.
 */
using System;
using System.Globalization;
using Obtanix.Sid;
using Obtanix.DataAccess;
using Obtanix.Sid.Descriptors;
using System.ComponentModel;

namespace Obtanix.Servlink.Parameter
{
    /// <summary>
    /// Writes a legacy function parameter.  Will have within a given set of parameters. 
    /// 
    /// The write proceeds in the following manner:
    /// 1)  The InvokeParameter will be waited upon until it contains a value indicating the function is ready to be invoked.
    /// 2)  The ResultParameter is written with an in progress value indicating the process is beginning.
    /// 3)  The ResultParameter is waited upon until it is updated after that write.
    /// 4)  Each parameter of the function is written with the given new data.
    /// 5)  The InvokeParameter is written with the proper invoke value.
    /// 6)  The InvokeParameter is waited upon until it again contains a value indicating the function is ready to be invoked.
    /// 7)  The ResultParameter is waited upon until it reaches a value indicating the result of the function (ready or an error value).
    /// 
    /// The write is successfully completed when the write finished delegate is called.
    /// 
    /// This class owns its parameters and must be disposed.  Call Dispose when write or write failed events are called.
    /// </summary>
    internal class LegacyFunction1Write : IDisposable
    {
        public delegate void WriteFinishedDelegate();
        public delegate void WriteFailedDelegate(string failure);
        private WriteFinishedDelegate _writeFinishedDelegate;
        private WriteFailedDelegate _writeFailedDelegate;
        private const int READY_VALUE = 0;

        private LegacyFunction1Descriptor _functionDescriptor;
        /// <summary>
        /// Parameters resolved in the order of the descriptor's ParameterDescriptors values;
        /// _parametersValues is read by the same index.
        /// </summary>
        private IBasicParameter[] _parameters;
        private IBasicParameter _invokeParameter;
        private IBasicParameter _resultParameter;
        private IParameterDocument _paramDocument;
        private ParameterPollingGroup _pollingGroup;
        /// <summary>
        /// Index of the next parameter to write; it is incremented before the write is sent, so a
        /// failure names the parameter at index minus one.
        /// </summary>
        private int _writeParameterIndex;

        /// <summary>
        /// States follow the numbered steps of the summary; FunctionError is set on any error.
        /// </summary>
        private enum FunctionWriteState
        {
            WaitingForInitialInvokeValue = 0,
            WaitingForResultValueWriteAcknowledge = 1,
            WaitingForParametersWriteAcknowledge = 2,
            WaitingForInvokeValueWriteAcknowledge = 3,
            WaitingForInvokeValueReset = 4,
            WaitingForResultValueUpdate = 5,
            FunctionError = 6
        }

        FunctionWriteState _state;
        private TextValue[] _parametersValues;

        /// <summary>
        /// Lock handed over by the scheduler and passed to every parameter write.
        /// </summary>
        private object _writeLock;

        public LegacyFunction1Write(LegacyFunction1Descriptor functionDescriptor, TextValue[] parametersValues, 
                                    WriteFinishedDelegate writeFinishedDelegate, 
                                    WriteFailedDelegate writeFailedDelegate, IParameterDocument paramDocument, 
                                    ISynchronizeInvoke synchronizeObject, object writeLock = null)
        {
            _functionDescriptor = functionDescriptor;

            _writeFinishedDelegate = writeFinishedDelegate;
            _writeFailedDelegate = writeFailedDelegate;
            _paramDocument = paramDocument;

            _pollingGroup = new ParameterPollingGroup(synchronizeObject);
            if (parametersValues != null)
            {
                _parametersValues = parametersValues;
            }

            // Nothing is resolved or written here; the scheduler calls InitializeParameters with
            // the lock when this write's turn comes, and WriteFinished must later be called for
            // it.
            _paramDocument.ParameterWriteScheduler.ScheduleWrite(this, InitializeParameters, writeLock);
        }

        /// <summary>
        /// Destroys all the parameters and unregisters all event handlers.
        /// </summary>
        public void Dispose()
        {
            // Handlers are detached so later updates from the document's parameters no longer
            // reach this object.
            if (_invokeParameter != null)
            {
                _invokeParameter.ValueUpdated -= InvokeValueUpdated;
                _invokeParameter = null;
            }
            if (_resultParameter != null)
            {
                _resultParameter.ValueUpdated -= ResultValueUpdated;
                _resultParameter = null;
            }
            
            if (_pollingGroup != null)
            {
                // The polling group was created by this object, so it is disposed here.
                _pollingGroup.Dispose();
            }

            _paramDocument = null;
            _writeFailedDelegate = null;
            _writeFinishedDelegate = null;

            _functionDescriptor = null;
        }

        private void OnError(string error)
        {
            // In state FunctionError no case of either update handler matches, so later values are
            // ignored.
            _state = FunctionWriteState.FunctionError;
            
            // The scheduler is released before the failure delegate runs, then the object disposes
            // itself; it must not be used afterwards.
            _paramDocument.ParameterWriteScheduler.WriteFinished(this);
            _writeFailedDelegate(error);
            Dispose();
        }

        private void InitializeParameters(object writeLock)
        {
            _writeLock = writeLock;
            
            // Example: with three parameter descriptors, three slots are made and entries 0, 1 and
            // 2 of _parametersValues are later written to them in that order.
            _parameters = new IBasicParameter[_functionDescriptor.ParameterDescriptors.Count];
            int index = 0;
            foreach (ParameterDescriptor parameterDescriptor in _functionDescriptor.ParameterDescriptors.Values)
            {
                // A null result means the document has no such parameter; the write fails before
                // any handler is attached.
                _parameters[index] = _paramDocument.Parameter(parameterDescriptor);
                if (_parameters[index] == null)
                {
                    OnError("Function Parameter: " + parameterDescriptor.Name.DisplayName
                            + " is not available in this control application.");
                    return;
                }
                index++;
            }

            _invokeParameter = _paramDocument.Parameter(_functionDescriptor.InvokeParameterDescriptor);
            if (_invokeParameter == null)
            {
                OnError("Invoke Parameter: " + _functionDescriptor.InvokeParameterDescriptor.Name.DisplayName
                        + " is not available in this control application.");
                return;
            }

            _resultParameter = _paramDocument.Parameter(_functionDescriptor.ResultParameterDescriptor);
            if (_resultParameter == null)
            {
                OnError("Result Parameter: " + _functionDescriptor.ResultParameterDescriptor.Name.DisplayName
                        + " is not available in this control application.");
                return;
            }

            // Only the invoke parameter is watched at first; the result parameter is subscribed
            // after the in-progress value has been written.
            _invokeParameter.ValueUpdated += InvokeValueUpdated;
            _invokeParameter.AddToPollingGroup(_pollingGroup, this);
        }

        private void WriteNextParameter()
        {
            // Once all arguments are written the function is invoked; with no arguments this
            // happens on the first call.
            if (_writeParameterIndex >= _parameters.Length)
            {
                InvokeFunction();
                return;
            }

            IBasicParameter parameter = _parameters[_writeParameterIndex];
            TextValue newValue = _parametersValues[_writeParameterIndex];
            ++_writeParameterIndex;
            parameter.WriteValue(newValue, ParameterWritten, _writeLock);
        }

        private void InvokeFunction()
        {
            _state = FunctionWriteState.WaitingForInvokeValueWriteAcknowledge;
            // The invoke value comes from the descriptor; a successful write moves the state to
            // waiting for the invoke value to reset.
            _invokeParameter.WriteValue(new TextValue(LegacyFunction1Descriptor.InvokeValue),
               InvokeParameterWritten, _writeLock);
        }

        private void ResultValueUpdated(IParameter parameter)
        {
            // Fields are null after disposal or an earlier error, so late updates are dropped.
            if (_invokeParameter == null || _resultParameter == null)
            {
                return;
            }

            var value = 0;

            try
            {
                // The value is parsed as an invariant-culture integer; anything non-numeric ends
                // the write with an error.
                value = Int32.Parse(_resultParameter.ValueAsString("g", CultureInfo.InvariantCulture));
            }
            catch (FormatException)
            {
                OnError("LegacyFunction1: " + _functionDescriptor.Name.DisplayName + "'s result value is unsupported.");
                _invokeParameter = null;
                if (_resultParameter != null)
                {
                    _resultParameter.ValueUpdated -= ResultValueUpdated;
                    _resultParameter = null;
                }
                return;
            }

            switch (_state)
            {
                // Final step: ReadyValue completes the write, ErrorValue fails it, and any other
                // value keeps waiting for the next update.
                case FunctionWriteState.WaitingForResultValueUpdate:
                    if (value == LegacyFunction1Descriptor.ReadyValue)
                    {
                        _paramDocument.ParameterWriteScheduler.WriteFinished(this);

                        _writeFinishedDelegate();
                        Dispose();
                    }
                    else if (value == LegacyFunction1Descriptor.ErrorValue)
                    {
                        OnError("The function call " + _functionDescriptor.Name.DisplayName + " failed with an error value of " + value);
                    }
                    break;
                // The first result update after subscribing is taken as confirmation of the
                // in-progress write, and the argument writes begin; the value itself is not
                // checked.
                case FunctionWriteState.WaitingForResultValueWriteAcknowledge:
                    _state = FunctionWriteState.WaitingForParametersWriteAcknowledge;
                    WriteNextParameter();
                    break;
            }
        }

        private void InvokeValueUpdated(IParameter parameter)
        {
            if (_invokeParameter == null || _resultParameter == null)
            {
                return;
            }

            var value = 0;
            try
            {
                value = Int32.Parse(_invokeParameter.ValueAsString("g", CultureInfo.InvariantCulture));
            }
            catch (FormatException)
            {
                OnError("LegacyFunction1: " + _functionDescriptor.Name.DisplayName + "'s invoke value is unsupported.");
                if (_invokeParameter != null)
                {
                    _invokeParameter.ValueUpdated -= InvokeValueUpdated;
                }
                _invokeParameter = null;
                _resultParameter = null;
                return;
            }
            

            switch (_state)
            {
                // The function must be idle: InvokeReadyValue leads to writing InProgressValue to
                // the result parameter, while any other value means the device is busy and the
                // write fails.
                case FunctionWriteState.WaitingForInitialInvokeValue:
                    if (value == LegacyFunction1Descriptor.InvokeReadyValue)
                    {
                        _state = FunctionWriteState.WaitingForResultValueWriteAcknowledge;
                        _resultParameter.WriteValue(new TextValue(LegacyFunction1Descriptor.InProgressValue.ToString()),
                                                    ResultParameterWritten, _writeLock);
                    }
                    else
                    {
                        // The message is prefixed with the local time and includes the busy value.
                        OnError(DateTime.Now + " : The device is currently performing a " + _functionDescriptor.Name.DisplayName
                                + " function: " + value + ".");
                        if (_invokeParameter != null)
                        {
                            _invokeParameter.ValueUpdated -= InvokeValueUpdated;
                        }
                    }
                    break;
                // After the invoke write is acknowledged, the invoke value going back to
                // InvokeReadyValue means the device took the call; the invoke handler is detached
                // and only the result parameter decides the outcome.
                case FunctionWriteState.WaitingForInvokeValueReset:
                    {
                        if (value == LegacyFunction1Descriptor.InvokeReadyValue)
                        {
                            _state = FunctionWriteState.WaitingForResultValueUpdate;
                            _invokeParameter.ValueUpdated -= InvokeValueUpdated;
                        }
                        break;
                    }
            }
        }

        private void ParameterWritten(bool succeeded)
        {
            if (!succeeded)
            {
                // _writeParameterIndex was incremented before the write, so index minus one names
                // the parameter whose write failed.
                OnError("Function: " + _functionDescriptor.Name.DisplayName + ": Parameter: "
                + _parameters[_writeParameterIndex - 1].Name.DisplayName + " write failed.");
                return;
            }
            WriteNextParameter();
        }

        private void InvokeParameterWritten(bool succeeded)
        {
            if (!succeeded)
            {
                OnError("Function: " + _functionDescriptor.Name.DisplayName + ": write failed.");
                return;
            }
            // Invoke updates that arrive before this point are ignored, since no case handles
            // WaitingForInvokeValueWriteAcknowledge; from here the invoke handler watches for the
            // reset.
            _state = FunctionWriteState.WaitingForInvokeValueReset;
        }

        private void ResultParameterWritten(bool succeeded)
        {
            if (!succeeded)
            {
                OnError("Function: " + _functionDescriptor.Name.DisplayName + ": write failed.");
                return;
            }
            // Subscribing only after the write succeeds is what lets the next result update count
            // as the acknowledgment in ResultValueUpdated.
            _resultParameter.ValueUpdated += ResultValueUpdated;
            _resultParameter.AddToPollingGroup(_pollingGroup, this);
        }
    }
}
