namespace Obtanix.Sid.Descriptors
{
    /// <summary>
    /// Access to a parameter. Bits: 0x01 read, 0x02 write, 0x04 hidden (not shown to users).
    /// </summary>
    public enum AccessType
    {
        ReadOnly = 0x01,
        ReadWrite = 0x03,
        HiddenReadOnly = 0x05,
        HiddenReadWrite = 0x07
    }

    public static class AccessTypeFunctions
    {
        private const int WriteBit = 0x02;
        private const int HiddenBit = 0x04;

        /// <summary>
        /// The same access, hidden from users.
        /// </summary>
        public static AccessType Hidden(AccessType access)
        {
            return (AccessType)((int)access | HiddenBit);
        }

        public static bool IsWritable(AccessType access)
        {
            return ((int)access & WriteBit) != 0;
        }
    }
}
