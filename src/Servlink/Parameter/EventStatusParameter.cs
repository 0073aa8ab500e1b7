/*
 * Keeps a list of event structures in sync with a device over the session's connection, and sends
 * commands that act on all events or on one selected event. An update first reads a 32-bit state
 * value; only on the initial read or when that value has changed are the values cleared and the
 * event array read again in chunks from index zero. Each chunk is appended and the index advanced
 * until the device answers with an invalid begin index, which ends the read and signals a status
 * change. On devices with selection support, a command first writes the event id to a selector
 * register, then writes the command value, then requests a fresh update. The single _readRequest
 * field is shared by the whole read chain and also serves as the in-progress flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtanix.DataAccess;
using Obtanix.Sid.Descriptors;
using Obtanix.Sid;
using Obtanix.Servlink.Request;
using Obtanix.Utility;
using System.Diagnostics;

namespace Obtanix.Servlink.Parameter
{
    /// <summary>
    /// Event status that supports array read.
    /// 
    /// Also supports automatically writing a selector register for devices that
    /// support selectors.
    /// </summary>
    internal class EventStatusParameter : DataAccess.EventStatusParameter
    {
        /// <summary>
        /// Shared descriptor for signed 32-bit values, used both for the state read and for the
        /// selector write.
        /// </summary>
        private IntegerDescriptor _int32Descriptor = new IntegerDescriptor(32, true);
        /// <summary>
        /// Start index of the next ReadArray chunk; reset to zero on each state read and advanced
        /// by each chunk's element count.
        /// </summary>
        private int _nextReadIndex;
        /// <summary>
        /// Last state value read from the device; a change in it is what triggers a full re-read of
        /// the event array.
        /// </summary>
        private int _arrayState = 0;
        /// <summary>
        /// The request now outstanding; non-null means an update is under way, and the completion
        /// callbacks read results from this field rather than from their argument.
        /// </summary>
        private Request.Request _readRequest;
        /// <summary>
        /// Command kept between the selector write and its completion so that WriteSelectorFinished
        /// can send it.
        /// </summary>
        private EventStatusDescriptor.CommandDescriptor _executingCommand;

        public EventStatusParameter(Session session, EventStatusDescriptor descriptor)
            : base(session, descriptor)
        {
        }

        protected override bool IsUpdating
        {
            get
            {
                return !(_readRequest == null);
            }
        }

        private IConnection Connection
        {
            get
            {
                return ((Session)Session).Connection;
            }
        }

        protected override void AbortReadRequest()
        {
            // Aborts only when a request exists and the connection is live, but the field is
            // cleared either way so IsUpdating reports false.
            if (_readRequest != null && Session != null && Session.IsConnected)
            {
                Connection.AbortMessageExchange(_readRequest);
            }
            _readRequest = null;
        }

        protected override void Command(EventStatusDescriptor.CommandDescriptor command, int eventId)
        {
            // Without selection support only commands that act on all events are allowed, and they
            // are sent at once; eventId is not used.
            if (!Descriptor.IsSelectionSupported)
            {
                if (!command.IsCommandAll)
                {
                    throw new InvalidOperationException("Command with selected events not supported");
                }
                BeginCommand(command);
                return;
            }

            // The event id is written to the selector register as a 32-bit integer; the command
            // itself is sent only after that write completes.
            DataStream selectorValueStream = new MemoryDataStream(false, true);
            selectorValueStream.WriteInt32(eventId);

            //Write the selector register
            _executingCommand = command;
            WriteValue selectorWriteRequest = new WriteValue(Descriptor.SelectorCommunicationProperties.ServlinkHandle.Value,
                selectorValueStream, _int32Descriptor, WriteSelectorFinished);
            Connection.Send(selectorWriteRequest);
        }

        private void WriteSelectorFinished(Request.Request request)
        {
            // On a failed selector write the command is not sent, no update is requested, and only
            // a trace is written.
            if (!request.DidSucceed)
            {
                Trace.WriteLine(GetType().Name + " Command selector write failed with result "
                    + request.ResultCode, GetType().Assembly.FullName);
                return;
            }
            BeginCommand(_executingCommand);
        }

        protected override void BeginCommand(EventStatusDescriptor.CommandDescriptor command)
        {
            DataStream valueStream = new MemoryDataStream(false, true);

            // The command's invoke value is serialized with the command's own data type descriptor
            // before being written to the command register.
            command.DataTypeDescriptor.WriteValueToStream(command.InvokeValue, valueStream);

            WriteValue request = new WriteValue(Descriptor.CommandCommunicationProperties.ServlinkHandle.Value,
                valueStream, command.DataTypeDescriptor, CommandFinished);

            Connection.Send(request);
        }

        private void CommandFinished(Request.Request request)
        {
            // The update below is requested even when the command failed.
            if (!request.DidSucceed)
            {
                Trace.WriteLine(GetType().Name + " Command failed with result "
                    + request.ResultCode, GetType().Assembly.FullName);
            }
            
            //Request an update.  This ensures the device updates us with the new events.
            UpdateValue();
        }

        protected override void BeginReadEventsState()
        {
            // Each update cycle restarts the array read from the first element.
            _nextReadIndex = 0;

            _readRequest = new ReadValue(Descriptor.StateCommunicationProperties.ServlinkHandle.Value, _int32Descriptor,
                EventsStateUpdated);

            Connection.Send(_readRequest);
        }

        private void EventsStateUpdated(Request.Request request)
        {
            if (!_readRequest.DidSucceed)
            {
                Trace.WriteLine(GetType() + " failed to read array state. Result code: "
                    + _readRequest.ResultCode, "Servlink");
                _readRequest = null;
                return;
            }

            int state = ((ReadValue)_readRequest).Value.AsInt();
            // Example: on a later update with _arrayState 5, a read state of 5 clears _readRequest
            // and re-reads nothing, while a state of 6 clears Values and reads the whole array
            // again.
            if (IsInitialRead || (state != _arrayState))
            {
                _arrayState = state;

                Values.Clear();
                BeginReadEvents();
                return;
            }

            _readRequest = null;
        }

        private void BeginReadEvents()
        {
            // Each chunk asks for up to ReadArray.MaxReadCount elements starting at
            // _nextReadIndex, each decoded with the structure built from the non-constant
            // attributes.
            _readRequest = new ReadArray(Descriptor.CommunicationProperties.ServlinkHandle.Value,
                            CreateStructureDescriptor(), _nextReadIndex,
                            ReadArray.MaxReadCount, EventsUpdated);

            Connection.Send(_readRequest);
        }

        private StructureDescriptor CreateStructureDescriptor()
        {
            List<IDataTypeDescriptor> dataTypeDescriptors = new List<IDataTypeDescriptor>();

            // Only non-constant attributes are part of each element read from the device; constant
            // attributes are left out of the read structure.
            foreach (EventStatusDescriptor.AttributeDescriptor attribute in Descriptor.Attributes)
            {
                if (!attribute.IsConstant)
                {
                    dataTypeDescriptors.Add(attribute.DataTypeDescriptor);
                }
            }

            return new StructureDescriptor(dataTypeDescriptors.ToArray());
        }

        private void EventsUpdated(Request.Request request)
        {
            // With no listeners left, the read stops and the collected values are dropped.
            if (!HasStatusChangedListeners)
            {
                Values.Clear();
                AbortReadRequest();
                return;
            }

            if (_readRequest.DidSucceed)
            {
                ReadArray readArrayRequest = (ReadArray)_readRequest;
                foreach (TextValue textValue in readArrayRequest.Values)
                {
                    Values.Add(new Structure(textValue.Elements));
                }

                // Example: a chunk of 4 values read from index 0 makes the next chunk start at
                // index 4; the loop goes on even after a short chunk, and only an
                // InvalidBeginIndex result ends it.
                _nextReadIndex += readArrayRequest.Values.Length;
                BeginReadEvents();
                return;
            }

            // A begin index past the end is the normal end of the array: the initial-read flag is
            // cleared and listeners are signaled with the collected Values.
            if (_readRequest.ResultCode == (int)ReadArray.Result.InvalidBeginIndex)
            {
                IsInitialRead = false;
                _readRequest = null;
                SignalStatusChanged();
                return;
            }

            // Any other failure drops the partial list and stops without signaling listeners.
            Trace.WriteLine(this.GetType() + " " + Descriptor.Name + " ReadArray failed. Result code: "
                + _readRequest.ResultCode, "Servlink");

            AbortReadRequest();
            Values.Clear();
        }
    }
}
