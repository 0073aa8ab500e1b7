/*
 * Reads a SID XML file into the ISidDocument dictionaries, keyed by ParameterName and kept in file
 * order. The constructor runs Load on the root and catches any exception, keeping only its
 * message, so the object can always be built; Identifier is the member that reports the error.
 * Load reads the element kinds in a fixed order, because functions look up parameters by name and
 * NonVolatile looks up functions. Small static helpers turn attributes into handles, numbers,
 * types, access and limits, throwing FormatException for missing or bad values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Xml.Linq;
using Obtanix.Sid.Descriptors;

namespace Obtanix.Sid
{
    /// <summary>
    /// A SID file (plain XML, see README "SID files"). A file that cannot be read or is not a valid SID gives a
    /// document whose Identifier throws a FormatException (so a reader can construct it and validate it after).
    /// </summary>
    public sealed class SidDocument : ISidDocument
    {
        /// <summary>
        /// Non-null only when loading failed; Identifier then throws.
        /// </summary>
        private readonly string _loadError;
        private ApplicationIdentifier _identifier;
        private string _specification;
        /// <summary>
        /// OrderedDictionary keeps entries in file order, and its indexer gives null for a missing
        /// key, which NamedParameter and NamedFunction rely on.
        /// </summary>
        private readonly OrderedDictionary _parameterDescriptors = new OrderedDictionary();
        private readonly OrderedDictionary _arrayDescriptors = new OrderedDictionary();
        private readonly OrderedDictionary _logicManagerDescriptors = new OrderedDictionary();
        private readonly OrderedDictionary _eventStatusDescriptors = new OrderedDictionary();
        private readonly OrderedDictionary _functionDescriptors = new OrderedDictionary();
        private readonly Dictionary<ParameterName, StructureParameterDescriptor> _structureParameterDescriptors =
            new Dictionary<ParameterName, StructureParameterDescriptor>();
        /// <summary>
        /// A sorted set keeps group ids ascending, and each id appears once however many parameters
        /// share it.
        /// </summary>
        private readonly SortedSet<uint> _groupIds = new SortedSet<uint>();
        private NonVolatileProtocolType _nonVolatileProtocol = NonVolatileProtocolType.None;
        private IFunctionDescriptor _saveFunction;
        private FunctionDescriptor _prepareFunction;
        /// <summary>
        /// Stays at None with no levels when the file has no Security element.
        /// </summary>
        private SecurityDescriptor _securityDescriptor =
            new SecurityDescriptor(SecurityDescriptor.ServlinkAuthenticationTypes.None, null);

        public SidDocument(string path)
        {
            try
            {
                // Any exception ends the load, including one from XDocument.Load for an unreadable
                // file or one from a dictionary's Add for a duplicate name. Whatever was added
                // before it stays in the dictionaries.
                Load(XDocument.Load(path).Root);
            }
            catch (Exception e)
            {
                _loadError = e.Message;
            }
        }

        public void Dispose()
        {
        }

        public ApplicationIdentifier Identifier
        {
            get
            {
                if (_loadError != null)
                {
                    throw new FormatException("Invalid SID file: " + _loadError);
                }
                return _identifier;
            }
        }

        public string Specification { get { return _specification; } }

        public IDictionary ParameterDescriptors { get { return _parameterDescriptors; } }

        public IDictionary ArrayDescriptors { get { return _arrayDescriptors; } }

        public IDictionary LogicManagerDescriptors { get { return _logicManagerDescriptors; } }

        public IDictionary EventStatusDescriptors { get { return _eventStatusDescriptors; } }

        public Dictionary<ParameterName, StructureParameterDescriptor> StructureParameterDescriptors
        {
            get { return _structureParameterDescriptors; }
        }

        public IDictionary FunctionDescriptors { get { return _functionDescriptors; } }

        public NonVolatileProtocolType NonVolatileProtocol { get { return _nonVolatileProtocol; } }

        /// <summary>
        /// Copies the sorted set on each call, so each caller gets its own array.
        /// </summary>
        public uint[] NonVolatileGroupIds { get { return new List<uint>(_groupIds).ToArray(); } }

        public IFunctionDescriptor NonVolatileGroupSaveFunction { get { return _saveFunction; } }

        public FunctionDescriptor NonVolatileGroupPrepareFunction { get { return _prepareFunction; } }

        public SecurityDescriptor SecurityDescriptor { get { return _securityDescriptor; } }

        public bool SupportsSecurity
        {
            // True for every authentication type except None.
            get { return _securityDescriptor.ServlinkAuthenticationType != SecurityDescriptor.ServlinkAuthenticationTypes.None; }
        }

        private void Load(XElement root)
        {
            if (root.Name.LocalName != "Sid")
            {
                throw new FormatException("The root element is not <Sid>.");
            }
            // The name attribute is required; the extension defaults to ".sid".
            _identifier = new ApplicationIdentifier(Required(root, "name"), Optional(root, "extension") ?? ".sid");
            // Without a specification attribute, the identifier's text is used.
            _specification = Optional(root, "specification") ?? _identifier.ToString();

            // All parameters are read before any Function, so a function may name a parameter that
            // appears later in the file.
            foreach (var e in root.Elements("Parameter"))
            {
                LoadParameter(e);
            }
            foreach (var e in root.Elements("Structure"))
            {
                var fields = new List<IDataTypeDescriptor>();
                foreach (var f in e.Elements("Field"))
                {
                    // A Field inherits no type, so each Field needs its own type attribute.
                    fields.Add(DataType(f, null));
                }
                var descriptor = new StructureParameterDescriptor(Required(e, "name"), Communication(e, "handle"), Access(e),
                    new StructureDescriptor(fields.ToArray()), Int(e, "readLevel", 0), Int(e, "writeLevel", 0));
                _structureParameterDescriptors.Add(descriptor.Name, descriptor);
            }
            foreach (var e in root.Elements("LogicManager"))
            {
                var descriptor = new LogicManagerDescriptor(Required(e, "name"), Communication(e, "handle"),
                    Int(e, "readLevel", 0), Int(e, "writeLevel", 0));
                _logicManagerDescriptors.Add(descriptor.Name, descriptor);
            }
            foreach (var e in root.Elements("EventList"))
            {
                LoadEventList(e);
            }
            // Functions come after parameters and before NonVolatile, which looks up its save and
            // prepare functions among them.
            foreach (var e in root.Elements("Function"))
            {
                LoadFunction(e);
            }
            foreach (var e in root.Elements("NonVolatile"))
            {
                LoadNonVolatile(e);
            }
            // When there are several Security elements, the last one wins.
            foreach (var e in root.Elements("Security"))
            {
                var levels = new List<SecurityLevelDescriptor>();
                foreach (var level in e.Elements("Level"))
                {
                    // A level's number is required; its name is optional.
                    levels.Add(new SecurityLevelDescriptor(Int(level, "number", null), Optional(level, "name")));
                }
                _securityDescriptor = new SecurityDescriptor(Parse<SecurityDescriptor.ServlinkAuthenticationTypes>(
                    Required(e, "authentication")), levels);
            }
        }

        private void LoadParameter(XElement e)
        {
            // The parent's type is required even when every Element has its own, and any Element
            // without a type inherits it.
            IDataTypeDescriptor dataType = DataType(e, null);
            uint? group = UIntOrNull(e, "group");
            string setting = Optional(e, "setting");
            var elements = new ArrayList();
            foreach (var element in e.Elements("Element"))
            {
                // An Element's own group overrides the parameter's, and each group met is
                // recorded.
                uint? elementGroup = UIntOrNull(element, "group") ?? group;
                AddGroup(elementGroup);
                elements.Add(new MultiParamArrayElementDescriptor(Communication(element, "handle"),
                    DataType(element, dataType), elementGroup));
            }
            // A parameter is an array when it has Element children or a size attribute; when there
            // are Elements, size is ignored.
            bool isArray = elements.Count > 0 || Optional(e, "size") != null;
            if (elements.Count > 0)
            {
                dataType = new MultiParameterArrayDescriptor(elements);
            }
            else if (isArray)
            {
                // Here size is known to be present, so this required read can fail only for a
                // value that is not decimal.
                dataType = new ArrayDescriptor(Int(e, "size", null), dataType);
            }

            AddGroup(group);
            // With Elements, the parameter's own handle is optional because each element has one;
            // otherwise it is required. Limits are always inclusive, and a setting attribute of
            // "true" or "false" overrides the group-based default. Arrays go to ArrayDescriptors
            // and the rest to ParameterDescriptors.
            var descriptor = new ParameterDescriptor(Required(e, "name"),
                elements.Count > 0 ? new CommunicationProperties(UIntOrNull(e, "handle"), null, null) : Communication(e, "handle"),
                null, Access(e), dataType, Int(e, "readLevel", 0), Int(e, "writeLevel", 0),
                null, Limit(e, "min"), Limit(e, "max"), null,
                setting == null ? (bool?)null : Boolean.Parse(setting), group);
            (isArray ? _arrayDescriptors : _parameterDescriptors).Add(descriptor.Name, descriptor);
        }

        private void LoadEventList(XElement e)
        {
            var attributes = new List<EventStatusDescriptor.AttributeDescriptor>();
            foreach (var a in e.Elements("Attribute"))
            {
                string value = Optional(a, "value");
                attributes.Add(new EventStatusDescriptor.AttributeDescriptor(Required(a, "name"), DataType(a, null),
                    value == null ? null : new TextValue(value)));
            }
            var commands = new List<EventStatusDescriptor.CommandDescriptor>();
            foreach (var c in e.Elements("Command"))
            {
                // A command without a type is a signed 32-bit integer.
                IDataTypeDescriptor type = Optional(c, "type") == null ? new IntegerDescriptor(32, true) : DataType(c, null);
                // The all flag is false unless the attribute is given as true.
                commands.Add(new EventStatusDescriptor.CommandDescriptor(Required(c, "name"), type,
                    new TextValue(Required(c, "value")), Optional(c, "all") != null && Boolean.Parse(Optional(c, "all"))));
            }
            // The handle, stateHandle and commandHandle attributes are required; selectorHandle is
            // optional and null when absent.
            var descriptor = new EventStatusDescriptor(Required(e, "name"), Communication(e, "handle"),
                Communication(e, "stateHandle"), Communication(e, "commandHandle"),
                Optional(e, "selectorHandle") == null ? null : Communication(e, "selectorHandle"),
                attributes, commands, Int(e, "readLevel", 0), Int(e, "writeLevel", 0));
            _eventStatusDescriptors.Add(descriptor.Name, descriptor);
        }

        private void LoadFunction(XElement e)
        {
            string name = Required(e, "name");
            // Invoke and argument names are looked up only among single-value parameters, not
            // among array parameters.
            ParameterDescriptor invoke = NamedParameter(Required(e, "invoke"));
            var arguments = new List<ParameterDescriptor>();
            foreach (var argument in e.Elements("Argument"))
            {
                arguments.Add(NamedParameter(Required(argument, "name")));
            }

            IFunctionDescriptor function;
            // The kind defaults to Function and is matched case-sensitively; only Legacy1 needs a
            // result parameter.
            switch (Optional(e, "kind") ?? "Function")
            {
                case "Function": function = new FunctionDescriptor(name, invoke, arguments); break;
                case "Legacy1":
                    function = new LegacyFunction1Descriptor(name, invoke, NamedParameter(Required(e, "result")), arguments);
                    break;
                case "Legacy2": function = new LegacyFunction2Descriptor(name, invoke); break;
                case "Legacy3": function = new LegacyFunction3Descriptor(name, invoke); break;
                default: throw new FormatException("Unknown function kind of " + name + ": " + Optional(e, "kind"));
            }
            _functionDescriptors.Add(function.Name, function);
        }

        private void LoadNonVolatile(XElement e)
        {
            // Each NonVolatile element sets the protocol, but the save and prepare functions
            // change only when named, so with several elements the last one to name each wins.
            _nonVolatileProtocol = Parse<NonVolatileProtocolType>(Required(e, "protocol"));
            string save = Optional(e, "saveFunction");
            string prepare = Optional(e, "prepareFunction");
            if (save != null)
            {
                _saveFunction = (IFunctionDescriptor)NamedFunction(save);
            }
            if (prepare != null)
            {
                // The prepare function must be of kind Function; any other kind fails the cast and
                // so fails the whole load.
                _prepareFunction = (FunctionDescriptor)NamedFunction(prepare);
            }
        }

        private ParameterDescriptor NamedParameter(string name)
        {
            // Lookup with a new ParameterName works because names compare by their escaped text; a
            // missing key gives null.
            var descriptor = (ParameterDescriptor)_parameterDescriptors[new ParameterName(name)];
            if (descriptor == null)
            {
                throw new FormatException("Unknown parameter: " + name);
            }
            return descriptor;
        }

        private object NamedFunction(string name)
        {
            object function = _functionDescriptors[new ParameterName(name)];
            if (function == null)
            {
                throw new FormatException("Unknown function: " + name);
            }
            return function;
        }

        /// <summary>
        /// A null group means no group and is skipped.
        /// </summary>
        private void AddGroup(uint? group)
        {
            if (group.HasValue)
            {
                _groupIds.Add(group.Value);
            }
        }

        /// <summary>
        /// Returns the inherited type when no type attribute is given, and throws when there is
        /// neither.
        /// </summary>
        private static IDataTypeDescriptor DataType(XElement e, IDataTypeDescriptor inherited)
        {
            string type = Optional(e, "type");
            if (type == null && inherited != null)
            {
                return inherited;
            }
            if (type == null)
            {
                throw new FormatException("Missing type of " + Describe(e));
            }
            // An unknown type name parses to id 0, and a null descriptor is reported as an unknown
            // type. maxLength applies only to strings and defaults to 255.
            IDataTypeDescriptor descriptor = ServlinkDataTypeIds.CreateDescriptor(ServlinkDataTypeIds.Parse(type),
                Int(e, "maxLength", StringDescriptor.DefaultMaximumLength));
            if (descriptor == null)
            {
                throw new FormatException("Unknown type " + type + " of " + Describe(e));
            }
            return descriptor;
        }

        private static AccessType Access(XElement e)
        {
            // Access defaults to read-only, and only the exact strings "r" and "rw" are accepted.
            switch (Optional(e, "access") ?? "r")
            {
                case "r": return AccessType.ReadOnly;
                case "rw": return AccessType.ReadWrite;
                default: throw new FormatException("Unknown access of " + Describe(e));
            }
        }

        private static RangeLimitDescriptor Limit(XElement e, string attribute)
        {
            string value = Optional(e, attribute);
            return value == null ? null : new RangeLimitDescriptor(true, new TextValue(value));
        }

        private static CommunicationProperties Communication(XElement e, string attribute)
        {
            // The attribute is required and parsed by UInt, so "0x1A" and "26" give the same
            // handle.
            return new CommunicationProperties(UInt(Required(e, attribute)), null, null);
        }

        private static uint? UIntOrNull(XElement e, string attribute)
        {
            string value = Optional(e, attribute);
            return value == null ? (uint?)null : UInt(value);
        }

        private static uint UInt(string value)
        {
            value = value.Trim();
            // Example: " 0x1a " is trimmed, loses its prefix and parses as hex to 26; text without
            // the prefix must be decimal.
            if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return UInt32.Parse(value.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
            return UInt32.Parse(value, CultureInfo.InvariantCulture);
        }

        private static int Int(XElement e, string attribute, int? defaultValue)
        {
            // A null default makes the attribute required; Int32.Parse takes decimal only, so a
            // hex value here fails.
            string value = defaultValue.HasValue ? Optional(e, attribute) : Required(e, attribute);
            return value == null ? defaultValue.Value : Int32.Parse(value, CultureInfo.InvariantCulture);
        }

        private static T Parse<T>(string value) where T : struct
        {
            T result;
            // TryParse ignores case and also accepts plain numbers, so IsDefined rejects a number
            // that names no member: "accountbased" passes but "9" does not.
            if (!Enum.TryParse(value, true, out result) || !Enum.IsDefined(typeof(T), result))
            {
                throw new FormatException("Unknown " + typeof(T).Name + ": " + value);
            }
            return result;
        }

        private static string Required(XElement e, string attribute)
        {
            string value = Optional(e, attribute);
            if (value == null)
            {
                throw new FormatException("Missing attribute " + attribute + " of " + Describe(e));
            }
            return value;
        }

        private static string Optional(XElement e, string attribute)
        {
            XAttribute a = e.Attribute(attribute);
            return a == null ? null : a.Value;
        }

        private static string Describe(XElement e)
        {
            // Example: <Parameter name="Speed">, or just <Field> when the element has no name.
            return "<" + e.Name.LocalName + (e.Attribute("name") == null ? "" : " name=\"" + e.Attribute("name").Value + "\"") + ">";
        }
    }
}
