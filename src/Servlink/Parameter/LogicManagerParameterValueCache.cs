/*
 * Caches a logic manager structure value read from and written to the device over a Servlink
 * session. A read sends ReadValue with the LogicManagerValue structure descriptor, and its reply
 * either builds a new LogicManagerValue or unvalues the cache. A write validates the value,
 * serializes it into a memory stream and sends it as WriteValue with a fixed nine-field structure;
 * the reply updates the cached value, raises Changed, calls the caller's callback once, then
 * raises ValueUpdated. The Session setter moves the Reconnecting subscription, so a reconnect
 * drops the cached value and pending requests without aborting them.
 */
namespace Obtanix.Servlink.Parameter
{
	using System;
	using System.Diagnostics;
	using Obtanix.DataAccess;
	using Obtanix.Sid;
	using Obtanix.Sid.Descriptors;
	using Obtanix.Servlink.Request;
	using Obtanix.Utility;
	using ServlinkRequest = Obtanix.Servlink.Request.Request;

	/// <summary>
	/// Caches the values for a logic manager parameter that uses Servlink communication.
	/// </summary>
	internal class LogicManagerParameterValueCache : ILogicManagerParameterValueCache, IUpdateValue
	{
		public LogicManagerParameterValueCache(Servlink.ISession session, LogicManagerDescriptor descriptor)
		{
			_descriptor = descriptor;
			Session = session;
		}

		#region ILogicManagerParameterValueCache implementation

		public event Action ValueUpdated;

		public LogicManagerValue Value
		{
			get
			{
				return _value;
			}
		}

		public ISession Session
		{
			get
			{
				return _session;
			}

			set
			{
				// The cached value is dropped on every assignment, even when the same session is
				// set again.
				_value = null;
				if (_session != null)
				{
					// Unsubscribing and aborting happen against the old session before the switch,
					// so aborts reach the connection that sent the requests.
					_session.Reconnecting -= SessionReconnecting;
					AbortReadRequest();
					AbortWriteRequest();
				}

				// The explicit cast throws for a non-null session that is not a Servlink session.
				_session = (Servlink.ISession) value;
				if (_session != null)
				{
					_session.Reconnecting += SessionReconnecting;
				}
			}
		}

		public bool IsReadRestricted
		{
			get
			{
				// Throws NullReferenceException when no session is set.
				return !_session.AuthorizedAt(_descriptor.ReadSecurityLevel);
			}
		}

		public bool IsWriteRestricted
		{
			get
			{
				return !_session.AuthorizedAt(_descriptor.WriteSecurityLevel);
			}
		}

		public void BeUnvalued()
		{
			_value = null;
			AbortReadRequest();
		}

		public void WriteValue(LogicManagerValue value, WriteFinishedDelegate writeFinished, int priority)
		{
			// Only one write may be pending; a second one throws instead of queueing.
			if (IsWriting)
			{
				Trace.WriteLine(DateTime.Now + " : Parameter: " + _descriptor.Name + " already has a write request delegate pending.");
				throw new InvalidOperationException("Parameter: " + _descriptor.Name + " already has a write request delegate pending.");
			}

			// The value is checked against the descriptor before anything is sent, so an invalid
			// value leaves the cache state unchanged.
			if (!LogicManagerValue.IsValid(value, _descriptor))
			{
				Trace.WriteLine("Invalid LogicManagerValue being set on LogicManagerParameter: " + _descriptor.Name.DisplayName);
				throw new ArgumentException("Invalid LogicManager value: " + value);
			}

			var writeData = new MemoryDataStream(false, true);
			value.WriteToStream(writeData);

			_writeRequest = new WriteValue(
									_descriptor.CommunicationProperties.ServlinkHandle.Value,
									writeData,
									CreateStructureDescriptor(),
									WriteReplyReceived);

			// The write uses the caller's priority and leaves _currentPriority, which governs
			// reads, unchanged.
			_session.Connection.Send(_writeRequest, priority);

			_writeFinished = writeFinished;
		}

		public bool WriteAllowed
		{
			get
			{
				// Checks only that a connection object exists; a pending write does not make this
				// false.
				return _session != null
					&& _session.Connection != null; // just tells us that we are connected
			}
		}

		public bool IsWriting
		{
			get
			{
				return (_writeRequest != null);
			}
		}

		public void AbortReadRequest()
		{
			// AbortOperation sends the abort only through a connected session, but the field is
			// cleared either way.
			AbortOperation(_readRequest);
			_readRequest = null;
		}

		public void AbortWriteRequest()
		{
			AbortOperation(_writeRequest);
			_writeRequest = null;
		}

		public bool HasChanges
		{
			get;
			private set;
		}

		public void ClearChanges()
		{
		}

