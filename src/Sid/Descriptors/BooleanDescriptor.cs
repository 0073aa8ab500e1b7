/*
 * Handles the one-byte boolean type. BuildDescriptor returns a descriptor only for the Boolean
 * type id and returns null for any other id.
 */
using Obtanix.Utility;

namespace Obtanix.Sid.Descriptors
{
    /// <summary>
    /// One byte 0/1; text "True"/"False" (writes also take "true", "1", "0").
    /// </summary>
    public class BooleanDescriptor : BasicDataTypeDescriptor
    {
        public BooleanDescriptor()
            : base(ServlinkDataTypeIds.Boolean, 1)
        {
        }

        public static IDataTypeDescriptor BuildDescriptor(byte typeId)
        {
            return typeId == ServlinkDataTypeIds.Boolean ? new BooleanDescriptor() : null;
        }

        public override TextValue ReadValueFromStream(DataStream inStream)
        {
            // Any nonzero byte reads as "True". For example, 0x02 gives "True", and only 0x00
            // gives "False".
            return new TextValue(inStream.ReadUInt8() != 0 ? "True" : "False");
        }

        public override void WriteValueToStream(TextValue value, DataStream outStream)
        {
            // Always writes exactly 1 or 0, whichever nonzero byte was read.
            outStream.WriteUInt8((byte)(value.AsBoolean() ? 1 : 0));
        }
    }
}
