/*
 * Reads and writes a point in time as four bytes of unsigned seconds, exchanging it as decimal
 * text with no date formatting.
 */
using System.Globalization;
using Obtanix.Utility;

namespace Obtanix.Sid.Descriptors
{
    /// <summary>
    /// A point in time: UInt32 seconds since 1970-01-01 UTC; text is the decimal number of seconds.
    /// </summary>
    public class WgTimeDescriptor : BasicDataTypeDescriptor, INumericDescriptor
    {
        public WgTimeDescriptor()
            : base(ServlinkDataTypeIds.WgTime, 4)
        {
        }

        public static IDataTypeDescriptor BuildDescriptor(byte typeId)
        {
            return typeId == ServlinkDataTypeIds.WgTime ? new WgTimeDescriptor() : null;
        }

        public override TextValue ReadValueFromStream(DataStream inStream)
        {
            return new TextValue(inStream.ReadUInt32().ToString(CultureInfo.InvariantCulture));
        }

        public override void WriteValueToStream(TextValue value, DataStream outStream)
        {
            // The checked cast rejects a negative count, or one above 4294967295, with an
            // OverflowException rather than writing wrapped bits.
            outStream.WriteUInt32(checked((uint)value.AsLong()));
        }
    }
}
