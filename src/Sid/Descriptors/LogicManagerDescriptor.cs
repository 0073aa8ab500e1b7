/*
 * Holds a logic manager parameter's name, its communication properties and the security levels
 * needed to read and write it, all fixed at construction.
 */
namespace Obtanix.Sid.Descriptors
{
    /// <summary>
    /// A logic manager parameter (its value layout is LogicManagerValue's).
    /// </summary>
    public class LogicManagerDescriptor
    {
        private readonly ParameterName _name;
        private readonly CommunicationProperties _communicationProperties;
        private readonly int _readSecurityLevel;
        private readonly int _writeSecurityLevel;

        public LogicManagerDescriptor(string name, CommunicationProperties communicationProperties,
                                      int readSecurityLevel, int writeSecurityLevel)
        {
            // The name given is the escaped form; ParameterName compares instances by it, which is
            // how SidDocument keys its dictionary.
            _name = new ParameterName(name);
            _communicationProperties = communicationProperties;
            _readSecurityLevel = readSecurityLevel;
            _writeSecurityLevel = writeSecurityLevel;
        }

        public ParameterName Name { get { return _name; } }

        public CommunicationProperties CommunicationProperties { get { return _communicationProperties; } }

        public int ReadSecurityLevel { get { return _readSecurityLevel; } }

        public int WriteSecurityLevel { get { return _writeSecurityLevel; } }
    }
}
