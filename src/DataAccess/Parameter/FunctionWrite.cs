/*
 * Runs a device function call as one write on the parameter document's write scheduler, which
 * keeps other scheduled writes waiting until this one releases it. Start runs when this write's
 * turn comes. It resolves the function's parameters with the invoke parameter last, then
 * subscribes to the invoke parameter's updates and polls it. InvokeValueUpdated drives the state
 * machine from those polled values, and WriteNextParameter chains the parameter writes through
 * their completion callbacks. Finish, Fail and Abort all set Done and end in Dispose, which
 * unhooks the polling and releases the scheduler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Obtanix.Servlink.Parameter;

namespace Obtanix.DataAccess
{
    /// <summary>
    /// Calls a SID function of the device, as a scheduled write of the parameter document:
    /// 1) the invoke parameter is polled until it holds ReadyValue or ErrorValue (any other value: the device is busy),
    /// 2) the function's parameters (of a FunctionDescriptor) are written with the given values, in order,
    /// 3) the invoke parameter is written with InvokeValue,
    /// 4) the invoke parameter is polled until it holds ReadyValue (finished) or ErrorValue (failed).
    /// The values are FunctionDescriptor's.
    /// Dispose it when it has finished or failed.
    /// </summary>
    public class FunctionWrite : IDisposable
    {
        /// <summary>
        /// Unlike the namespace-level WriteFinishedDelegate, this one takes no success flag; a
        /// failure goes to WriteFailedDelegate with a message instead.
        /// </summary>
        public delegate void WriteFinishedDelegate();
        public delegate void WriteFailedDelegate(string failure);

        /// <summary>
        /// Moves WaitingForReady to WritingParameters to WaitingForInvokeWritten to
        /// WaitingForResult, or to Done from any state; polled values that arrive while writing are
        /// ignored.
        /// </summary>
        private enum State
        {
            WaitingForReady,
            WritingParameters,
            WaitingForInvokeWritten,
            WaitingForResult,
            Done
        }

        private readonly IFunctionDescriptor _functionDescriptor;
        private readonly TextValue[] _values;
        private WriteFinishedDelegate _writeFinished;
        private WriteFailedDelegate _writeFailed;
        private IParameterDocument _paramDocument;
        private readonly ParameterPollingGroup _pollingGroup;
        /// <summary>
        /// The function's parameters in descriptor order, then the invoke parameter as the last
        /// element, so it holds one more entry than _values.
        /// </summary>
        private readonly List<IBasicParameter> _parameters = new List<IBasicParameter>();
        private IBasicParameter _invokeParameter;
        private State _state = State.WaitingForReady;
        /// <summary>
        /// The lock the scheduler started this write with, passed on to every parameter write.
        /// </summary>
        private object _writeLock;
        /// <summary>
        /// Index of the parameter write in flight, so Abort can cancel it.
        /// </summary>
        private int _writeIndex;

        public FunctionWrite(IFunctionDescriptor functionDescriptor, TextValue[] parameterValues, WriteFinishedDelegate writeFinished,
                             WriteFailedDelegate writeFailed, IParameterDocument paramDocument, ISynchronizeInvoke synchronizeObject,
                             object writeLock = null)
        {
            _functionDescriptor = functionDescriptor;
            _values = parameterValues ?? new TextValue[0];
            _writeFinished = writeFinished;
            _writeFailed = writeFailed;
            _paramDocument = paramDocument;
            _pollingGroup = new ParameterPollingGroup(synchronizeObject);

            // When nothing else is running, the scheduler starts this write at once, so Start, and
            // even writeFailed, can run before the constructor returns.
            _paramDocument.ParameterWriteScheduler.ScheduleWrite(this, Start, writeLock);
        }

        private string FunctionName
        {
            get { return _functionDescriptor.Name.DisplayName; }
        }

        /// <summary>Stops the function write; neither delegate is called afterwards.</summary>
        public void Abort()
        {
            // Only in these states is a parameter write pending, at _writeIndex.
            if (_state == State.WritingParameters || _state == State.WaitingForInvokeWritten)
            {
                _parameters[_writeIndex].AbortWriteRequest();
            }
            // Done before Dispose, so a late write callback returns at its first check.
            _state = State.Done;
            Dispose();
        }

        public void Dispose()
        {
            _writeFinished = null;
            _writeFailed = null;
            if (_invokeParameter != null)
            {
                _invokeParameter.ValueUpdated -= InvokeValueUpdated;
                _invokeParameter.RemoveFromPollingGroup(_pollingGroup, this);
            }
            _pollingGroup.Dispose();
            // The null check keeps repeated Dispose calls from releasing the scheduler twice.
            if (_paramDocument != null)
            {
                _paramDocument.ParameterWriteScheduler.WriteFinished(this);
                _paramDocument = null;
            }
        }

        private void Start(object writeLock)
        {
            _writeLock = writeLock;

            // A descriptor of another type adds no parameters, so it accepts only an empty value
            // array.
            var descriptor = _functionDescriptor as FunctionDescriptor;
            if (descriptor != null)
            {
                foreach (ParameterDescriptor parameterDescriptor in descriptor.ParameterDescriptors)
                {
                    _parameters.Add(_paramDocument.Parameter(parameterDescriptor));
                }
            }
            // Example: a function with two parameters called with three values fails here with
            // "takes 2 parameters, not 3".
            if (_parameters.Count != _values.Length)
            {
                Fail("Function " + FunctionName + " takes " + _parameters.Count + " parameters, not " + _values.Length + ".");
                return;
            }

            _invokeParameter = _paramDocument.Parameter(_functionDescriptor.InvokeParameterDescriptor);
            _parameters.Add(_invokeParameter);
            if (_parameters.Contains(null))
            {
                // Cleared so Dispose does not unsubscribe a handler that was never added.
                _invokeParameter = null;
                Fail("Function " + FunctionName + ": a parameter of it is not available in this control application.");
                return;
            }
            // Subscribed before polling starts, so the first polled value is not missed.
            _invokeParameter.ValueUpdated += InvokeValueUpdated;
            _invokeParameter.AddToPollingGroup(_pollingGroup, this);
        }

        private void InvokeValueUpdated(IParameter parameter)
        {
            int value;
            // A value that does not parse as an integer fails the call in any state.
            if (!Int32.TryParse(_invokeParameter.ValueAsString("g", CultureInfo.InvariantCulture), NumberStyles.Integer,
                                CultureInfo.InvariantCulture, out value))
            {
                Fail("Function " + FunctionName + ": its invoke value could not be read.");
                return;
            }

            if (_state == State.WaitingForReady)
            {
                // ErrorValue also counts as idle: a failed earlier call leaves the device free for
                // a new one.
                if (value == FunctionDescriptor.ReadyValue || value == FunctionDescriptor.ErrorValue)
                {
                    _state = State.WritingParameters;
                    WriteNextParameter(0);
                }
            }
            else if (_state == State.WaitingForResult)
            {
                // Any other value means the device is still working; polling goes on.
                if (value == FunctionDescriptor.ReadyValue)
                {
                    Finish();
                }
                else if (value == FunctionDescriptor.ErrorValue)
                {
                    Fail("The function call " + FunctionName + " failed with an error value of " + value);
                }
            }
        }

        /// <summary>Writes the parameter at index, then the next ones, then the invoke parameter (the last one).</summary>
        private void WriteNextParameter(int index)
        {
            _writeIndex = index;
            // Example: with two function parameters the list holds three entries, and index 2
            // writes InvokeValue as an invariant string.
            var isInvoke = index == _parameters.Count - 1;
            var value = isInvoke ? new TextValue(FunctionDescriptor.InvokeValue.ToString(CultureInfo.InvariantCulture)) : _values[index];
            if (isInvoke)
            {
                // Set before the write starts, so an Abort during it cancels this write.
                _state = State.WaitingForInvokeWritten;
            }

            _parameters[index].WriteValue(value, delegate(bool succeeded)
            {
                // A callback that arrives after Abort or Fail is ignored.
                if (_state == State.Done)
                {
                    return;
                }
                if (!succeeded)
                {
                    Fail("Function " + FunctionName + ": writing " + _parameters[index].Name.DisplayName + " failed.");
                }
                else if (isInvoke)
                {
                    // The result now comes from polling, through InvokeValueUpdated.
                    _state = State.WaitingForResult;
                }
                else
                {
                    // Each write starts only after the previous one succeeded, keeping the
                    // descriptor's order.
                    WriteNextParameter(index + 1);
                }
            }, _writeLock);
        }

        private void Finish()
        {
            // Copied first because Dispose clears the field; Dispose runs before the callback so
            // the scheduler is already released when the caller continues.
            var writeFinished = _writeFinished;
            _state = State.Done;
            Dispose();
            if (writeFinished != null)
            {
                writeFinished();
            }
        }

        private void Fail(string failure)
        {
            var writeFailed = _writeFailed;
            _state = State.Done;
            Dispose();
            if (writeFailed != null)
            {
                writeFailed(failure);
            }
        }
    }
}
