using System;
using System.ComponentModel;
using Obtanix.DataAccess.Security;

namespace Obtanix.DataAccess
{
    /// <summary>
    /// Properties of a protocol a factory may be asked to be compatible with.
    /// </summary>
    public interface IProtocolProperties
    {
    }

    /// <summary>
    /// Creates the protocol's objects for a session: parameters, security, update groups and save operations.
    /// </summary>
    public interface IApplicationProtocolFactory : IDisposable
    {
        IParameterBuilder ParameterBuilder { get; }

        /// <summary>The security the session's SID document asks for, or null when it has none.</summary>
        ISecurity CreateSecurity(ISession session);

        IDisposable CreateSaveValuesOperation(IParameterDocument paramDocument, uint[] groupIds, SaveFinishedDelegate saveFinishedDelegate,
            SaveFailedDelegate saveFailedDelegate, ISession session, ISynchronizeInvoke synchronizeObject);

        IUpdateGroup CreateUpdateGroup(ISession session, int priority);
    }
}
