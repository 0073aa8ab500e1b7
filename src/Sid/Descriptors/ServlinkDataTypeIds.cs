using System;

namespace Obtanix.Sid.Descriptors
{
    /// <summary>
    /// The one table of Servlink data type ids (symbol table entries, WriteValue's type byte, SID "type" attribute).
    /// </summary>
    public static class ServlinkDataTypeIds
    {
        public const byte Boolean = 0x01;
        public const byte Int8 = 0x02;
        public const byte UInt8 = 0x03;
        public const byte Int16 = 0x04;
        public const byte UInt16 = 0x05;
        public const byte Int32 = 0x06;
        public const byte UInt32 = 0x07;
        public const byte Float = 0x08;
        public const byte FixedReal = 0x09;
        public const byte String = 0x0A;
        public const byte Timer = 0x0B;
        public const byte WgTime = 0x0C;
        public const byte Structure = 0x10;

        private static readonly string[] Names =
            { "bool", "int8", "uint8", "int16", "uint16", "int32", "uint32", "float", "fixed", "string", "timer", "wgtime" };

        /// <summary>
        /// The id of a SID type attribute, a name of the table ("float", "uint8", ...); 0 for an unknown name.
        /// </summary>
        public static byte Parse(string type)
        {
            return (byte)(Boolean + Array.IndexOf(Names, type.Trim().ToLowerInvariant()));
        }

        /// <summary>
        /// A descriptor for a single-value type id (a string gets maximumLength), or null for an unknown id.
        /// </summary>
        public static IDataTypeDescriptor CreateDescriptor(byte typeId, int maximumLength)
        {
            if (typeId == String)
            {
                return new StringDescriptor(maximumLength);
            }
            DescriptorBuilderDelegate[] builders =
            {
                FloatDescriptor.BuildDescriptor, IntegerDescriptor.BuildDescriptor, BooleanDescriptor.BuildDescriptor,
                FixedRealDescriptor.BuildDescriptor, TimerDescriptor.BuildDescriptor, WgTimeDescriptor.BuildDescriptor
            };
            foreach (var builder in builders)
            {
                IDataTypeDescriptor descriptor = builder(typeId);
                if (descriptor != null)
                {
                    return descriptor;
                }
            }
            return null;
        }
    }
}
