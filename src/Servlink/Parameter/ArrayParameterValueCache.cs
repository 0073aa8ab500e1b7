/*
 * Holds a device array parameter's elements as TextValue slots and fills them over a Servlink
 * session connection. UpdateValue starts a ReadArray at index 0. Each reply copies its chunk into
 * the slots, and OnReadArrayReply keeps issuing follow-on reads from the end of the last chunk
 * until the whole size is covered, then raises ValueUpdated. WriteValues hands a range to a
 * WriteArrayOperation whose completion callback either copies the written values in and raises
 * Changed and ValueUpdated, or re-reads on failure, before calling the caller's callback once. The
 * pending read and write objects double as the updating and writing flags, and a remembered
 * priority decides whether a new read may replace a running one.
 */
namespace Obtanix.Servlink.Parameter
{
	using System;
	using System.Diagnostics;
	using Obtanix.DataAccess;
	using Obtanix.Sid;
	using Obtanix.Sid.Descriptors;
	using Obtanix.Servlink.Request;
	using ServlinkRequest = Obtanix.Servlink.Request.Request;


	/// <summary>
	/// Caches the values for an array parameter that uses Servlink communication.
	/// </summary>
	internal class ArrayParameterValueCache : IArrayParameterValueCache, IUpdateValue
	{
		public ArrayParameterValueCache(Servlink.ISession session, ParameterDescriptor descriptor)
		{
			_descriptor = descriptor;
			// The slot array is sized once from the array descriptor, and a null slot means that
			// element has not been read, which IsValued relies on.
			_values = new TextValue[((IArrayDescriptor)_descriptor.DataTypeDescriptor).Size];
			// Goes through the Session setter, which calls AbortReadRequest first; with no read
			// pending that only clears _readRequest.
			Session = session;
		}


		#region IArrayParameterValueCache implementation

		public event Action ValueUpdated;

		public TextValue GetElementValue(uint index)
		{
			// There is no bounds check of its own: an index at or past Size throws
			// IndexOutOfRangeException, and an element not yet read returns null.
			return _values[index];
		}

		public TextValue TextValue
		{
			get
			{
				if (!IsValued)
					throw new InvalidOperationException("Parameter is not valued");

				return new TextValue(_values);
			}

			set
			{
				throw new Exception("The method or operation is not implemented.");
			}
		}

		public bool IsValued
		{
			get
			{
				// The array is valued only when every slot holds a value, so a single null slot,
				// for example after a failed read, makes the whole array unvalued; a Size of 0
				// counts as valued because Array.Exists finds nothing.
				return !Array.Exists(_values, delegate (TextValue element)
				{
					return (element == null);
				} );
			}
		}

		public void BeUnvalued()
		{
			for (var index = 0; index < _values.Length; index++)
			{
				_values[index] = null;
			}

			AbortReadRequest();
		}

		public void AbortReadRequest()
		{
			// The abort is sent only through a connected session; otherwise the request reference
			// is just dropped locally.
			if (_readRequest != null  &&  _session != null  &&  _session.IsConnected)
			{
				_session.Connection.AbortMessageExchange(_readRequest);
			}

			_readRequest = null;
		}

		public void AbortWriteRequest()
		{
			if (_writeOperation != null)
			{
				_writeOperation.Abort();
				_writeOperation = null;
			}
		}

		public bool IsWriting
		{
			get
			{
				return (_writeOperation != null);
			}
		}

		public void WriteValues(uint beginIndex,
								TextValue[] newValues,
								WriteFinishedDelegate writeFinished,
								int priority,
								object writeLock = null)
		{
			// With no connection the caller hears of failure at once, synchronously, and no
			// operation is created.
			if (!_session.IsConnected)
			{
				if (writeFinished != null)
				{
					writeFinished(false);
				}
				return;
			}

			// The operation carries beginIndex and the values back to WriteOperationFinished,
			// which is how the cache learns where to copy them; GetNumericDescriptor throws if the
			// element type is not numeric.
			_writeOperation = new WriteArrayOperation(
						_session,
						_descriptor.CommunicationProperties.ServlinkHandle.Value,
						GetNumericDescriptor(),
						beginIndex,
						newValues,
						priority,
						WriteOperationFinished);

			// WriteOperationFinished consumes and clears this callback, so it fires at most once
			// per write.
			_writeFinished = writeFinished;
		}
		public void WriteValues2(uint beginIndex,
								TextValue[] newValues,
								WriteFinishedDelegate writeFinished,
								int priority,
								object writeLock = null)
		{
			WriteValues(beginIndex, newValues, writeFinished, priority, null);
		}

