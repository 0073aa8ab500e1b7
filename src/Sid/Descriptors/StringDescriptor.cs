using System.Text;
using Obtanix.Utility;

namespace Obtanix.Sid.Descriptors
{
    /// <summary>
    /// ASCII text ending in a zero byte, at most MaximumLength characters.
    /// </summary>
    public class StringDescriptor : BasicDataTypeDescriptor
    {
        /// <summary>
        /// Maximum length of a string whose SID says none (and of symbol table strings).
        /// </summary>
        public const int DefaultMaximumLength = 255;

        private readonly int _maximumLength;

        public StringDescriptor(int maximumLength)
            : base(ServlinkDataTypeIds.String, maximumLength + 1)
        {
            _maximumLength = maximumLength;
        }

        public static IDataTypeDescriptor BuildDescriptor(byte typeId)
        {
            return typeId == ServlinkDataTypeIds.String ? new StringDescriptor(DefaultMaximumLength) : null;
        }

        public int MaximumLength
        {
            get { return _maximumLength; }
        }

        public override TextValue ReadValueFromStream(DataStream inStream)
        {
            return new TextValue(inStream.ReadString(Encoding.ASCII));
        }

        public override void WriteValueToStream(TextValue value, DataStream outStream)
        {
            outStream.WriteString(value.Text, Encoding.ASCII);
        }
    }
}
