namespace Obtanix.Sid.Descriptors
{
    /// <summary>
    /// Describes a parameter: name, where it is on the device, its type, access, limits and group.
    /// </summary>
    public class ParameterDescriptor
    {
        private readonly ParameterName _name;
        private readonly CommunicationProperties _communicationProperties;
        private readonly AccessType _access;
        private readonly IDataTypeDescriptor _dataTypeDescriptor;
        private readonly int _readSecurityLevel;
        private readonly int _writeSecurityLevel;
        private readonly RangeLimitDescriptor _minimum;
        private readonly RangeLimitDescriptor _maximum;
        private readonly bool _isSetting;
        private readonly uint? _nonVolatileGroupId;

        /// <summary>
        /// A parameter readable and writable at security level 0.
        /// </summary>
        public ParameterDescriptor(string name, CommunicationProperties communicationProperties, string description,
                                   AccessType access, IDataTypeDescriptor dataTypeDescriptor,
                                   RangeLimitDescriptor minimum, RangeLimitDescriptor maximum, uint? nonVolatileGroupId)
            : this(name, communicationProperties, description, access, dataTypeDescriptor, 0, 0, null,
                   minimum, maximum, null, null, nonVolatileGroupId)
        {
        }

        /// <param name="name">The escaped name (see ParameterName).</param>
        /// <param name="isSetting">Whether the parameter is a setting (ProgramMode: prepare its group after a
        /// write); null: it is when it has a non-volatile group.</param>
        public ParameterDescriptor(string name, CommunicationProperties communicationProperties, string description,
                                   AccessType access, IDataTypeDescriptor dataTypeDescriptor,
                                   int readSecurityLevel, int writeSecurityLevel, string units,
                                   RangeLimitDescriptor minimum, RangeLimitDescriptor maximum, TextValue defaultValue,
                                   bool? isSetting, uint? nonVolatileGroupId)
        {
            _name = new ParameterName(name);
            _communicationProperties = communicationProperties;
            _access = access;
            _dataTypeDescriptor = dataTypeDescriptor;
            _readSecurityLevel = readSecurityLevel;
            _writeSecurityLevel = writeSecurityLevel;
            _minimum = minimum;
            _maximum = maximum;
            _isSetting = isSetting ?? nonVolatileGroupId.HasValue;
            _nonVolatileGroupId = nonVolatileGroupId;
        }

        public ParameterName Name { get { return _name; } }

        public CommunicationProperties CommunicationProperties { get { return _communicationProperties; } }

        public AccessType Access { get { return _access; } }

        public IDataTypeDescriptor DataTypeDescriptor { get { return _dataTypeDescriptor; } }

        public int ReadSecurityLevel { get { return _readSecurityLevel; } }

        public int WriteSecurityLevel { get { return _writeSecurityLevel; } }

        /// <summary>Null when there is no minimum.</summary>
        public RangeLimitDescriptor Minimum { get { return _minimum; } }

        /// <summary>Null when there is no maximum.</summary>
        public RangeLimitDescriptor Maximum { get { return _maximum; } }

        public bool IsSetting { get { return _isSetting; } }

        /// <summary>The non-volatile group the value is saved with; null when none.</summary>
        public uint? NonVolatileGroupId { get { return _nonVolatileGroupId; } }

        public bool IsReadOnly
        {
            get { return !AccessTypeFunctions.IsWritable(_access); }
        }

        public override string ToString()
        {
            return _name.ToString();
        }
    }
}
