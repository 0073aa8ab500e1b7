/*
 * Sends one parameter value as a WriteValue request and reports the reply through a finished
 * delegate with the success flag and the value decoded from the reply request. Only one request is
 * tracked: WriteAllowed is false from sending until the reply or Abort clears it. SendWriteValue2
 * forwards to SendWriteValue without the lock.
 */
using System.Diagnostics;
using Obtanix.DataAccess;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Obtanix.Servlink.Request;
using Obtanix.Utility;

namespace Obtanix.Servlink.Parameter
{
    internal class ServlinkWriteOperation : IWriteOperation
    {
        private readonly ParameterDescriptor _descriptor;
        private ISession _session;
        private WriteOperationFinishedDelegate _finished;
        private WriteValue _writeValue;

        public ServlinkWriteOperation(ParameterDescriptor descriptor, ISession session)
        {
            _descriptor = descriptor;
            _session = session;
        }

		public bool WriteAllowed
		{
			get
			{
				return (_writeValue == null);
			}
		}

        public void SendWriteValue(TextValue newValue, WriteOperationFinishedDelegate finished, int priority, object writeLock = null)
        {
            _finished = finished;

            // When the session is not connected nothing is sent, WriteAllowed stays true and the
            // finished delegate is never called for this value.
            if (_session.IsConnected)
            {
                DataStream outStream = new MemoryDataStream(false, true);
                _descriptor.DataTypeDescriptor.WriteValueToStream(newValue, outStream);

                _writeValue = new WriteValue(_descriptor.CommunicationProperties.ServlinkHandle.Value, outStream,
                    _descriptor.DataTypeDescriptor, WriteReplyReceived);
                _session.Connection.Send(_writeValue, priority);
            }
        }

		public void SendWriteValue2(TextValue newValue, WriteOperationFinishedDelegate finished, int priority, object writeLock = null)
		{
			SendWriteValue(newValue, finished, priority);
		}

        public ISession Session
        {
			set { _session = value; }
        }

        public void Abort()
        {
            // The exchange is aborted only on a connected session; both fields are cleared
            // regardless, so a late reply notifies nobody.
            if (_writeValue != null && _session != null && _session.IsConnected)
            {
                _session.Connection.AbortMessageExchange(_writeValue);
            }

            _writeValue = null;
            _finished = null;
        }

        private void WriteReplyReceived(Request.Request request)
        {
            // Cleared before the callback, so the finished delegate can start a new write at once.
            _writeValue = null;

            WriteValue writeValue = (WriteValue)request;
            if (!writeValue.DidSucceed)
            {
                Trace.WriteLine(_descriptor.Name + " WriteValue failed. Result code: " + writeValue.ResultCode, "Servlink");
            }

            if (_finished != null)
            {
                // The decoded value is passed on failure as well as on success; failures are also
                // traced with the result code.
                _finished(writeValue.DidSucceed, _descriptor.DataTypeDescriptor.ReadValueFromStream(writeValue.Value));
            }
        }
    }
}
