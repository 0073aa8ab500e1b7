/*
 * Answers every ISidDocument property with a fixed empty result: no descriptors, no non-volatile
 * groups or functions, protocol None, and authentication type None, which matches SupportsSecurity
 * being false. Only the identifier passed in varies, and the specification is its text.
 */
using System.Collections;
using System.Collections.Generic;
using Obtanix.Sid.Descriptors;

namespace Obtanix.Sid
{
    /// <summary>
    /// The description of an application that has none (not needed, or not yet read): no parameters,
    /// no security, nothing to save.
    /// </summary>
    public sealed class NullSidDocument : ISidDocument
    {
        private readonly ApplicationIdentifier _identifier;
        /// <summary>
        /// The same empty table is returned by all four IDictionary properties below.
        /// </summary>
        private readonly Hashtable _empty = new Hashtable();
        private readonly SecurityDescriptor _securityDescriptor =
            new SecurityDescriptor(SecurityDescriptor.ServlinkAuthenticationTypes.None, null);

        public NullSidDocument(ApplicationIdentifier identifier)
        {
            _identifier = identifier;
        }

        /// <summary>
        /// There is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        public ApplicationIdentifier Identifier { get { return _identifier; } }

        public string Specification { get { return _identifier.ToString(); } }

        public IDictionary ParameterDescriptors { get { return _empty; } }

        public IDictionary ArrayDescriptors { get { return _empty; } }

        public IDictionary LogicManagerDescriptors { get { return _empty; } }

        public IDictionary EventStatusDescriptors { get { return _empty; } }

        public Dictionary<ParameterName, StructureParameterDescriptor> StructureParameterDescriptors
        {
            // Returns a new empty dictionary on each call, unlike the shared table.
            get { return new Dictionary<ParameterName, StructureParameterDescriptor>(); }
        }

        public IDictionary FunctionDescriptors { get { return _empty; } }

        public NonVolatileProtocolType NonVolatileProtocol { get { return NonVolatileProtocolType.None; } }

        /// <summary>
        /// Returns a new empty array on each call.
        /// </summary>
        public uint[] NonVolatileGroupIds { get { return new uint[0]; } }

        public IFunctionDescriptor NonVolatileGroupSaveFunction { get { return null; } }

        public FunctionDescriptor NonVolatileGroupPrepareFunction { get { return null; } }

        public SecurityDescriptor SecurityDescriptor { get { return _securityDescriptor; } }

        public bool SupportsSecurity { get { return false; } }
    }
}
