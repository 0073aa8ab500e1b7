namespace Obtanix.Servlink.Request
{
    /// <summary>
    /// Request used to store parameters in non-volatile memory.
    /// To ensure compatibility with all versions of the Servlink protocol this class can store non-volatile groups, but
    /// will only use this feature if the device supports this (starting from Servlink protocol version 2.1). If the 
    /// device doesn't support groups this class will store all parameters in all non-volatile groups. 
    /// </summary>
    internal sealed class SaveValues : Request
    {
        /// <summary>
        /// Request used to store parameters in non-volatile memory.
        /// To ensure compatibility with all versions of the Servlink protocol this class can store non-volatile groups, but
        /// will only use this feature if the device supports this (starting from Servlink protocol version 2.1). If the 
        /// device doesn't support groups this class will store all parameters in all non-volatile groups.
        /// </summary>
        /// <param name="finished">Method to call when request is complete.</param>
        public SaveValues(FinishedDelegate finished)
            : base(finished)
        {
        }


        /// <summary>
        /// Only the identifier is overridden. No request arguments are written here, so whatever
        /// the base Request sends for an identifier alone is the whole request on the wire.
        /// </summary>
        protected override byte Identifier
        {
            get { return SaveValuesId; }
        }
    }
}
