// Stand-in for a Servlink ECU (not the real device): its state and the answer to each Servlink request.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ServlinkDevice
{
    /// <summary>
    /// A simulated Servlink ECU built from a device JSON file. Requests arrive through its TCP and serial links
    /// (Links.cs); every reply is computed from the configuration and what was written to it.
    /// </summary>
    public partial class Device
    {
        /// <summary>Handle that GetValueHandle gives for "__SID" (the gzipped SID file, read with ReadBytes).</summary>
        public const uint SidHandle = 0xFFFF5D00;

        private const byte Ok = 0, Refused = 1, Invalid = 2, Failed = 3, Lockout = 0xFE, Unsupported = 0xFF;

        private static readonly Dictionary<byte, string> RequestNames = new Dictionary<byte, string>
        {
            { 0x01, "QuerySupportedFunctions" }, { 0x10, "ResetControl" }, { 0x11, "Shutdown" }, { 0x12, "GetRunStatus" },
            { 0x20, "GetValueHandle" }, { 0x21, "GetSymbolTableSize" }, { 0x22, "GetSymbolTable" }, { 0x23, "ReadValue" },
            { 0x24, "ReadArray" }, { 0x25, "WriteValue" }, { 0x26, "SaveValues" }, { 0x27, "WriteArray" },
            { 0x28, "ReadMultipleValues" }, { 0x2B, "ReadBytes" }, { 0x35, "DestroyAllTables" }, { 0x44, "BeginProgramming" },
            { 0x45, "EndProgramming" }, { 0x47, "WriteToProgramMemory" }, { 0x52, "GetControlIdentifier" },
            { 0x54, "GetApplicationIdentifier" }, { 0x57, "GetProductIdentifier" }, { 0x60, "SetSecurityLevel" },
            { 0x61, "AccountSecurityLogin" }
        };

        private static readonly string[] BootFunctions =
        {
            "QuerySupportedFunctions", "ResetControl", "GetRunStatus", "DestroyAllTables", "BeginProgramming",
            "EndProgramming", "WriteToProgramMemory", "GetControlIdentifier", "GetApplicationIdentifier",
            "GetProductIdentifier", "SetSecurityLevel"
        };

        private readonly object _sync = new object();
        private readonly string _directory;
        private readonly Dictionary<uint, Item> _items = new Dictionary<uint, Item>();
        private readonly Dictionary<string, Item> _byName = new Dictionary<string, Item>();
        private readonly List<Item> _symbolTable = new List<Item>();
        private readonly List<EventList> _eventLists = new List<EventList>();
        private readonly List<uint> _savedGroups = new List<uint>();
        private readonly List<uint> _preparedGroups = new List<uint>();
        private readonly List<string> _log = new List<string>();
        private readonly Random _random = new Random();
        private byte[] _sid;
        private bool _running = true;
        private bool _inBoot;
        private int _saveCount;
        private bool _erased;
        private uint _eraseStart, _eraseEnd;
        private int _programmedBytes;
        private uint _programmedSum;

        /// <summary>The configuration; its switches (RefuseSave, ReadMultipleUnsupported, Lockout...) may be changed at run time.</summary>
        public DeviceConfig Config;

        /// <summary>Raised for each log line (each request answered, saves, link events).</summary>
        public event Action<string> Logged;

        public static Device Load(string jsonPath)
        {
            return FromJson(File.ReadAllText(jsonPath), Path.GetDirectoryName(Path.GetFullPath(jsonPath)));
        }

        public static Device FromJson(string json, string directory)
        {
            return new Device(DeviceConfig.Parse(json), directory);
        }

        public Device(DeviceConfig config, string directory)
        {
            Config = config;
            _directory = directory ?? Directory.GetCurrentDirectory();
            foreach (ValueConfig c in config.Symbols)
            {
                _symbolTable.Add(Add(c, false));
            }
            foreach (ValueConfig c in config.Structures)
            {
                Add(c, false);
            }
            foreach (ValueConfig c in config.Arrays)
            {
                Add(c, true);
            }
            foreach (EventListConfig c in config.EventLists)
            {
                var list = new EventList { Config = c };
                byte[] fields = c.Fields.Select(Wire.TypeId).ToArray();
                list.Array = Add(new Item { Name = c.Name, Handle = c.Handle, Type = Wire.Structure, Fields = fields, IsArray = true });
                foreach (EventConfig e in c.Events)
                {
                    list.Array.Elements.Add(fields.Select((t, i) => Wire.Canonical(t, DeviceConfig.Text(e.Values[i]))).ToArray());
                    list.Ids.Add(e.Id);
                }
                list.State = AddScalar(c.Name + ".State", c.StateHandle, Wire.Int32, false);
                list.Command = AddScalar(c.Name + ".Command", c.CommandHandle, Wire.TypeId(c.CommandType), true);
                if (c.SelectorHandle != 0)
                {
                    list.Selector = AddScalar(c.Name + ".Selector", c.SelectorHandle, Wire.Int32, true);
                }
                _eventLists.Add(list);
            }
        }

        #region State for tests

        public string[] LogLines
        {
            get { lock (_log) { return _log.ToArray(); } }
        }

        /// <summary>Waits until a log line containing the text appears (already logged lines count).</summary>
        public bool WaitForLog(string text, int timeoutMs)
        {
            DateTime until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            do
            {
                if (LogLines.Any(line => line.Contains(text))) return true;
                Thread.Sleep(20);
            } while (DateTime.UtcNow < until);
            return false;
        }

        /// <summary>The value at a handle as text (first field of a structure, first element of an array).</summary>
        public string GetValue(uint handle)
        {
            return GetValues(handle)[0];
        }

        /// <summary>All fields of all elements at a handle, in order.</summary>
        public string[] GetValues(uint handle)
        {
            lock (_sync)
            {
                return _items[handle].Elements.SelectMany(e => e).ToArray();
            }
        }

        /// <summary>Sets the value at a handle (a scalar, a structure's fields, or an array's elements).</summary>
        public void SetValue(uint handle, params string[] values)
        {
            lock (_sync)
            {
                Item item = _items[handle];
                var elements = new List<string[]>();
                for (int i = 0; i < values.Length; i += item.Fields.Length)
                {
                    elements.Add(item.Fields.Select((t, f) => Wire.Canonical(t, values[i + f])).ToArray());
                }
                item.Elements = elements;
            }
        }

        public int SaveCount { get { lock (_sync) { return _saveCount; } } }
        public uint[] SavedGroups { get { lock (_sync) { return _savedGroups.ToArray(); } } }
        public uint[] PreparedGroups { get { lock (_sync) { return _preparedGroups.ToArray(); } } }
        public bool IsRunning { get { lock (_sync) { return _running; } } }
        public bool InBootLoader { get { lock (_sync) { return _inBoot; } } }
        /// <summary>Bytes written since the last BeginProgramming.</summary>
        public int ProgrammedByteCount { get { lock (_sync) { return _programmedBytes; } } }

        /// <summary>The digital authenticator's key for a seed (the key calculator prints it).</summary>
        public static uint Key(uint seed, uint secret)
        {
            return unchecked((seed * 0x41C64E6D + secret) ^ 0x5A5A5A5A) & 0x7FFFFFFF;
        }

        /// <summary>SecurityCredentials.AuthorizationCode of a password: its decimal number, else FNV-1a of its ASCII bytes.</summary>
        public static int AuthorizationCode(string password)
        {
            uint number;
            if (uint.TryParse(password, NumberStyles.None, CultureInfo.InvariantCulture, out number))
            {
                return (int)number;
            }
            uint hash = 2166136261;
            foreach (byte b in Encoding.ASCII.GetBytes(password))
            {
                hash = unchecked((hash ^ b) * 16777619);
            }
            return (int)hash;
        }

        #endregion

        #region Requests

        /// <summary>Answers one request (id byte + arguments) with the reply bytes (result byte + reply arguments).</summary>
        internal byte[] Handle(byte[] request, Link link, int replyLimit)
        {
            lock (_sync)
            {
                byte id = request[0];
                string name;
                if (!RequestNames.TryGetValue(id, out name))
                {
                    name = "Request0x" + id.ToString("X2");
                }
                var reply = new List<byte>();
                var note = new StringBuilder();
                byte result;
                int level;
                try
                {
                    if (id != 0x01 && !SupportedNames().Contains(name))
                    {
                        result = Unsupported;
                    }
                    else if (!_inBoot && Config.Lockout.TryGetValue(name, out level) && link.Level < level)
                    {
                        result = Lockout;
                    }
                    else if (Config.Refuse.Contains(name))
                    {
                        result = Failed;
                    }
                    else
                    {
                        result = Execute(id, new In(request), reply, link, replyLimit, note);
                    }
                }
                catch (Exception e)
                {
                    reply.Clear();
                    note.Append(" error=\"" + e.Message + "\"");
                    result = Failed;
                }
                Log(name + note + " -> 0x" + result.ToString("X2"));
                reply.Insert(0, result);
                return reply.ToArray();
            }
        }

        private byte Execute(byte id, In r, List<byte> o, Link link, int replyLimit, StringBuilder note)
        {
            Item item;
            switch (id)
            {
                case 0x01: // QuerySupportedFunctions
                    foreach (string n in SupportedNames())
                    {
                        o.Add(RequestNames.First(p => p.Value == n).Key);
                    }
                    note.Append(" count=" + o.Count);
                    return Ok;

                case 0x10: // ResetControl
                    link.ResetRequested = true;
                    _running = true;
                    _inBoot = false;
                    return Ok;

                case 0x11: // Shutdown
                    _running = false;
                    if (Config.BootLoader != null)
                    {
                        _inBoot = true;
                        note.Append(" into=" + Config.BootLoader.ApplicationId);
                    }
                    return Ok;

                case 0x12: // GetRunStatus
                    o.Add(_running ? (byte)0 : (byte)1);
                    note.Append(" running=" + _running);
                    return Ok;

                case 0x20: // GetValueHandle
                {
                    string name = r.Str();
                    note.Append(" name=" + name);
                    if (name == "__SID" && Sid() != null)
                    {
                        Wire.PutUInt(o, SidHandle, 4);
                        o.Add(1);
                        o.Add(0);
                        note.Append(" handle=0x" + SidHandle.ToString("X8"));
                        return Ok;
                    }
                    if (!_byName.TryGetValue(name, out item)) return Invalid;
                    Wire.PutUInt(o, item.Handle, 4);
                    o.Add(item.Writable ? (byte)2 : (byte)1);
                    o.Add(item.Type);
                    note.Append(" handle=0x" + item.Handle.ToString("X8"));
                    return Ok;
                }

                case 0x21: // GetSymbolTableSize
                    Wire.PutUInt(o, (uint)_symbolTable.Count, 2);
                    note.Append(" size=" + _symbolTable.Count);
                    return Ok;

                case 0x22: // GetSymbolTable
                {
                    int begin = (int)r.U(2), count = (int)r.U(2), entries = 0;
                    note.Append(" begin=" + begin);
                    if (begin >= _symbolTable.Count) return Invalid;
                    Wire.PutUInt(o, (uint)begin, 2);
                    for (int i = begin; i < _symbolTable.Count && entries < count; i++, entries++)
                    {
                        List<byte> entry = SymbolEntry(_symbolTable[i]);
                        if (entries > 0 && 1 + o.Count + entry.Count > replyLimit) break;
                        o.AddRange(entry);
                    }
                    note.Append(" entries=" + entries);
                    return Ok;
                }

                case 0x23: // ReadValue
                {
                    byte result = Find(r.U(4), link, false, note, out item);
                    if (result != Ok) return result;
                    Encode(item, item.Elements[0], o);
                    note.Append(" value=" + string.Join(";", item.Elements[0]));
                    return Ok;
                }

                case 0x24: // ReadArray
                {
                    byte result = Find(r.U(4), link, true, note, out item);
                    int begin = (int)r.U(2), count = (int)r.U(2), sent = 0;
                    note.Append(" begin=" + begin);
                    if (result != Ok) return result;
                    if (begin >= item.Elements.Count) return Invalid;
                    for (int i = begin; i < item.Elements.Count && sent < count; i++, sent++)
                    {
                        var element = new List<byte>();
                        Encode(item, item.Elements[i], element);
                        if (sent > 0 && 1 + o.Count + element.Count > replyLimit) break;
                        o.AddRange(element);
                    }
                    note.Append(" count=" + sent);
                    return Ok;
                }

                case 0x25: // WriteValue
                {
                    byte result = Find(r.U(4), link, false, note, out item);
                    byte type = (byte)r.U(1);
                    if (result != Ok) return result;
                    if (!item.Writable || type != item.Type)
                    {
                        note.Append(" type=0x" + type.ToString("X2") + (item.Writable ? " wrong type" : " read-only"));
                        return Failed;
                    }
                    if (link.Level < item.WriteLevel) return Lockout;
                    string[] value = Decode(item, r);
                    note.Append(" value=" + string.Join(";", value));
                    if (r.Left != 0 || !IsValid(item, value))
                    {
                        note.Append(" invalid");
                        return Failed;
                    }
                    item.Elements[0] = value;
                    Written(item, note);
                    return Ok;
                }

                case 0x26: // SaveValues
                    if (Config.RefuseSave)
                    {
                        note.Append(" refused");
                        return Failed;
                    }
                    _saveCount++;
                    note.Append(" count=" + _saveCount);
                    return Ok;

                case 0x27: // WriteArray
                {
                    byte result = Find(r.U(4), link, true, note, out item);
                    int begin = (int)r.U(2), count = (int)r.U(2);
                    note.Append(" begin=" + begin);
                    if (result != Ok) return result;
                    if (!item.Writable) return Failed;
                    if (link.Level < item.WriteLevel) return Lockout;
                    var values = new List<string[]>();
                    while (values.Count < count && r.Left > 0)
                    {
                        values.Add(Decode(item, r));
                    }
                    note.Append(" count=" + values.Count);
                    if (values.Count != count || r.Left != 0) return Failed;
                    if (begin + values.Count > item.Elements.Count) return Invalid;
                    if (!values.All(v => IsValid(item, v))) return Failed;
                    for (int i = 0; i < values.Count; i++)
                    {
                        item.Elements[begin + i] = values[i];
                    }
                    return Ok;
                }

                case 0x28: // ReadMultipleValues
                {
                    int count = 0;
                    while (r.Left > 0)
                    {
                        var ignored = new StringBuilder();
                        byte status = Find(r.U(4), link, false, ignored, out item);
                        o.Add(status);
                        if (status == Ok)
                        {
                            Encode(item, item.Elements[0], o);
                        }
                        count++;
                    }
                    note.Append(" handles=" + count);
                    return Ok;
                }

                case 0x2B: // ReadBytes
                {
                    uint handle = r.U(4), begin = r.U(4), count = r.U(4);
                    note.Append(" handle=0x" + handle.ToString("X8") + " begin=" + begin + " count=" + count);
                    byte[] sid = Sid();
                    if (handle != SidHandle || sid == null) return Invalid;
                    if (count == 0)
                    {
                        Wire.PutUInt(o, (uint)sid.Length, 4);
                        Wire.PutUInt(o, 1, 4); // GZippedXml
                        note.Append(" available=" + sid.Length);
                        return Ok;
                    }
                    if (begin >= sid.Length) return Invalid;
                    int n = (int)Math.Min(Math.Min(count, (uint)sid.Length - begin), (uint)(replyLimit - 1));
                    o.AddRange(sid.Skip((int)begin).Take(n));
                    note.Append(" bytes=" + n);
                    return Ok;
                }

                case 0x35: // DestroyAllTables
                    return Ok;

                case 0x44: // BeginProgramming
                    _eraseStart = r.U(4);
                    _eraseEnd = r.U(4);
                    note.Append(" start=0x" + _eraseStart.ToString("X8") + " end=0x" + _eraseEnd.ToString("X8"));
                    if (_eraseEnd < _eraseStart) return Failed;
                    _erased = true;
                    _programmedBytes = 0;
                    _programmedSum = 0;
                    _running = false;
                    _inBoot = Config.BootLoader != null;
                    return Ok;

                case 0x47: // WriteToProgramMemory
                {
                    uint address = r.U(4);
                    int length = (int)r.U(2);
                    note.Append(" address=0x" + address.ToString("X8") + " bytes=" + length);
                    if (IsBootLocked(link)) return Lockout;
                    if (!_erased || address < _eraseStart || (ulong)address + (ulong)length - 1 > _eraseEnd || r.Left < length)
                    {
                        note.Append(" outside erased range");
                        return Failed;
                    }
                    for (int i = 0; i < length; i++)
                    {
                        _programmedSum = unchecked(_programmedSum + r.U(1));
                    }
                    _programmedBytes += length;
                    return Ok;
                }

                case 0x45: // EndProgramming
                    note.Append(" bytes=" + _programmedBytes + " checksum=0x" + _programmedSum.ToString("X8"));
                    if (IsBootLocked(link)) return Lockout;
                    if (!_erased) return Failed;
                    _erased = false;
                    _inBoot = false;
                    _running = true;
                    return Ok;

                case 0x52: // GetControlIdentifier
                    Wire.PutString(o, Config.ControlId);
                    note.Append(" id=" + Config.ControlId);
                    return Ok;

                case 0x54: // GetApplicationIdentifier
                    Wire.PutString(o, CurrentApplicationId);
                    note.Append(" id=" + CurrentApplicationId);
                    return Ok;

                case 0x57: // GetProductIdentifier
                    Wire.PutString(o, Config.ProductId);
                    note.Append(" id=" + Config.ProductId);
                    return Ok;

                case 0x60: // SetSecurityLevel
                    return SetSecurityLevel((int)r.U(1), (int)r.U(4), o, link, note);

                case 0x61: // AccountSecurityLogin
                {
                    string name = r.Str(), password = r.Str();
                    note.Append(" name=" + name);
                    AccountConfig account = Config.Accounts.FirstOrDefault(a => a.Name == name && a.Password == password);
                    if (account == null) return Refused;
                    link.Level = account.Level;
                    o.Add((byte)account.Level);
                    note.Append(" level=" + account.Level);
                    return Ok;
                }

                default:
                    return Unsupported;
            }
        }

        private byte SetSecurityLevel(int level, int code, List<byte> o, Link link, StringBuilder note)
        {
            if (level == 0xFF)
            {
                if (_inBoot && (!Config.BootLoader.Locked || link.BootUnlocked))
                {
                    note.Append(" boot unlocked");
                    return Ok;
                }
                uint seed = (uint)_random.Next() ^ ((uint)_random.Next() << 1);
                link.Seed = seed;
                Wire.PutUInt(o, seed, 4);
                note.Append(" seed=" + seed);
                return Lockout;
            }
            note.Append(" level=" + level);
            if (_inBoot)
            {
                bool keyOk = link.Seed.HasValue && code == (int)Key(link.Seed.Value, Config.BootLoader.BootSecret);
                link.BootUnlocked |= keyOk || !Config.BootLoader.Locked;
                return link.BootUnlocked ? Ok : Lockout;
            }
            if (level == 0)
            {
                link.Level = 0;
                return Ok;
            }
            LevelConfig entry = Config.SecurityLevels.FirstOrDefault(l => l.Level == level);
            bool passwordOk = entry != null && entry.Password != null && code == AuthorizationCode(entry.Password);
            bool keyAccepted = entry != null && Config.DaSecret.HasValue && link.Seed.HasValue
                && code == (int)Key(link.Seed.Value, Config.DaSecret.Value);
            if (!passwordOk && !keyAccepted) return Refused;
            link.Level = level;
            return Ok;
        }

        #endregion

        #region Values

        private Item Add(ValueConfig c, bool isArray)
        {
            byte[] fields = c.Fields != null ? c.Fields.Select(Wire.TypeId).ToArray() : new[] { Wire.TypeId(c.Type) };
            var item = new Item
            {
                Name = c.Name,
                Handle = c.Handle,
                Type = c.Fields != null ? Wire.Structure : fields[0],
                Fields = fields,
                IsArray = isArray,
                Writable = c.Access != null && c.Access.Contains("w"),
                Min = DeviceConfig.Text(c.Min),
                Max = DeviceConfig.Text(c.Max),
                MinLength = c.MinLength,
                MaxLength = c.MaxLength,
                ReadLevel = c.ReadLevel,
                WriteLevel = c.WriteLevel
            };
            if (isArray)
            {
                foreach (System.Text.Json.JsonElement e in c.Values ?? new List<System.Text.Json.JsonElement>())
                {
                    item.Elements.Add(Element(fields, e.ValueKind == System.Text.Json.JsonValueKind.Array
                        ? e.EnumerateArray().Select(DeviceConfig.Text).ToArray() : new[] { DeviceConfig.Text(e) }));
                }
            }
            else
            {
                item.Elements.Add(Element(fields, c.Fields != null
                    ? (c.Values ?? new List<System.Text.Json.JsonElement>()).Select(DeviceConfig.Text).ToArray()
                    : new[] { DeviceConfig.Text(c.Value) }));
            }
            return Add(item);
        }

        private static string[] Element(byte[] fields, string[] texts)
        {
            return fields.Select((t, i) => Wire.Canonical(t, i < texts.Length ? texts[i] : null)).ToArray();
        }

        private Item AddScalar(string name, uint handle, byte type, bool writable)
        {
            var item = new Item { Name = name, Handle = handle, Type = type, Fields = new[] { type }, Writable = writable };
            item.Elements.Add(new[] { Wire.Default(type) });
            return Add(item);
        }

        private Item Add(Item item)
        {
            _items[item.Handle] = item;
            if (!_byName.ContainsKey(item.Name))
            {
                _byName[item.Name] = item;
            }
            return item;
        }

        private byte Find(uint handle, Link link, bool array, StringBuilder note, out Item item)
        {
            note.Append(" handle=0x" + handle.ToString("X8"));
            if (!_items.TryGetValue(handle, out item)) return Invalid;
            note.Append(" name=" + item.Name);
            if (item.IsArray != array) return Failed;
            return link.Level < item.ReadLevel ? Lockout : Ok;
        }

        private static void Encode(Item item, string[] element, List<byte> o)
        {
            for (int i = 0; i < item.Fields.Length; i++)
            {
                Wire.Put(o, item.Fields[i], element[i]);
            }
        }

        private static string[] Decode(Item item, In r)
        {
            return item.Fields.Select(t => Wire.Take(r.Data, ref r.Position, t)).ToArray();
        }

        private static bool IsValid(Item item, string[] element)
        {
            if (item.Fields.Length != 1) return true;
            byte type = item.Fields[0];
            string text = element[0];
            if (type == Wire.String)
            {
                return text.Length >= item.MinLength && (item.MaxLength == 0 || text.Length <= item.MaxLength);
            }
            if (!Wire.IsNumeric(type)) return true;
            double value = double.Parse(text, CultureInfo.InvariantCulture);
            return (item.Min == null || value >= double.Parse(item.Min, CultureInfo.InvariantCulture))
                && (item.Max == null || value <= double.Parse(item.Max, CultureInfo.InvariantCulture));
        }

        private List<byte> SymbolEntry(Item item)
        {
            var o = new List<byte>();
            Wire.PutString(o, item.Name);
            Wire.PutUInt(o, item.Handle, 4);
            o.Add(item.Writable ? (byte)2 : (byte)1);
            o.Add(item.Type);
            if (item.Writable && item.Type == Wire.String)
            {
                Wire.PutString(o, item.MinLength.ToString(CultureInfo.InvariantCulture));
                Wire.PutString(o, (item.MaxLength == 0 ? 255 : item.MaxLength).ToString(CultureInfo.InvariantCulture));
            }
            else if (item.Writable && Wire.IsNumeric(item.Type))
            {
                Wire.Put(o, item.Type, item.Min ?? Wire.Minimum(item.Type));
                Wire.Put(o, item.Type, item.Max ?? Wire.Maximum(item.Type));
            }
            return o;
        }

        /// <summary>Side effects of a written value: event list commands and function invoke parameters.</summary>
        private void Written(Item item, StringBuilder note)
        {
            long value;
            if (!long.TryParse(item.Elements[0][0], NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                return;
            }
            foreach (EventList list in _eventLists.Where(l => l.Command == item))
            {
                CommandConfig command = list.Config.Commands.FirstOrDefault(c => c.Value == value);
                if (command == null) continue;
                int before = list.Ids.Count;
                int selected = list.Selector == null ? 0 : int.Parse(list.Selector.Elements[0][0], CultureInfo.InvariantCulture);
                for (int i = list.Ids.Count - 1; i >= 0; i--)
                {
                    if (command.Kind == "clearAll" || list.Ids[i] == selected)
                    {
                        list.Ids.RemoveAt(i);
                        list.Array.Elements.RemoveAt(i);
                    }
                }
                int state = int.Parse(list.State.Elements[0][0], CultureInfo.InvariantCulture) + 1;
                list.State.Elements[0][0] = state.ToString(CultureInfo.InvariantCulture);
                note.Append(" (" + command.Name + (command.Kind == "clearAll" ? "" : " id=" + selected) + ": "
                    + (before - list.Ids.Count) + " removed, state=" + state + ")");
            }
            foreach (FunctionConfig function in Config.Functions.Where(f => f.InvokeHandle == item.Handle))
            {
                if (function.InvokeValue.HasValue && function.InvokeValue.Value != value) continue;
                uint group = function.GroupHandle != 0
                    ? uint.Parse(_items[function.GroupHandle].Elements[0][0], CultureInfo.InvariantCulture)
                    : (uint)value;
                if (function.BusyValue.HasValue)
                {
                    SetNumber(function.InvokeHandle, function.BusyValue.Value);
                }
                note.Append(" (" + function.Name + " group=" + group + " started)");
                Task.Delay(function.BusyMs).ContinueWith(t => FunctionDone(function, group));
            }
        }

        private void FunctionDone(FunctionConfig f, uint group)
        {
            lock (_sync)
            {
                bool ok = Config.Groups == null || Config.Groups.Contains(group);
                bool prepare = f.Action == "prepare";
                if (ok)
                {
                    (prepare ? _preparedGroups : _savedGroups).Add(group);
                }
                Log((prepare ? "Prepare" : "Save") + " group=" + group + " function=" + f.Name + (ok ? " ok" : " error"));
                long outcome = ok ? f.ReadyValue : f.ErrorValue;
                if (f.ResultHandle == 0)
                {
                    SetNumber(f.InvokeHandle, outcome);
                    return;
                }
                SetNumber(f.InvokeHandle, f.InvokeReadyValue);
                Task.Delay(f.BusyMs).ContinueWith(t => { lock (_sync) { SetNumber(f.ResultHandle, outcome); } });
            }
        }

        private void SetNumber(uint handle, long value)
        {
            Item item = _items[handle];
            item.Elements[0] = new[] { Wire.Canonical(item.Type, value.ToString(CultureInfo.InvariantCulture)) };
        }

        #endregion

        private string CurrentApplicationId
        {
            get { return _inBoot ? Config.BootLoader.ApplicationId : Config.ApplicationId; }
        }

        private bool IsBootLocked(Link link)
        {
            return _inBoot && Config.BootLoader.Locked && !link.BootUnlocked;
        }

        private List<string> SupportedNames()
        {
            List<string> names;
            if (_inBoot)
            {
                names = (Config.BootLoader.SupportedFunctions ?? BootFunctions.ToList()).ToList();
            }
            else
            {
                names = (Config.SupportedFunctions ?? RequestNames.Values.ToList()).ToList();
                if (Config.ReadMultipleUnsupported)
                {
                    names.Remove("ReadMultipleValues");
                }
                if (Sid() == null)
                {
                    names.Remove("ReadBytes");
                }
            }
            return names.Where(RequestNames.ContainsValue).ToList();
        }

        /// <summary>The gzip of the SID file the JSON names (null when it names none or the file is missing).</summary>
        private byte[] Sid()
        {
            if (_sid == null && Config.Sid != null && File.Exists(Path.Combine(_directory, Config.Sid)))
            {
                var gzip = new MemoryStream();
                using (var zip = new GZipStream(gzip, CompressionLevel.Optimal, true))
                {
                    byte[] file = File.ReadAllBytes(Path.Combine(_directory, Config.Sid));
                    zip.Write(file, 0, file.Length);
                }
                _sid = gzip.ToArray();
            }
            return _sid;
        }

        private void Log(string line)
        {
            lock (_log)
            {
                _log.Add(line);
            }
            Action<string> logged = Logged;
            if (logged != null)
            {
                logged(line);
            }
        }

        private sealed class Item
        {
            public string Name;
            public uint Handle;
            public byte Type;
            public byte[] Fields;
            public bool IsArray;
            public bool Writable;
            public List<string[]> Elements = new List<string[]>();
            public string Min, Max;
            public int MinLength, MaxLength, ReadLevel, WriteLevel;
        }

        private sealed class EventList
        {
            public EventListConfig Config;
            public Item Array, State, Command, Selector;
            public List<int> Ids = new List<int>();
        }

        /// <summary>Reads a request's arguments (big-endian) after its id byte.</summary>
        private sealed class In
        {
            public byte[] Data;
            public int Position = 1;

            public In(byte[] data)
            {
                Data = data;
            }

            public int Left { get { return Data.Length - Position; } }

            public uint U(int byteCount)
            {
                return Wire.TakeUInt(Data, ref Position, byteCount);
            }

            public string Str()
            {
                return Wire.Take(Data, ref Position, Wire.String);
            }
        }
    }
}
