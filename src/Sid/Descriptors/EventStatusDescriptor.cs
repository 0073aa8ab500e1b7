using System.Collections.Generic;

namespace Obtanix.Sid.Descriptors
{
    /// <summary>
    /// An event status list: an array of event structures (CommunicationProperties, read with ReadArray),
    /// a state counter that changes when the list changes (Int32), a command register written to act on events,
    /// and, where supported, a selector register (Int32 event id) written before a command on one event.
    /// </summary>
    public class EventStatusDescriptor
    {
        /// <summary>
        /// A field of an event. A constant attribute is not sent by the device.
        /// </summary>
        public class AttributeDescriptor
        {
            private readonly string _name;
            private readonly IDataTypeDescriptor _dataTypeDescriptor;
            private readonly TextValue _constantValue;

            public AttributeDescriptor(string name, IDataTypeDescriptor dataTypeDescriptor, TextValue constantValue)
            {
                _name = name;
                _dataTypeDescriptor = dataTypeDescriptor;
                _constantValue = constantValue;
            }

            public string Name { get { return _name; } }

            public IDataTypeDescriptor DataTypeDescriptor { get { return _dataTypeDescriptor; } }

            public bool IsConstant { get { return _constantValue != null; } }
        }

        /// <summary>
        /// A command: InvokeValue written to the command register. A command on all events needs no selector.
        /// </summary>
        public class CommandDescriptor
        {
            private readonly string _name;
            private readonly IDataTypeDescriptor _dataTypeDescriptor;
            private readonly TextValue _invokeValue;
            private readonly bool _isCommandAll;

            public CommandDescriptor(string name, IDataTypeDescriptor dataTypeDescriptor, TextValue invokeValue, bool isCommandAll)
            {
                _name = name;
                _dataTypeDescriptor = dataTypeDescriptor;
                _invokeValue = invokeValue;
                _isCommandAll = isCommandAll;
            }

            public string Name { get { return _name; } }

            public IDataTypeDescriptor DataTypeDescriptor { get { return _dataTypeDescriptor; } }

            public TextValue InvokeValue { get { return _invokeValue; } }

            public bool IsCommandAll { get { return _isCommandAll; } }
        }

        private readonly ParameterName _name;
        private readonly CommunicationProperties _communicationProperties;
        private readonly CommunicationProperties _stateCommunicationProperties;
        private readonly CommunicationProperties _commandCommunicationProperties;
        private readonly CommunicationProperties _selectorCommunicationProperties;
        private readonly List<AttributeDescriptor> _attributes;
        private readonly List<CommandDescriptor> _commands;
        private readonly int _readSecurityLevel;
        private readonly int _writeSecurityLevel;

        /// <param name="selectorCommunicationProperties">null when the device has no selector.</param>
        public EventStatusDescriptor(string name, CommunicationProperties communicationProperties,
                                     CommunicationProperties stateCommunicationProperties,
                                     CommunicationProperties commandCommunicationProperties,
                                     CommunicationProperties selectorCommunicationProperties,
                                     IEnumerable<AttributeDescriptor> attributes, IEnumerable<CommandDescriptor> commands,
                                     int readSecurityLevel, int writeSecurityLevel)
        {
            _name = new ParameterName(name);
            _communicationProperties = communicationProperties;
            _stateCommunicationProperties = stateCommunicationProperties;
            _commandCommunicationProperties = commandCommunicationProperties;
            _selectorCommunicationProperties = selectorCommunicationProperties;
            _attributes = new List<AttributeDescriptor>(attributes);
            _commands = new List<CommandDescriptor>(commands);
            _readSecurityLevel = readSecurityLevel;
            _writeSecurityLevel = writeSecurityLevel;
        }

        public ParameterName Name { get { return _name; } }

        public CommunicationProperties CommunicationProperties { get { return _communicationProperties; } }

        public CommunicationProperties StateCommunicationProperties { get { return _stateCommunicationProperties; } }

        public CommunicationProperties CommandCommunicationProperties { get { return _commandCommunicationProperties; } }

        public CommunicationProperties SelectorCommunicationProperties { get { return _selectorCommunicationProperties; } }

        public bool IsSelectionSupported
        {
            get { return _selectorCommunicationProperties != null; }
        }

        /// <summary>The fields of an event, in order (constant ones included).</summary>
        public List<AttributeDescriptor> Attributes { get { return _attributes; } }

        public List<CommandDescriptor> Commands { get { return _commands; } }

        public int ReadSecurityLevel { get { return _readSecurityLevel; } }

        public int WriteSecurityLevel { get { return _writeSecurityLevel; } }
    }
}
