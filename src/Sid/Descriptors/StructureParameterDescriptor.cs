/*
 * Holds a structure parameter's name, communication properties, access, structure type and read
 * and write security levels, all fixed at construction. SidDocument builds one for each Structure
 * element and keys it by its name.
 */
namespace Obtanix.Sid.Descriptors
{
    /// <summary>
    /// A parameter whose value is a structure, read and written as one value.
    /// </summary>
    public class StructureParameterDescriptor
    {
        private readonly ParameterName _name;
        private readonly CommunicationProperties _communication;
        private readonly AccessType _access;
        private readonly StructureDescriptor _dataType;
        private readonly int _readSecurityLevel;
        private readonly int _writeSecurityLevel;

        public StructureParameterDescriptor(string name, CommunicationProperties communication, AccessType access,
                                            StructureDescriptor dataType, int readSecurityLevel, int writeSecurityLevel)
        {
            // This is the escaped name; two descriptors with the same escaped name get equal keys.
            _name = new ParameterName(name);
            _communication = communication;
            _access = access;
            // The whole structure is the value's type, so one read or write covers every field at
            // once.
            _dataType = dataType;
            _readSecurityLevel = readSecurityLevel;
            _writeSecurityLevel = writeSecurityLevel;
        }

        public ParameterName Name { get { return _name; } }

        public CommunicationProperties Communication { get { return _communication; } }

        public AccessType Access { get { return _access; } }

        public StructureDescriptor DataType { get { return _dataType; } }

        public int ReadSecurityLevel { get { return _readSecurityLevel; } }

        public int WriteSecurityLevel { get { return _writeSecurityLevel; } }
    }
}
