using System;
using System.Collections.Generic;
using Obtanix.Sid.Descriptors;

namespace Obtanix.DataAccess
{
    /// <summary>
    /// Builds the parameter document of a session with the parameter builder of a protocol factory.
    /// </summary>
    public class ParameterDocumentBuilder
    {
        private readonly IApplicationProtocolFactory _applicationProtocolFactory;

        public ParameterDocumentBuilder(IApplicationProtocolFactory applicationProtocolFactory)
        {
            _applicationProtocolFactory = applicationProtocolFactory;
        }

        /// <summary>The parameter document of a connected session.</summary>
        public IParameterDocument Build(ISession session)
        {
            return new ParameterDocument(session, _applicationProtocolFactory.ParameterBuilder);
        }
    }

    /// <summary>
    /// The parameters of one session, built by the protocol's parameter builder and kept by name.
    /// </summary>
    public class ParameterDocument : IParameterDocument
    {
        private readonly ISession _session;
        private readonly IParameterBuilder _builder;
        private readonly ParameterWriteScheduler _writeScheduler = new ParameterWriteScheduler();
        private readonly Dictionary<object, object> _parameters = new Dictionary<object, object>();

        public ParameterDocument(ISession session, IParameterBuilder builder)
        {
            _session = session;
            _builder = builder;
            _session.Reconnecting += delegate { _writeScheduler.Clear(); };
        }

        public ISession Session
        {
            get { return _session; }
        }

        public ParameterWriteScheduler ParameterWriteScheduler
        {
            get { return _writeScheduler; }
        }

        public IBasicParameter Parameter(ParameterDescriptor descriptor)
        {
            if (descriptor == null)
            {
                return null;
            }
            return (IBasicParameter) Get(descriptor.Name.EscapedName, delegate { return _builder.Parameter(descriptor, _session, this); });
        }

        public IArrayParameter ArrayParameter(ParameterDescriptor descriptor)
        {
            return (IArrayParameter) Get(descriptor, delegate { return _builder.ArrayParameter(descriptor, _session, this); });
        }

        public ILogicManagerParameter LogicManagerParameter(LogicManagerDescriptor descriptor)
        {
            return (ILogicManagerParameter) Get(descriptor, delegate { return _builder.LogicManagerParameter(descriptor, _session, this); });
        }

        public StructureParameter StructureParameter(StructureParameterDescriptor descriptor)
        {
            return (StructureParameter) Get(descriptor, delegate { return _builder.StructureParameter(descriptor, _session, this); });
        }

        public IEventStatusParameter EventStatusParameter(EventStatusDescriptor descriptor)
        {
            return (IEventStatusParameter) Get(descriptor, delegate { return _builder.EventStatusParameter(descriptor, _session); });
        }

        private object Get(object key, Func<object> build)
        {
            object parameter;
            if (!_parameters.TryGetValue(key, out parameter))
            {
                parameter = build();
                _parameters[key] = parameter;
            }
            return parameter;
        }
    }

    /// <summary>
    /// Runs scheduled writes one at a time, in the order they were scheduled. A write scheduled with the
    /// write lock of a running write (a write made on its behalf) starts at once. Each write is started
    /// with its write lock and ends with WriteFinished(writer).
    /// </summary>
    public class ParameterWriteScheduler
    {
        private class ScheduledWrite
        {
            public object Writer;
            public Action<object> Start;
            public object WriteLock;
        }

        private readonly List<ScheduledWrite> _waiting = new List<ScheduledWrite>();
        private readonly List<ScheduledWrite> _running = new List<ScheduledWrite>();

        public bool IsWriting
        {
            get { return _running.Count > 0; }
        }

        public void ScheduleWrite(object writer, Action<object> start, object writeLock = null)
        {
            var write = new ScheduledWrite { Writer = writer, Start = start, WriteLock = writeLock ?? new object() };
            if (_running.Count == 0 || (writeLock != null && _running.Exists(w => w.WriteLock == writeLock)))
            {
                Run(write);
            }
            else
            {
                _waiting.Add(write);
            }
        }

        /// <summary>Ends the writer's write (or drops it when it has not started) and starts the next one.</summary>
        public void WriteFinished(object writer)
        {
            _waiting.RemoveAll(w => w.Writer == writer);
            if (_running.RemoveAll(w => w.Writer == writer) > 0 && _running.Count == 0 && _waiting.Count > 0)
            {
                var next = _waiting[0];
                _waiting.RemoveAt(0);
                Run(next);
            }
        }

        /// <summary>Forgets every write, as when the connection is lost.</summary>
        public void Clear()
        {
            _waiting.Clear();
            _running.Clear();
        }

        private void Run(ScheduledWrite write)
        {
            _running.Add(write);
            try
            {
                write.Start(write.WriteLock);
            }
            catch
            {
                WriteFinished(write.Writer); // a write that throws when it starts ends there
                throw;
            }
        }
    }
}
