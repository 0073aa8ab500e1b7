// Stand-in for a Servlink ECU (not the real device): the Servlink data type ids and their big-endian wire encoding.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ServlinkDevice
{
    /// <summary>
    /// Servlink data types (the id table of the README): a value is kept as its text, encoded on the wire.
    /// </summary>
    public static class Wire
    {
        public const byte Boolean = 0x01, Int8 = 0x02, UInt8 = 0x03, Int16 = 0x04, UInt16 = 0x05, Int32 = 0x06,
            UInt32 = 0x07, Float = 0x08, FixedReal = 0x09, String = 0x0A, Timer = 0x0B, WgTime = 0x0C, Structure = 0x10;

        private static readonly string[] Names =
            { null, "bool", "int8", "uint8", "int16", "uint16", "int32", "uint32", "float", "fixed", "string", "timer", "wgtime" };

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static byte TypeId(string name)
        {
            if (name == "struct") return Structure;
            int id = Array.IndexOf(Names, name);
            if (id < 1)
            {
                throw new FormatException("Unknown data type '" + name + "'");
            }
            return (byte)id;
        }

        public static bool IsNumeric(byte type)
        {
            return (type >= Int8 && type <= FixedReal) || type == Timer || type == WgTime;
        }

        public static string Minimum(byte type)
        {
            switch (type)
            {
                case Int8: return "-128";
                case Int16: return "-32768";
                case Int32: return "-2147483648";
                case Float: return float.MinValue.ToString("R", Inv);
                case FixedReal: return "-32768";
                default: return "0";
            }
        }

        public static string Maximum(byte type)
        {
            switch (type)
            {
                case Int8: return "127";
                case UInt8: return "255";
                case Int16: return "32767";
                case UInt16: return "65535";
                case Int32: return "2147483647";
                case Float: return float.MaxValue.ToString("R", Inv);
                case FixedReal: return (int.MaxValue / 65536.0).ToString("R", Inv);
                default: return "4294967295";
            }
        }

        public static string Default(byte type)
        {
            return type == String ? "" : type == Boolean ? "False" : "0";
        }

        /// <summary>The text the device keeps for a value (as it reads back from the wire).</summary>
        public static string Canonical(byte type, string text)
        {
            var bytes = new List<byte>();
            Put(bytes, type, text ?? Default(type));
            int position = 0;
            return Take(bytes.ToArray(), ref position, type);
        }

        public static void Put(List<byte> o, byte type, string text)
        {
            switch (type)
            {
                case Boolean:
                    o.Add(ParseBoolean(text) ? (byte)1 : (byte)0);
                    break;
                case Int8: o.Add((byte)sbyte.Parse(text, NumberStyles.Integer, Inv)); break;
                case UInt8: o.Add(byte.Parse(text, NumberStyles.Integer, Inv)); break;
                case Int16: PutUInt(o, (ushort)short.Parse(text, NumberStyles.Integer, Inv), 2); break;
                case UInt16: PutUInt(o, ushort.Parse(text, NumberStyles.Integer, Inv), 2); break;
                case Int32: PutUInt(o, (uint)int.Parse(text, NumberStyles.Integer, Inv), 4); break;
                case UInt32:
                case Timer:
                case WgTime:
                    PutUInt(o, uint.Parse(text, NumberStyles.Integer, Inv), 4);
                    break;
                case Float:
                    PutUInt(o, (uint)BitConverter.SingleToInt32Bits(float.Parse(text, NumberStyles.Float, Inv)), 4);
                    break;
                case FixedReal:
                    PutUInt(o, (uint)checked((int)Math.Round(double.Parse(text, NumberStyles.Float, Inv) * 65536.0)), 4);
                    break;
                case String:
                    o.AddRange(Encoding.ASCII.GetBytes(text));
                    o.Add(0);
                    break;
                default:
                    throw new NotSupportedException("Data type 0x" + type.ToString("X2"));
            }
        }

        public static string Take(byte[] d, ref int p, byte type)
        {
            switch (type)
            {
                case Boolean: return TakeUInt(d, ref p, 1) != 0 ? "True" : "False";
                case Int8: return ((sbyte)TakeUInt(d, ref p, 1)).ToString(Inv);
                case UInt8: return TakeUInt(d, ref p, 1).ToString(Inv);
                case Int16: return ((short)TakeUInt(d, ref p, 2)).ToString(Inv);
                case UInt16: return TakeUInt(d, ref p, 2).ToString(Inv);
                case Int32: return ((int)TakeUInt(d, ref p, 4)).ToString(Inv);
                case UInt32:
                case Timer:
                case WgTime:
                    return TakeUInt(d, ref p, 4).ToString(Inv);
                case Float: return BitConverter.Int32BitsToSingle((int)TakeUInt(d, ref p, 4)).ToString("R", Inv);
                case FixedReal: return ((int)TakeUInt(d, ref p, 4) / 65536.0).ToString("R", Inv);
                case String:
                    int end = Array.IndexOf(d, (byte)0, p);
                    if (end < 0)
                    {
                        throw new FormatException("String without its terminating zero");
                    }
                    string text = Encoding.ASCII.GetString(d, p, end - p);
                    p = end + 1;
                    return text;
                default:
                    throw new NotSupportedException("Data type 0x" + type.ToString("X2"));
            }
        }

        public static void PutUInt(List<byte> o, uint value, int byteCount)
        {
            for (int shift = (byteCount - 1) * 8; shift >= 0; shift -= 8)
            {
                o.Add((byte)(value >> shift));
            }
        }

        public static uint TakeUInt(byte[] d, ref int p, int byteCount)
        {
            if (p + byteCount > d.Length)
            {
                throw new FormatException("Message too short");
            }
            uint value = 0;
            for (int i = 0; i < byteCount; i++)
            {
                value = (value << 8) | d[p++];
            }
            return value;
        }

        public static void PutString(List<byte> o, string text)
        {
            Put(o, String, text);
        }

        private static bool ParseBoolean(string text)
        {
            switch (text.Trim().ToLowerInvariant())
            {
                case "true": case "1": return true;
                case "false": case "0": return false;
                default: throw new FormatException("Not a boolean: " + text);
            }
        }
    }
}
