/*
 * Presents a set of separate basic parameters as one array parameter. The constructor builds a
 * descriptor for each element and looks each one up in the parameter document, and element values
 * are then read straight from those parameters. UpdateValue asks every element to update and
 * tracks which are still pending, raising ValueUpdated whenever all elements hold a value.
 * WriteValues forwards each new value to the matching element and counts completions, calling the
 * caller's callback once the count reaches zero with the combined success. The ValueUpdated
 * accessors ignore duplicate handlers, notify a late subscriber at once when valued, and stop
 * tracking when the last handler leaves.
 */
using System;
using System.Collections.Generic;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Obtanix.DataAccess;

namespace Obtanix.Servlink.Parameter
{
	/// <summary>
	/// Caches the values that are defined by a set of multiple parameters.
	/// </summary>
	internal class MultiParameterArrayParameterValueCache : IArrayParameterValueCache, IUpdateValue
	{
		public MultiParameterArrayParameterValueCache(ISession session, IParameterDocument paramDocument, ParameterDescriptor descriptor)
		{
			_descriptor = descriptor;

			// DataTypeDescriptor casts to MultiParameterArrayDescriptor and throws
			// InvalidCastException for any other descriptor type.
			InitializeParameters(DataTypeDescriptor.ElementDescriptors, paramDocument);

			// The Session setter calls AbortReadRequest, which walks _parameters, so the elements
			// must be built first.
			Session = session;
		}

		private void InitializeParameters(System.Collections.ArrayList elementDescriptors, IParameterDocument paramDocument)
		{
			_parameters = new IBasicParameter[elementDescriptors.Count];

			var paramIndex = 0;
			var maximum = _descriptor.Maximum;
			var minimum = _descriptor.Minimum;
			var parameterAccess = AccessTypeFunctions.Hidden(_descriptor.Access);
			// Do not want to have array parameters flaunted in the UI, so Hide them.

			foreach (MultiParamArrayElementDescriptor element in elementDescriptors)
			{
				// Writable arrays give each element range limits derived by ElementRangeLimit from
				// the array's minimum and maximum; read-only arrays pass the array's own limits
				// unchanged.
				if (!_descriptor.IsReadOnly)
				{
					minimum = DataTypeDescriptor.ElementRangeLimit(_descriptor.Minimum);
					maximum = DataTypeDescriptor.ElementRangeLimit(_descriptor.Maximum);
				}

				// Example: an array whose escaped name is X yields X[0], X[1] and so on.
				var elementName = _descriptor.Name.EscapedName + "[" + paramIndex + "]";
				var parameterDescriptor = new ParameterDescriptor(
					elementName,
					element.CommunicationProperties,
					null,
					parameterAccess,
					element.DataType,
					_descriptor.ReadSecurityLevel,
					_descriptor.WriteSecurityLevel,
					null,
					minimum,
					maximum,
					null,
					null,
					element.NonVolatileGroupId
					);

				// Elements come from the document rather than being created here; a missing one
				// aborts construction with an exception.
				_parameters[paramIndex] = paramDocument.Parameter(parameterDescriptor);
				if (_parameters[paramIndex] == null)
				{
					throw new Exception("Array element parameter " + parameterDescriptor.Name + " could not be found.");
				}
				paramIndex++;
			}
		}

		public void Dispose()
		{
			// clean up all of the parameters
			AbortReadRequest();
			AbortWriteRequest();
		}

		#region IArrayParameterValueCache implementation

		public event Action ValueUpdated
		{
			add
			{
				// check to see if it's already hooked up, if so, do nothing
				if (_valueUpdated != null  &&  Array.IndexOf(_valueUpdated.GetInvocationList(), value) >= 0)
				{
					return;
				}

				_valueUpdated += value;

				// needed so that the grid will display CurrentValueUnavailable if we have changed device configurations
				if (IsValued)
				{
					// Only the new handler is called here, not the existing ones.
					value();
				}
			}

			remove
			{
				_valueUpdated -= value;

				if (_valueUpdated == null)
				{
					// Removing the last handler detaches from the elements when connected and
					// clears the pending list; element values themselves are not cleared.
					BeUnvalued();
				}
			}
		}

		public TextValue GetElementValue(uint index)
		{
			// Builds the full array and then indexes it, so an index past the element count throws
			// IndexOutOfRangeException.
			return TextValues[index];
		}

		public TextValue TextValue
		{
			get
			{
				if (!IsValued)
					throw new InvalidOperationException("Parameter is not valued");

				return new TextValue(TextValues);
			}

			set
			{
				throw new Exception("The method or operation is not implemented.");
			}
		}

		public TextValue[] TextValues
		{
			get
			{
				// A new array is built on each call from the elements' current values.
				return Array.ConvertAll(_parameters, delegate(IBasicParameter param) { return param.TextValue; });
			}
		}

		public void BeUnvalued()
		{
			AbortReadRequest();
		}

		public void AbortReadRequest()
		{
			if (_session != null && _session.IsConnected)
			{
				// Handlers are detached only through a connected session, but the pending list is
				// cleared regardless, which ends IsUpdating.
				foreach (var parameter in _parameters)
				{
					parameter.ValueUpdated -= ParameterValueUpdated;
				}
			}

			_pendingUpdateParameters.Clear();
		}

