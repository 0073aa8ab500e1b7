/*
 * Converts 16.16 fixed-point values between their Int32 wire form and invariant decimal text:
 * reads divide by 65536, writes multiply, round and range-check; the factory returns an instance
 * only for the FixedReal type id.
 */
using System;
using System.Globalization;
using Obtanix.Utility;

namespace Obtanix.Sid.Descriptors
{
    /// <summary>
    /// A 16.16 fixed-point number sent as Int32 = value * 65536; text is the invariant decimal number.
    /// </summary>
    public class FixedRealDescriptor : BasicDataTypeDescriptor, INumericDescriptor
    {
        private const double Scale = 65536.0;

        public FixedRealDescriptor()
            : base(ServlinkDataTypeIds.FixedReal, 4)
        {
        }

        public static IDataTypeDescriptor BuildDescriptor(byte typeId)
        {
            return typeId == ServlinkDataTypeIds.FixedReal ? new FixedRealDescriptor() : null;
        }

        public override TextValue ReadValueFromStream(DataStream inStream)
        {
            double value = inStream.ReadInt32() / Scale;
            return new TextValue(value.ToString("R", CultureInfo.InvariantCulture));
        }

        public override void WriteValueToStream(TextValue value, DataStream outStream)
        {
            // Example: 1.5 times 65536 gives 98304; Math.Round rounds halves to even, and a result
            // beyond the Int32 range throws OverflowException from the checked cast.
            outStream.WriteInt32(checked((int)Math.Round(value.AsDouble() * Scale)));
        }
    }
}
