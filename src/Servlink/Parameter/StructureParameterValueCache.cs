/*
 * Servlink side of a structure parameter's value cache. The generic base class decides when to
 * read, write or abort, and this class turns each of those into a ReadValue or WriteValue request
 * addressed by the parameter's Servlink handle. Each Begin method returns the sent request so the
 * base class can track, abort and match it. The request's completion callback then hands the
 * outcome back through FinishRead or FinishWrite.
 */
using System;
using Obtanix.DataAccess;
using Obtanix.Servlink.Request;
using Obtanix.Sid.Descriptors;
using Obtanix.Utility;
using Request=Obtanix.Servlink.Request.Request;

namespace Obtanix.Servlink.Parameter
{
    class StructureParameterValueCache : DataAccess.StructureParameterValueCache<Request.Request>
    {
        public StructureParameterValueCache (ISession session, StructureParameterDescriptor descriptor) : base (session, descriptor)
        {
            // Checking here lets ServlinkHandleValue read the handle's Value later without a null
            // check.
            if (descriptor.Communication.ServlinkHandle == null)
                throw new ArgumentException("Parameter can't be created because descriptor doesn't include Servlink handle value");
        }

        protected override Request.Request BeginWrite (Sid.TextValue value, int priority)
        {
            // The value is encoded with the parameter's DataType into a memory stream that becomes
            // the request payload.
            var dataStream = new MemoryDataStream (false, true);
            DataType.WriteValueToStream (value, dataStream);
            var writeValue = new WriteValue (ServlinkHandleValue, dataStream, DataType, WriteOperationFinished);
            Connection.Send (writeValue, priority);
            return writeValue;
        }

        protected override Request.Request BeginRead (int priority)
        {
            var readValue = new ReadValue (ServlinkHandleValue, DataType, ReadFinished);
            Connection.Send (readValue, priority);
            return readValue;
        }

        protected override void AbortOperation (Request.Request operation)
        {
            Connection.AbortMessageExchange (operation);
        }

        protected override bool IsAborted (Request.Request operation)
        {
            // Request.Aborted is also true once a request has finished, since both abort and
            // completion clear its finished delegate.
            return operation.Aborted;
        }

        uint ServlinkHandleValue
        {
            get { return Communication.ServlinkHandle.Value; }
        }

        void ReadFinished (Request.Request request)
        {
            // The read value is passed even on failure; the success flag tells the base class
            // whether to use it.
            FinishRead (request, request.DidSucceed, ((ReadValue) request).Value);
        }

        void WriteOperationFinished (Request.Request request)
        {
            // On success the reported value is the one decoded back from the written stream, not a
            // fresh read from the device.
            var value =  request.DidSucceed ? ValueFromStream(((WriteValue) request).Value) : null;
            FinishWrite (request, request.DidSucceed, value);
        }

        IConnection Connection
        {
            get { return ((ISession) Session).Connection; }
        }
    }
}
