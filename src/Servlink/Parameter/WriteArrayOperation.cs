/*
 * Writes a run of array values to the device in chunks that each fit within one request. The
 * constructor sends the first chunk at once. Each successful reply adds that chunk's values to
 * _valuesWritten and sends the next chunk, starting at _currentIndex. The finished callback runs
 * exactly once: with success after the last chunk, or with failure at the first failed reply,
 * carrying the values confirmed so far. Abort cancels the outstanding request, and any reply that
 * arrives later is ignored because it no longer matches _writeRequest.
 */
using System;
using System.Collections.Generic;
using Obtanix.Servlink.Request;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;

namespace Obtanix.Servlink.Parameter
{
    [Serializable]
    internal class WriteArrayOperation
    {
        public delegate void FinishedDelegate(bool didSucceed, uint beginIndex, TextValue[] values);

        /// <summary>
        /// Every value is counted as four bytes when sizing a chunk.
        /// </summary>
        private const int BYTE_COUNT_PER_VALUE = 4;

        private readonly ISession _session;
        private readonly uint _handle;
        private readonly IDataTypeDescriptor _descriptor;
        private uint _currentIndex;
        private readonly uint _beginIndex;
        private readonly TextValue[] _values;
        private readonly FinishedDelegate _finished;
        private WriteArray _writeRequest;
        private readonly int _priority;

        private List<TextValue> _valuesWritten = new List<TextValue>();

        public WriteArrayOperation(ISession session, uint handle, IDataTypeDescriptor descriptor, uint position, TextValue[] values, int priority, FinishedDelegate finished)
        {
            _session = session;
            _handle = handle;
            _descriptor = descriptor;
            _beginIndex = position;
            _values = values;
            _priority = priority;
            _finished = finished;

            WriteSubArray();
        }

        public void Abort()
        {
            if (_writeRequest != null && _session != null && _session.IsConnected)
            {
                _session.Connection.AbortMessageExchange(_writeRequest);
            }
            _writeRequest = null;
        }

        private void WriteSubArray()
        {
            // For example, if the value byte limit comes to 100, each request holds 25 values, so
            // writing 60 values sends 25, 25 and then 10.
            int maxValuesPerRequest = WriteArray.ValuesByteCountLimit(_session.Connection.RequestByteCountLimit) / BYTE_COUNT_PER_VALUE;
            var values = new TextValue[Math.Min(_values.Length - _currentIndex, maxValuesPerRequest)];
            Array.Copy(_values, _currentIndex, values, 0, values.Length);
            // Each chunk's device position is the start position plus the number of values already
            // written.
            _writeRequest = new WriteArray(_handle, _descriptor, _beginIndex + _currentIndex, values, ReplyReceived);

            _session.Connection.Send(_writeRequest, _priority);
        }

        private void ReplyReceived(Request.Request request)
        {
            // Replies to aborted or superseded requests are dropped, since Abort sets
            // _writeRequest to null.
            if (!ReferenceEquals(request, _writeRequest))
            {
                return;
            }
            if (!_writeRequest.DidSucceed)
            {
                // On failure, only the values from earlier successful chunks are reported, all
                // starting at _beginIndex.
                _finished.Invoke(false, _beginIndex, _valuesWritten.ToArray());
                return;
            }
            for (uint index = 0; index < _writeRequest.Values.Length; index++)
            {
                _valuesWritten.Add(_writeRequest.Values[index]);
            }
            _currentIndex += (uint)_writeRequest.Values.Length;
            // An empty values array still sends one empty request, and its reply finishes with
            // success here.
            if (_currentIndex >= _values.Length)
            {
                _finished.Invoke(true, _beginIndex, _valuesWritten.ToArray());
                return;
            }
            WriteSubArray();
        }
    }
}
