/*
 * Reads and writes a duration as four bytes of unsigned milliseconds, exchanging it as decimal
 * text.
 */
using System.Globalization;
using Obtanix.Utility;

namespace Obtanix.Sid.Descriptors
{
    /// <summary>
    /// A duration: UInt32 milliseconds; text is the decimal number of milliseconds.
    /// </summary>
    public class TimerDescriptor : BasicDataTypeDescriptor, INumericDescriptor
    {
        public TimerDescriptor()
            : base(ServlinkDataTypeIds.Timer, 4)
        {
        }

        public static IDataTypeDescriptor BuildDescriptor(byte typeId)
        {
            return typeId == ServlinkDataTypeIds.Timer ? new TimerDescriptor() : null;
        }

        public override TextValue ReadValueFromStream(DataStream inStream)
        {
            return new TextValue(inStream.ReadUInt32().ToString(CultureInfo.InvariantCulture));
        }

        public override void WriteValueToStream(TextValue value, DataStream outStream)
        {
            // The checked cast throws an OverflowException for a number below 0 or above
            // 4294967295, instead of writing wrapped bits.
            outStream.WriteUInt32(checked((uint)value.AsLong()));
        }
    }
}
