using System.Collections.Generic;
using Obtanix.Sid.Descriptors;

namespace Obtanix.Sid
{
    /// <summary>
    /// The device application's security: how a user authenticates and the levels there are.
    /// </summary>
    public sealed class SecurityDescriptor
    {
        public enum ServlinkAuthenticationTypes
        {
            None = 0,
            /// <summary>SetSecurityLevel with level and password.</summary>
            MessageBased = 1,
            /// <summary>Seed from the device, key from a digital authenticator.</summary>
            DigitalAuthenticator = 2,
            DaBased = DigitalAuthenticator,
            /// <summary>AccountSecurityLogin with account name and password; the device answers the level.</summary>
            AccountBased = 3
        }

        private readonly ServlinkAuthenticationTypes _authenticationType;
        private readonly List<SecurityLevelDescriptor> _securityLevels;

        public SecurityDescriptor(ServlinkAuthenticationTypes authenticationType, IEnumerable<SecurityLevelDescriptor> securityLevels)
        {
            _authenticationType = authenticationType;
            _securityLevels = new List<SecurityLevelDescriptor>(securityLevels ?? new SecurityLevelDescriptor[0]);
        }

        public ServlinkAuthenticationTypes ServlinkAuthenticationType
        {
            get { return _authenticationType; }
        }

        public List<SecurityLevelDescriptor> SecurityLevels
        {
            get { return _securityLevels; }
        }
    }
}
