// Stand-in for a Servlink ECU (not the real device): the device JSON file (format in the root README.md, "Device JSON").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ServlinkDevice
{
    public class DeviceConfig
    {
        public string ControlId = "CONTROL-1";
        public string ApplicationId = "APP-1";
        public string ProductId = "PRODUCT-1";
        public string Sid;
        public TcpConfig Tcp = new TcpConfig();
        public SerialConfig Serial = new SerialConfig();
        public int ResetMs = 500;
        public List<ValueConfig> Symbols = new List<ValueConfig>();
        public List<ValueConfig> Structures = new List<ValueConfig>();
        public List<ValueConfig> Arrays = new List<ValueConfig>();
        public List<EventListConfig> EventLists = new List<EventListConfig>();
        public List<LevelConfig> SecurityLevels = new List<LevelConfig>();
        public List<AccountConfig> Accounts = new List<AccountConfig>();
        public uint? DaSecret;
        public BootLoaderConfig BootLoader;
        public List<string> SupportedFunctions;
        public bool ReadMultipleUnsupported;
        public bool RefuseSave;
        public Dictionary<string, int> Lockout = new Dictionary<string, int>();
        public List<string> Refuse = new List<string>();
        public List<uint> Groups;
        public List<FunctionConfig> Functions = new List<FunctionConfig>();

        public static DeviceConfig Parse(string json)
        {
            var options = new JsonSerializerOptions
            {
                IncludeFields = true,
                PropertyNameCaseInsensitive = true,
                ReadCommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true
            };
            options.Converters.Add(new HexUIntConverter());
            return JsonSerializer.Deserialize<DeviceConfig>(json, options);
        }

        /// <summary>A JSON value as the device's text ("True"/"False" for booleans, numbers as written).</summary>
        public static string Text(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.String: return e.GetString();
                case JsonValueKind.True: return "True";
                case JsonValueKind.False: return "False";
                case JsonValueKind.Number: return e.GetRawText();
                default: return null;
            }
        }
    }

    public class TcpConfig
    {
        public int InBuffer = 512;
        public int OutBuffer = 512;
    }

    public class SerialConfig
    {
        public int MaxExchangeCount = 1;
        public int InBuffer = 512;
        public int OutBuffer = 512;
        public int BaudRate;
        public string PhoneNumber;
    }

    /// <summary>A symbol, structure or array.</summary>
    public class ValueConfig
    {
        public string Name;
        public uint Handle;
        public string Type;
        public List<string> Fields;
        public string Access = "r";
        public JsonElement Value;
        public List<JsonElement> Values;
        public JsonElement Min;
        public JsonElement Max;
        public int MinLength;
        public int MaxLength;
        public int ReadLevel;
        public int WriteLevel;
    }

    public class EventListConfig
    {
        public string Name = "Events";
        public uint Handle;
        public uint StateHandle;
        public uint CommandHandle;
        public string CommandType = "int32";
        public uint SelectorHandle;
        public List<string> Fields = new List<string>();
        public List<CommandConfig> Commands = new List<CommandConfig>();
        public List<EventConfig> Events = new List<EventConfig>();
    }

    public class CommandConfig
    {
        public string Name;
        public long Value;
        public string Kind = "clearAll";
    }

    public class EventConfig
    {
        public int Id;
        public List<JsonElement> Values = new List<JsonElement>();
    }

    public class LevelConfig
    {
        public int Level;
        public string Password;
    }

    public class AccountConfig
    {
        public string Name;
        public string Password;
        public int Level;
    }

    public class BootLoaderConfig
    {
        public string ApplicationId = "BOOT-1";
        public uint BootSecret;
        public bool Locked;
        public List<string> SupportedFunctions;
    }

    public class FunctionConfig
    {
        public string Name;
        public string Action = "save";
        public uint InvokeHandle;
        public uint GroupHandle;
        public uint ResultHandle;
        public long? InvokeValue;
        public long? BusyValue;
        public long ReadyValue;
        public long ErrorValue = 2;
        public long InvokeReadyValue;
        public int BusyMs = 200;
    }

    /// <summary>Handles and secrets may be written as numbers or as "0x..." strings.</summary>
    public class HexUIntConverter : JsonConverter<uint>
    {
        public override uint Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Number)
            {
                return reader.GetUInt32();
            }
            string text = reader.GetString().Trim();
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? Convert.ToUInt32(text.Substring(2), 16)
                : uint.Parse(text, CultureInfo.InvariantCulture);
        }

        public override void Write(Utf8JsonWriter writer, uint value, JsonSerializerOptions options)
        {
            writer.WriteNumberValue(value);
        }
    }
}
