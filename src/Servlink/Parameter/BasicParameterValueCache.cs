/*
 * Adds Servlink reading and writing for a single-valued parameter to the DataAccess base cache. A
 * read sends one ReadValue for the descriptor's handle and data type and hands the reply to the
 * base's ReadValueFinished. Writes are delegated to an IWriteOperation that clones share and that
 * is kept pointed at the current session.
 */
namespace Obtanix.Servlink.Parameter
{
	using System;
	using Obtanix.DataAccess;
	using Obtanix.Sid;
	using Obtanix.Sid.Descriptors;
	using Obtanix.Servlink.Request;
	using ServlinkRequest = Obtanix.Servlink.Request.Request;


	/// <summary>
	/// Caches the values for a basic parameter that uses Servlink communication.
	/// </summary>
	internal class BasicParameterValueCache : DataAccess.BasicParameterValueCache
	{
		public BasicParameterValueCache(ISession session, ParameterDescriptor descriptor, IWriteOperation writeOperation)
			: base(session, descriptor)
		{
			_writeOperation = writeOperation;
			_handle = descriptor.CommunicationProperties.ServlinkHandle.Value;
			_dataType = descriptor.DataTypeDescriptor;

			// The explicit cast throws InvalidCastException for a non-null session that is not a
			// Servlink session.
			_writeOperation.Session = (Servlink.ISession) session;
		}

		public BasicParameterValueCache(BasicParameterValueCache other)
			: base(other)
		{
			// A clone shares the same write operation object, so writes and IsWriting are common
			// to both; the pending read is not copied.
			_writeOperation = other._writeOperation;
			_handle = other._handle;
			_dataType = other._dataType;
		}

		public override IBasicParameterValueCache Clone()
		{
			return new BasicParameterValueCache(this);
		}

		public override void AbortReadRequest()
		{
			if (_readRequest != null  &&  Session != null  &&  Session.IsConnected)
			{
				Connection.AbortMessageExchange(_readRequest);
			}

			_readRequest = null;
		}

		protected override void AbortWrite()
		{
			_writeOperation.Abort();
		}

		public override bool IsWriting
		{
			get
			{
				// Writing is inferred as the inverse of the write operation's WriteAllowed.
				return !_writeOperation.WriteAllowed;
			}
		}

		protected override void BeginWrite(TextValue value, int priority, object writeLock)
		{
			_writeOperation.SendWriteValue(value, WriteOperationFinished, priority, writeLock);
		}
		protected override void BeginWrite2(TextValue value, int priority, object writeLock)
		{
			_writeOperation.SendWriteValue2(value, WriteOperationFinished, priority, writeLock);
		}

		protected override void SessionAssigned()
		{
			_writeOperation.Session = (Servlink.ISession) Session;
		}

		public override void UpdateValue(int priority)
		{
			// Returns without reading when a read of equal or lower urgency is pending or when
			// there is no connected session; && binds tighter than ||, so the first pair is tested
			// together.
			if (IsUpdating  &&  priority >= _currentPriority  ||  Session == null  ||  !Session.IsConnected)
			{
				return;
			}

			if (IsUpdating  &&  priority < _currentPriority)
			{
				AbortReadRequest();
			}
			_currentPriority = priority;

			_readRequest = new ReadValue(_handle, _dataType, ReadValueReplyReceived);
			Connection.Send(_readRequest, _currentPriority);
		}

		private bool IsUpdating
		{
			get
			{
				return (_readRequest != null);
			}
		}

		private void ReadValueReplyReceived(ServlinkRequest request)
		{
			// The base processes the result before _readRequest is cleared, so IsUpdating is still
			// true during that call.
			ReadValueFinished(request.DidSucceed, _readRequest.Value);
			_readRequest = null;
		}


		#region Helper methods

		private IConnection Connection
		{
			get
			{
				// Casts on each access; throws if Session is not a Servlink session.
				return ((Servlink.ISession) Session).Connection;
			}
		}

		#endregion Helper methods


		#region Private data

		private ReadValue _readRequest;
		private readonly IWriteOperation _writeOperation;

		private uint _handle;
		private IDataTypeDescriptor _dataType;
		private int _currentPriority = Int32.MaxValue;

		#endregion Private data
	}
}
