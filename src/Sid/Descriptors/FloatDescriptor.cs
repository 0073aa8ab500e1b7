/*
 * Converts IEEE-754 single values to and from their Int32 wire form by reinterpreting the bits,
 * with no numeric conversion; the factory returns an instance only for the Float type id.
 */
using System;
using System.Globalization;
using Obtanix.Utility;

namespace Obtanix.Sid.Descriptors
{
    /// <summary>
    /// IEEE-754 single; text is the invariant round-trip number.
    /// </summary>
    public class FloatDescriptor : BasicDataTypeDescriptor, INumericDescriptor
    {
        public FloatDescriptor()
            : base(ServlinkDataTypeIds.Float, 4)
        {
        }

        public static IDataTypeDescriptor BuildDescriptor(byte typeId)
        {
            return typeId == ServlinkDataTypeIds.Float ? new FloatDescriptor() : null;
        }

        public override TextValue ReadValueFromStream(DataStream inStream)
        {
            float value = BitConverter.Int32BitsToSingle(inStream.ReadInt32());
            return new TextValue(value.ToString("R", CultureInfo.InvariantCulture));
        }

        public override void WriteValueToStream(TextValue value, DataStream outStream)
        {
            // The double parsed from text is narrowed to float first, so extra precision is lost
            // and an out-of-range value becomes infinity instead of throwing.
            outStream.WriteInt32(BitConverter.SingleToInt32Bits((float)value.AsDouble()));
        }
    }
}
