/*
 * One parameter's slot within a multi-read request, shared by every user waiting on that
 * parameter. In the request it writes the parameter's 32-bit handle. In the reply it reads a
 * status byte and, on success, a value, and ReplySize tells the request builder how many reply
 * bytes to expect. SignalFinished hands the result to each user's callback. UpdateValue bypasses
 * multi-read and asks the parameter itself to update.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Obtanix.DataAccess;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Obtanix.Utility;

namespace Obtanix.Servlink.Request
{
    internal class MultiReadElement
    {
        private const int ResultSize = 1;

        private readonly uint _handle;
        /// <summary>
        /// Each user object holds one callback. Adding a user that is already present keeps its
        /// first callback.
        /// </summary>
        private readonly Dictionary<object, ReadValueFinishedDelegate> _users = new Dictionary<object, ReadValueFinishedDelegate>();
        private readonly IDataTypeDescriptor _dataTypeDescriptor;
        private readonly IBasicParameter _parameter;

        private bool _successful;
        private TextValue _value;

        public MultiReadElement(IBasicParameter parameter, ReadValueFinishedDelegate finished, object user)
        {
            _handle = parameter.Descriptor.CommunicationProperties.ServlinkHandle.Value;
            _dataTypeDescriptor = parameter.Descriptor.DataTypeDescriptor;
            _parameter = parameter;
            _users.Add(user, finished);
        }

        /// <summary>
        /// The value's byte count plus one status byte; a 4-byte type, for example, needs 5 reply
        /// bytes.
        /// </summary>
        public int ReplySize { get { return _dataTypeDescriptor.ByteCount + ResultSize; } }

        public bool IsBeingUsed { get { return _users.Count > 0; } }

        public bool AddUser(IUpdateValue parameter, ReadValueFinishedDelegate finished, object user)
        {
            // Matching is by object identity, so an equal but distinct parameter is not treated as
            // this one.
            if (!ReferenceEquals(_parameter, parameter))
            {
                return false;
            }
            if (!_users.ContainsKey(user))
            {
                _users.Add(user, finished);
            }
            return true;
        }

        public bool RemoveUser(IUpdateValue parameter, object user)
        {
            if (!ReferenceEquals(_parameter, parameter))
            {
                return false;
            }
            // The method returns true for the matching parameter even if this user was not
            // registered.
            _users.Remove(user);
            return true;
        }

        public void UpdateValue(int updateRate)
        {
            _parameter.UpdateValue(updateRate);
        }

        public void ReadReplyArguments(DataStream inStream)
        {
            byte readStatus = inStream.ReadUInt8();
            // Only status 0 counts as success. On any other status, no value bytes are read and
            // users receive null.
            _successful = (readStatus == 0);
            _value = _successful ? _dataTypeDescriptor.ReadValueFromStream(inStream) : null;
            if (!_successful)
            {
                Trace.WriteLine(
                    string.Format("Read of {0} failed; ReadMultiple status {1}", _parameter.Name, readStatus),
                    "Servlink");
            }
        }

        public void WriteRequestArguments(DataStream outStream)
        {
            outStream.WriteUInt32(_handle);
        }

        public int RequestArgumentsSize { get { return sizeof(uint); } }

        public void SignalFinished()
        {
            // The callbacks are copied first so that a callback can add or remove users without
            // breaking the loop.
            var collection = new List<ReadValueFinishedDelegate>(_users.Values);
            foreach (ReadValueFinishedDelegate readValueFinishedDelegate in collection)
            {
                readValueFinishedDelegate(_successful, _value);
            }
        }
    }
}
