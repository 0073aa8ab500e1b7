/*
 * Maps Servlink's six integer type ids to descriptors of 8, 16 or 32 bits, signed or unsigned.
 * Each descriptor reads a value's bytes into decimal text and writes decimal text back after
 * checking that it fits the type's range. The constructor derives the type id and the byte count
 * from the size and the sign. The range properties use the same two fields, so reading, writing
 * and the range check all agree on one size.
 */
using System;
using System.Globalization;
using Obtanix.Utility;

namespace Obtanix.Sid.Descriptors
{
    /// <summary>
    /// A signed or unsigned integer of 8, 16 or 32 bits; text is the decimal number.
    /// </summary>
    public class IntegerDescriptor : BasicDataTypeDescriptor, INumericDescriptor
    {
        private readonly int _bits;
        private readonly bool _isSigned;

        public IntegerDescriptor(int bits, bool isSigned)
            : base(TypeIdOf(bits, isSigned), bits / 8)
        {
            _bits = bits;
            _isSigned = isSigned;
        }

        /// <summary>
        /// Gives null for any other id, so a caller that tries several builders in turn can move on
        /// to the next one.
        /// </summary>
        public static IDataTypeDescriptor BuildDescriptor(byte typeId)
        {
            switch (typeId)
            {
                case ServlinkDataTypeIds.Int8: return new IntegerDescriptor(8, true);
                case ServlinkDataTypeIds.UInt8: return new IntegerDescriptor(8, false);
                case ServlinkDataTypeIds.Int16: return new IntegerDescriptor(16, true);
                case ServlinkDataTypeIds.UInt16: return new IntegerDescriptor(16, false);
                case ServlinkDataTypeIds.Int32: return new IntegerDescriptor(32, true);
                case ServlinkDataTypeIds.UInt32: return new IntegerDescriptor(32, false);
                default: return null;
            }
        }

        public long MinimumValue
        {
            // Example: 8 signed bits give -(1 << 7) = -128; every unsigned type starts at 0.
            get { return _isSigned ? -(1L << (_bits - 1)) : 0; }
        }

        public long MaximumValue
        {
            // Computed in long, so 32 unsigned bits give 4294967295 without overflow; 16 signed
            // bits give 32767.
            get { return _isSigned ? (1L << (_bits - 1)) - 1 : (1L << _bits) - 1; }
        }

        public override TextValue ReadValueFromStream(DataStream inStream)
        {
            long value;
            switch (_bits)
            {
                // The cast to sbyte reads the byte as two's complement, so 0xFF becomes -1 when
                // signed and 255 when not.
                case 8: value = _isSigned ? (long)(sbyte)inStream.ReadUInt8() : inStream.ReadUInt8(); break;
                case 16: value = _isSigned ? (long)(short)inStream.ReadUInt16() : inStream.ReadUInt16(); break;
                // The default branch is the 32-bit case, the only other size the constructor
                // accepts.
                default: value = _isSigned ? (long)inStream.ReadInt32() : inStream.ReadUInt32(); break;
            }
            return new TextValue(value.ToString(CultureInfo.InvariantCulture));
        }

        public override void WriteValueToStream(TextValue value, DataStream outStream)
        {
            long number = value.AsLong();
            if (number < MinimumValue || number > MaximumValue)
            {
                throw new OverflowException(value + " is out of the range of a " + _bits + " bit integer.");
            }
            switch (_bits)
            {
                // The range check above has passed, so the unchecked cast only keeps the low bits:
                // -1 as a 16-bit value goes out as 0xFFFF.
                case 8: outStream.WriteUInt8(unchecked((byte)number)); break;
                case 16: outStream.WriteUInt16(unchecked((ushort)number)); break;
                default: outStream.WriteUInt32(unchecked((uint)number)); break;
            }
        }

        /// <summary>
        /// Runs inside the base constructor call, so a size other than 8, 16 or 32 fails
        /// construction before any field is set.
        /// </summary>
        private static byte TypeIdOf(int bits, bool isSigned)
        {
            switch (bits)
            {
                case 8: return isSigned ? ServlinkDataTypeIds.Int8 : ServlinkDataTypeIds.UInt8;
                case 16: return isSigned ? ServlinkDataTypeIds.Int16 : ServlinkDataTypeIds.UInt16;
                case 32: return isSigned ? ServlinkDataTypeIds.Int32 : ServlinkDataTypeIds.UInt32;
                default: throw new ArgumentException("Integer size must be 8, 16 or 32 bits.", "bits");
            }
        }
    }
}
