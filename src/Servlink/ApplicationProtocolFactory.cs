/*
 * Creates the Servlink-specific pieces for a session. It builds a security object chosen from the
 * SID document's authentication type and a save operation chosen from its non-volatile protocol,
 * as well as update groups and parameter builders. The synchronizing object from the constructor
 * is passed only to DASecurity.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using Obtanix.DataAccess;
using Obtanix.DataAccess.Security;
using Obtanix.Servlink.Parameter;
using Obtanix.Sid;

namespace Obtanix.Servlink
{
    class ApplicationProtocolFactory : IApplicationProtocolFactory
    {
        private readonly ISynchronizeInvoke _synchronizingObject;

        public ApplicationProtocolFactory(System.ComponentModel.ISynchronizeInvoke synchronizingObject)
        {
            _synchronizingObject = synchronizingObject;
        }
        public IParameterBuilder ParameterBuilder
        {
            // Returns a new builder on every read.
            get { return new Parameter.ParameterBuilder(); }
        }

        public ISecurity CreateSecurity(Obtanix.DataAccess.ISession session)
        {
            // A SID document without security support yields null rather than an ISecurity.
            if (!session.SidDocument.SupportsSecurity)
                return null;

            switch (session.SidDocument.SecurityDescriptor.ServlinkAuthenticationType)
            {
                case SecurityDescriptor.ServlinkAuthenticationTypes.MessageBased:
                    return new MessageBasedSecurity((ISession)session);

                case SecurityDescriptor.ServlinkAuthenticationTypes.DigitalAuthenticator:
                    return new DASecurity(session,_synchronizingObject);

                case SecurityDescriptor.ServlinkAuthenticationTypes.AccountBased:
                    return new AccountBasedSecurity((ISession)session);

                // An authentication type with no case here is traced and then thrown as
                // ApplicationException.
                default: 
                    Trace.WriteLine("Unsupported security protocol specified: " + session.SidDocument.SecurityDescriptor.ServlinkAuthenticationType.ToString());
                    throw new System.ApplicationException("Unsupported security protocol specified: " + session.SidDocument.SecurityDescriptor.ServlinkAuthenticationType.ToString());
            }
        }

        public IDisposable CreateSaveValuesOperation(IParameterDocument paramDocument, uint[] groupIds, SaveFinishedDelegate saveFinishedDelegate, SaveFailedDelegate saveFailedDelegate, Obtanix.DataAccess.ISession session, ISynchronizeInvoke synchronizeObject)
        {
            // The protocol is read from paramDocument's session, while the Servlink operation is
            // built from the session argument. Automatic calls saveFinishedDelegate synchronously
            // and returns null, so callers must accept a null result.
            if (paramDocument.Session.SidDocument.NonVolatileProtocol == Sid.NonVolatileProtocolType.Automatic)
            { // automatic non-volatile so just signal completion, no need to actually do anything
                saveFinishedDelegate();
                return null;
            }
            else if (paramDocument.Session.SidDocument.NonVolatileProtocol == NonVolatileProtocolType.Servlink)
                return new Parameter.SaveValuesOperation(saveFinishedDelegate, saveFailedDelegate, (ISession)session);

            // Any protocol other than Automatic and Servlink falls through to a per-group save
            // that uses the SID document's group save function and groupIds.
            return new Parameter.NonVolatileSave(paramDocument.Session.SidDocument.NonVolatileGroupSaveFunction, groupIds, saveFinishedDelegate, saveFailedDelegate, paramDocument, synchronizeObject, session);
        }

        public bool IsCompatible(IProtocolProperties protocolProperties)
        {
            // IsCompatible and Dispose both throw NotSupportedException, so disposing this factory
            // throws.
            throw new NotSupportedException();
        }

        public IUpdateGroup CreateUpdateGroup(Obtanix.DataAccess.ISession session, int priority)
        {
            return new Parameter.UpdateGroup((ISession)session, priority);
        }

        public void Dispose()
        {
            throw new NotSupportedException();
        }
    }
}