		public void AbortWriteRequest()
		{
			// Element writes are aborted only with a connected session, while the callback and
			// count are reset in every case.
			if (_session != null && _session.IsConnected)
			{
				foreach (var parameter in _parameters)
				{
					parameter.AbortWriteRequest();
				}
			}

			_writeFinished = null;
			_pendingWritesCount = 0;
		}

		public bool WriteAllowed
		{
			get
			{
				return _session != null
					&& _session.IsConnected
					&& !IsWriting; // tells us we can write a single value, but not more values...
			}
		}

		public bool IsWriting
		{
			get
			{
				return (_pendingWritesCount != 0);
			}
		}

		public void WriteValues(uint beginIndex,
								TextValue[] newValues,
								WriteFinishedDelegate writeFinished,
								int priority,
								object writeLock = null)
		{
			if (IsWriting)
			{
				// A new write is refused while any element write from an earlier call is
				// outstanding.
				throw new InvalidOperationException(String.Empty);
			}

			// Example: three values from beginIndex 2 target elements 2, 3 and 4 and set the count
			// to 3; an index past the last element throws IndexOutOfRangeException.
			_pendingWritesCount = (uint)newValues.Length;
			_writeFinished = writeFinished;
			for (var index = 0; index < newValues.Length; index++)
			{
				_parameters[index + beginIndex].WriteValue(newValues[index], SubordinateWriteFinished, priority, writeLock);
			}
		}
		public void WriteValues2(uint beginIndex,
								TextValue[] newValues,
								WriteFinishedDelegate writeFinished,
								int priority,
								object writeLock = null)
		{

			if (IsWriting)
			{
				throw new InvalidOperationException(String.Empty);
			}

			for (var index = 0; index < newValues.Length; index++)
			{
				// Same fan-out as WriteValues but through each element's WriteValue2.
				_parameters[index + beginIndex].WriteValue2(newValues[index], SubordinateWriteFinished, priority, writeLock);
			}

			_pendingWritesCount = (uint)newValues.Length;
			_writeFinished = writeFinished;
		}

		public bool IsValued
		{
			get
			{
				// All elements must be valued; an empty element list counts as valued.
				foreach (var parameter in _parameters)
				{
					if (!parameter.IsValued)
					{
						return false;
					}
				}
				return true;
			}
		}

		#endregion IArrayParameterValueCache implementation


		#region Writing support

		private void ParameterValueUpdated(IParameter parameter)
		{
			// Remove is a no-op for an element that was not pending.
			_pendingUpdateParameters.Remove(parameter);

			// Fires on every element update while all elements are valued, not only when the last
			// pending one reports.
			if (IsValued  &&  _valueUpdated != null)
			{
				_valueUpdated();
			}
		}

		#endregion Writing support


		#region Helper methods
		private int Size
		{
			get
			{
				return ((IArrayDescriptor) _descriptor.DataTypeDescriptor).Size;
			}
		}

		public DataAccess.ISession Session
		{
			get
			{
				return _session;
			}
			set
			{
				// Aborts against the old session before switching.
				AbortReadRequest();
				// The as cast turns a session that is not a Servlink session into null.
				_session = value as ISession;
			}
		}

		public bool IsReadRestricted
		{
			get
			{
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
				return true;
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

		#endregion Helper methods
		private bool IsUpdating
		{
			get
			{
				return (_pendingUpdateParameters.Count > 0);
			}
		}

		public void UpdateValue()
		{
			UpdateValue(250);
		}

		public void UpdateValue(int priority)
		{
			// Unlike the single-request caches, a call while elements are pending is ignored
			// whatever its priority.
			if (IsUpdating)
			{
				return;
			}

			foreach (var parameter in _parameters)
			{
				// Added before the element's update starts so a reply that arrives synchronously
				// finds it in the list.
				_pendingUpdateParameters.Add(parameter);
				// Removing before adding keeps exactly one subscription per element across
				// repeated updates.
				parameter.ValueUpdated -= ParameterValueUpdated;
				parameter.ValueUpdated += ParameterValueUpdated;
				parameter.UpdateValue(priority);
			}
		}

		#region Private data

		private readonly ParameterDescriptor _descriptor;

		/// <summary>
		/// Elements still awaiting an update reply; a non-empty list means an update is in
		/// progress.
		/// </summary>
		private readonly List<IParameter> _pendingUpdateParameters = new List<IParameter>();
		private Action _valueUpdated;

		private IBasicParameter[] _parameters;

		private ISession _session;

		private WriteFinishedDelegate _writeFinished;
		private uint _pendingWritesCount;
		/// <summary>
		/// The logical AND of element results for the current write, reset to true after it is
		/// reported.
		/// </summary>
		private bool _writeSucceeded = true;

		private MultiParameterArrayDescriptor DataTypeDescriptor
		{
			get
			{
				return (MultiParameterArrayDescriptor)_descriptor.DataTypeDescriptor;
			}
		}

		private void SubordinateWriteFinished(bool succeeded)
		{
			// Example: three writes where the second fails move the count 3, 2, 1, 0 and the flag
			// true, false, false, so the caller receives false.
			_pendingWritesCount--;
			_writeSucceeded &= succeeded;

			if (_pendingWritesCount == 0  &&  _writeFinished != null)
			{
				var callback = _writeFinished;
				_writeFinished = null;
				callback(_writeSucceeded);
				_writeSucceeded = true;
			}
		}

		#endregion Private data
	}
}
