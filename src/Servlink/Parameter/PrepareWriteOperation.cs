/*
 * Writes one parameter value as a WriteValue request over the session connection; when started
 * through SendWriteValue, a successful write is followed by the document's non-volatile group
 * prepare function before completion is reported, while SendWriteValue2 reports as soon as the
 * write reply arrives. WriteReplyReceived decodes the value from the reply request and then fails,
 * starts a FunctionWrite with the descriptor's group id, or finishes. Both FunctionWrite callbacks
 * and the direct paths end in NotifyFinished, which disposes the function write before calling the
 * stored finished delegate. Abort cancels whichever step is outstanding and drops the delegate, so
 * no notification follows.
 */
using System.Diagnostics;
using Obtanix.DataAccess;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Obtanix.Servlink.Request;
using Obtanix.Utility;

namespace Obtanix.Servlink.Parameter
{
    internal class PrepareWriteOperation : IWriteOperation
    {
        private readonly ParameterDescriptor _descriptor;
        private ISession _session;
        private WriteOperationFinishedDelegate _finished;
        private IParameterDocument _parameterDocument;
        private FunctionWrite _functionWrite;
        private TextValue _writtenValue;
        /// <summary>
        /// True when started by SendWriteValue and false by SendWriteValue2; read only in
        /// WriteReplyReceived to choose whether the prepare function runs.
        /// </summary>
        private bool _callPrepare;
        private WriteValue _writeValue;
        private object _writeLock;

        public PrepareWriteOperation(ParameterDescriptor descriptor, ISession session, IParameterDocument parameterDocument)
        {
            _descriptor = descriptor;
            _session = session;
            _parameterDocument = parameterDocument;
        }

		public bool WriteAllowed
		{
			get
			{
				// Both steps must be idle: the request is cleared when its reply arrives, and the
				// function write is cleared in ReleaseFunctionWrite or Abort.
				return (_writeValue == null) && (_functionWrite == null);
			}
		}

        public void SendWriteValue(TextValue newValue, WriteOperationFinishedDelegate finished, int priority, object writeLock)
        {
            _finished = finished;
            _callPrepare = true;
            _writeLock = writeLock;
            WriteValue(newValue, priority);
        }

        public void SendWriteValue2(TextValue newValue, WriteOperationFinishedDelegate finished, int priority, object writeLock)
        {
            _finished = finished;
            _callPrepare = false;
            _writeLock = writeLock;
            WriteValue(newValue, priority);
        }

        private void WriteValue(TextValue value, int priority)
        {
            DataStream outStream =  new MemoryDataStream(false, true);
            _descriptor.DataTypeDescriptor.WriteValueToStream(value, outStream);

            // When the session is not connected, no request is created, so _writeValue stays null,
            // WriteAllowed stays true and this call produces no finished callback.
            if (_session.IsConnected)
            {
                _writeValue = new WriteValue(_descriptor.CommunicationProperties.ServlinkHandle.Value, outStream,
                                            _descriptor.DataTypeDescriptor, WriteReplyReceived);
                _session.Connection.Send(_writeValue, priority);
            }
        }

        public ISession Session
        {
			// Write-only; the new session is used by later writes and by Abort.
			set { _session = value; }
        }

        public void Abort()
        {
            if (_writeValue != null)
            {
                // The exchange is aborted only on a connected session, but the request reference
                // is cleared in either case.
                if (_session != null && _session.IsConnected)
                {
                    _session.Connection.AbortMessageExchange(_writeValue);
                }
                _writeValue = null;
            }

            if (_functionWrite != null)
            {
                _functionWrite.Abort();
                _functionWrite.Dispose();
                _functionWrite = null;
            }

            // With the delegate cleared, a later NotifyFinished still releases the function write
            // but notifies nobody.
            _finished = null;
        }

        private void WriteReplyReceived(Request.Request request)
        {
            // Cleared first; on the prepare path WriteAllowed stays false because _functionWrite
            // is set below.
            _writeValue = null;

            WriteValue writeValue = (WriteValue)request;

            // Decoded before the success check so the failure path also reports a value, and kept
            // in a field because the prepare path reports it later from WriteFinished or
            // WriteFailed.
            _writtenValue = _descriptor.DataTypeDescriptor.ReadValueFromStream(writeValue.Value);

            if (!writeValue.DidSucceed)
            {
                Trace.WriteLine(_descriptor.Name + " WriteValue failed. Result code: " + writeValue.ResultCode, "Servlink");
                NotifyFinished(false, _writtenValue);
            }
            else if (_callPrepare)
            {
                // The single argument is the descriptor's non-volatile group id as text, for
                // example group 4 becomes "4".
                TextValue[] args = new[] { new TextValue(_descriptor.NonVolatileGroupId.ToString()) };
                _functionWrite = new FunctionWrite(_parameterDocument.Session.SidDocument.NonVolatileGroupPrepareFunction,
                     args, WriteFinished, WriteFailed, _parameterDocument, _session.SynchronizingObject, _writeLock);
            }
            else
            {
                NotifyFinished(true, _writtenValue);
            }
        }

        private void WriteFailed(string error)
        {
            Trace.WriteLine(_descriptor.Name + " WriteValue failed: Prepare failed. Error: " + error);
            NotifyFinished(false, _writtenValue);
        }

        private void WriteFinished()
        {
            NotifyFinished(true, _writtenValue);
        }

        private void NotifyFinished(bool didSucceed, TextValue writtenValue)
        {
            // The function write is released before the delegate runs, so both tracked steps are
            // null and WriteAllowed is true inside the callback.
            ReleaseFunctionWrite();

            if (_finished != null)
            {
                _finished(didSucceed, writtenValue);
            }
        }

        private void ReleaseFunctionWrite()
        {
            if (_functionWrite != null)
            {
                _functionWrite.Dispose();
                _functionWrite = null;
            }
        }
    }
}