		private void WriteOperationFinished(bool succeeded, uint beginIndex, TextValue[] values)
		{
			if (succeeded)
			{
				// Changed fires before the slots are updated, so Changed handlers still see the
				// old values, while ValueUpdated comes after the copy.
				if (Changed != null)
				{
					Changed();
				}
				SetValues((int) beginIndex, values);
				IndicateValueUpdated();
			}
			else
			{
				Trace.WriteLine(_descriptor.Name + " WriteValues failed.", "Servlink");
				// On failure the whole array is re-read at the default priority of 250 so the
				// cache reflects what the device actually holds.
				UpdateValue();
			}

			// Cleared before the callback runs so that IsWriting reads false inside it and the
			// callback can start another write.
			_writeOperation = null;

			if (_writeFinished != null)
			{
				// Copied and cleared first so a callback that starts a new write can store its own
				// callback without it being wiped afterwards.
				var callback = _writeFinished;
				_writeFinished = null;
				callback(succeeded);
			}
		}

		private void SetValues(int beginIndex, TextValue[] deviceValues)
		{
			// Array.Copy throws if beginIndex plus the number of values exceeds Size.
			Array.Copy(deviceValues, 0, _values, beginIndex, deviceValues.Length);
		}

		private void ReadArrayValues(int beginIndex)
		{
			// Without a connection the read is skipped silently and no ValueUpdated is raised.
			if (_session.Connection == null)
			{
				return;
			}

			// Asks for every element left from beginIndex; with Size 100 and beginIndex 40 the
			// count is 60.
			_readRequest = new ReadArray(
										_descriptor.CommunicationProperties.ServlinkHandle.Value,
										GetNumericDescriptor(),
										beginIndex,
										Size - beginIndex,
										OnReadArrayReply);

			_session.Connection.Send(_readRequest, _currentPriority);
		}

		private void OnReadArrayReply(ServlinkRequest request)
		{
			// Uses _readRequest rather than the request argument to reach the typed BeginIndex and
			// Values.
			if (_readRequest.DidSucceed)
			{
				SetValues(_readRequest.BeginIndex, _readRequest.Values);

				// check to see if we're done reading all the values
				var endIndex = _readRequest.BeginIndex + _readRequest.Values.Length;
				// Example: Size 100 and a first reply of 40 values from 0 give endIndex 40, so
				// ReadArrayValues(40) asks for 60 more; _readRequest stays set, IsUpdating stays
				// true, and ValueUpdated waits for the last chunk.
				if (endIndex < Size)
				{
					ReadArrayValues(endIndex);
					return;
				}
			}
			else
			{
				Trace.WriteLine(_descriptor.Name + " ReadArray failed. Result code: " + request.ResultCode, "Servlink");

				// Clears every slot, including chunks already read in this pass, so a partial
				// array is never reported as valued.
				BeUnvalued();
			}

			// Reached after the last chunk or a failure; clearing the request ends IsUpdating
			// before observers are told.
			_readRequest = null;
			IndicateValueUpdated();
		}

		private int Size
		{
			get
			{
				return ((IArrayDescriptor) _descriptor.DataTypeDescriptor).Size;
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
				// Any read is aborted against the old session before switching, so the abort goes
				// to the connection that sent it.
				AbortReadRequest();
				// The as cast turns a session that is not a Servlink session into null.
				_session = value as Servlink.ISession;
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

		public bool IsMultiParameterArray
		{
			get
			{
				return false;
			}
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

		#endregion IArrayParameterValueCache implementation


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

		private bool IsUpdating
		{
			get
			{
				return (_readRequest != null);
			}
		}

		public void UpdateValue()
		{
			UpdateValue(250);
		}

		public void UpdateValue(int priority)
		{
			// if this already is updating and we're not increasing priority, just return
			if (IsUpdating  &&  priority >= _currentPriority)
			{
				return;
			}

			// if we are getting a higher priority, abort the current request
			if (_readRequest != null  &&  priority < _currentPriority)
			{
				AbortReadRequest();
			}

			_currentPriority = priority;

			// Every update restarts from index 0, replacing all slots chunk by chunk.
			ReadArrayValues(0);
		}


		#region Helper methods

		private INumericDescriptor GetNumericDescriptor()
		{
			// Both reads and writes need a numeric element type; any other type throws
			// InvalidOperationException naming the parameter.
			if (!(((IArrayDescriptor) _descriptor.DataTypeDescriptor).DeviceDataType is INumericDescriptor))
			{
				throw new InvalidOperationException(String.Format("Parameter {0} does not support numeric operations.", _descriptor.Name));
			}
			return (INumericDescriptor) ((IArrayDescriptor) _descriptor.DataTypeDescriptor).DeviceDataType;
		}

		#endregion Helper methods


		#region Private data

		/// <summary>
		/// Starts at Int32.MaxValue so the first request's priority is never treated as a lowering
		/// of urgency.
		/// </summary>
		private int _currentPriority = Int32.MaxValue;

		private readonly ParameterDescriptor _descriptor;
		private TextValue[] _values;

		private Servlink.ISession _session;

		private ReadArray _readRequest;
		private WriteArrayOperation _writeOperation;
		private WriteFinishedDelegate _writeFinished;

		#endregion Private data
	}
}