		public event Action Changed;

		#endregion ILogicManagerParameterValueCache implementation


		#region IUpdateValue

		public void UpdateValue()
		{
			UpdateValue(250);
		}

		public void UpdateValue(int priority)
		{
			// Throws NullReferenceException when no session is set, rather than returning.
			if ((IsUpdating && priority >= _currentPriority) || !_session.IsConnected)
			{
				return;
			}

			if (IsUpdating && priority < _currentPriority)
			{
				AbortReadRequest();
			}
			_currentPriority = priority;

			_readRequest = new ReadValue(
										_descriptor.CommunicationProperties.ServlinkHandle.Value,
										LogicManagerValue.BuildStructureDescriptor(),
										ReadValueFinished);
			_session.Connection.Send(_readRequest, _currentPriority);
		}

		public int GetReplySize
		{
			get
			{
				// no way to know in advance; based on current configuration AND
				// could change at any time
				return 0;
			}
		}

		#endregion IUpdateValue


		private bool IsUpdating
		{
			get
			{
				return (_readRequest != null);
			}
		}


		#region Message callbacks

		private void ReadValueFinished(ServlinkRequest request)
		{
			if (request.DidSucceed)
			{
				// The raw reply is parsed against the descriptor into a fresh value object.
				_value = new LogicManagerValue(_readRequest.Value, _descriptor);
			}
			else
			{
				Trace.WriteLine(_descriptor.Name + " ReadValue failed. Result code: " + request.ResultCode, "Servlink");

				// Clears the cached value so Value reads null after a failed read.
				BeUnvalued();
			}

			_readRequest = null;
			// Raised on success and failure alike, so subscribers must check Value for null.
			IndicateValueUpdated();
		}

		private void WriteReplyReceived(ServlinkRequest request)
		{
			// Ignores replies for a write that is no longer current, such as one aborted or
			// cleared by a reconnect.
			if (request != _writeRequest)
			{
				return;
			}

			if (request.DidSucceed)
			{
				// The cache takes the value that was written rather than re-reading it from the
				// device.
				_value = new LogicManagerValue(_writeRequest.Value, _descriptor);
				if (Changed != null)
				{
					Changed();
				}
			}
			else
			{
				Trace.WriteLine(_descriptor.Name + " WriteValue failed. Result code: " + request.ResultCode, "Servlink");
			}

			// Cleared before the callback so that IsWriting is false inside it and a new write
			// does not throw; observers hear ValueUpdated only after the caller's callback.
			_writeRequest = null;
			IndicateWriteFinished(request.DidSucceed);
			IndicateValueUpdated();
		}

		#endregion Message callbacks


		#region Helper methods

		private void AbortOperation(IMessageExchange operation)
		{
			if (operation != null  &&  _session != null  &&  _session.IsConnected)
			{
				_session.Connection.AbortMessageExchange(operation);
			}
		}

		/// <summary>
		///  Indicates that the value has been changed to cause observers be notified of the change<br />
		/// </summary>
		private void IndicateValueUpdated()
		{
			if (ValueUpdated != null)
			{
				ValueUpdated();
			}
		}

		/// <summary>
		/// Indicates that a write operation has finished
		/// </summary>
		private void IndicateWriteFinished(bool succeeded)
		{
			if (_writeFinished != null)
			{
				// Copied and cleared first so the callback fires once and may register a new one.
				WriteFinishedDelegate writeFinished = _writeFinished;
				_writeFinished = null;
				writeFinished(succeeded);
			}
		}


		private StructureDescriptor CreateStructureDescriptor()
		{
			// Field layout for writes: two 16-bit, four 8-bit, then three 16-bit fields, all
			// unsigned.
			var u16 = new IntegerDescriptor(16, false);
			var u8 = new IntegerDescriptor(8, false);

			var fields = new IDataTypeDescriptor[] { u16, u16, u8, u8, u8, u8, u16, u16, u16 };
			return new StructureDescriptor(fields);
		}

		private void SessionReconnecting(ISession session)
		{
			// References are dropped without sending aborts; a pending write's callback is
			// discarded and never invoked.
			_value = null;
			_readRequest = null;
			_writeRequest = null;
			_writeFinished = null;
		}

		#endregion Helper methods


		#region Private data

		/// <summary>
		/// Starts at Int32.MaxValue so the first read's priority never counts as lower urgency.
		/// </summary>
		private int _currentPriority = Int32.MaxValue;

		private readonly LogicManagerDescriptor _descriptor;
		private Servlink.ISession _session;
		private LogicManagerValue _value;

		private ReadValue _readRequest;
		private WriteValue _writeRequest;
		private WriteFinishedDelegate _writeFinished;

		#endregion Private data
	}
}
