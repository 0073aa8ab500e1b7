/*
 * Builds the parameter objects for a session, casting the data-access session to the Servlink
 * session types that every method here expects. A basic parameter gets a value cache together with
 * a write operation chosen by CreateWriteOperation. An array parameter gets a cache picked by the
 * exact type of its data type descriptor. Logic manager and structure parameters take the
 * document's write scheduler instead of a write operation. IsCompatibleWithSession lets callers
 * check beforehand that the session is a Servlink Session, which the casts here require.
 */
using System;
using Obtanix.DataAccess;
using Obtanix.Servlink.Request;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;

namespace Obtanix.Servlink.Parameter
{
    internal class ParameterBuilder : IParameterBuilder
    {
        /// <summary>
        /// Create a basic parameter object.
        /// </summary>
        public IBasicParameter Parameter(ParameterDescriptor descriptor, DataAccess.ISession session, IParameterDocument paramDocument)
        {
            var cache = new BasicParameterValueCache((ISession)session, descriptor, CreateWriteOperation(descriptor, (ISession)session, paramDocument));
            return new BasicParameter(cache, descriptor, paramDocument);
        }

        /// <summary>
        /// Create an array parameter object
        /// </summary>
        public IArrayParameter ArrayParameter(ParameterDescriptor descriptor, DataAccess.ISession session, IParameterDocument paramDocument)
        {
            // The check is an exact type match, so a subclass of ArrayDescriptor takes the
            // multi-parameter branch below.
            if (descriptor.DataTypeDescriptor.GetType() == typeof(ArrayDescriptor))
            {
                return new ArrayParameter(new ArrayParameterValueCache((ISession)session, descriptor), descriptor, paramDocument);
            }
            else
            {
                // Any other data type builds the array from several separate parameters, which is
                // why this cache needs the parameter document.
                return new ArrayParameter(new MultiParameterArrayParameterValueCache((ISession)session, paramDocument, descriptor), descriptor, paramDocument);
            }
        }

        public IEventStatusParameter EventStatusParameter(EventStatusDescriptor descriptor, DataAccess.ISession session)
        {
            // This is a direct cast to the concrete Session, so any other session type throws
            // InvalidCastException here.
            return new EventStatusParameter((Session)session, descriptor);
        }

        public ILogicManagerParameter LogicManagerParameter(LogicManagerDescriptor descriptor, DataAccess.ISession session, IParameterDocument paramDocument)
        {
            var parameterValueCache = new LogicManagerParameterValueCache((ISession)session, descriptor);
            return new LogicManagerParameter(parameterValueCache, descriptor, paramDocument.ParameterWriteScheduler);
        }

        public StructureParameter StructureParameter(StructureParameterDescriptor descriptor, DataAccess.ISession session, IParameterDocument paramDocument)
        {
            var parameterValueCache = new StructureParameterValueCache((ISession)session, descriptor);
            return new StructureParameter(parameterValueCache, descriptor, paramDocument.ParameterWriteScheduler);
        }

        public bool IsCompatibleWithSession(DataAccess.ISession session)
        {
            return session is Session;
        }

        /// <summary>
        /// Only a setting in a ProgramMode session can get a PrepareWriteOperation, and only when
        /// no function uses it as its invoke parameter or lists it among its parameters. For
        /// example, a setting named like some function's invoke parameter returns a
        /// ServlinkWriteOperation on the first match. A non-setting, or a session with another
        /// protocol, always gets a ServlinkWriteOperation.
        /// </summary>
        private IWriteOperation CreateWriteOperation(ParameterDescriptor pd, ISession session, IParameterDocument paramDocument)
        {
            if (session.SidDocument.NonVolatileProtocol == NonVolatileProtocolType.ProgramMode && pd.IsSetting)
            {
                foreach (IFunctionDescriptor fd in session.SidDocument.FunctionDescriptors.Values)
                {
                    if (fd.InvokeParameterDescriptor.Name.Equals(pd.Name))
                        return new ServlinkWriteOperation(pd, session);

                    // Only the concrete FunctionDescriptor exposes its parameter list, so other
                    // IFunctionDescriptor implementations are matched on their invoke parameter
                    // alone.
                    if (fd is FunctionDescriptor)
                    {
                        foreach (ParameterDescriptor invokeParam in ((FunctionDescriptor)fd).ParameterDescriptors)
                        {
                            if (invokeParam.Name.Equals(pd.Name))
                                return new ServlinkWriteOperation(pd, session);
                        }
                    }
                }
                return new PrepareWriteOperation(pd, session, paramDocument);
            }

            return new ServlinkWriteOperation(pd, session);

        }
    }
}
