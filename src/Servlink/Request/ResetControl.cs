namespace Obtanix.Servlink.Request
{
    /// <summary>
    /// Request used to reset (restart) an ECU. 
    /// </summary>
    public sealed class ResetControl : Request
    {
        /// <summary>
        /// Request used to reset (restart) an ECU. 
        /// </summary>
        /// <param name="finished">Method to call when request is complete.</param>
        public ResetControl(FinishedDelegate finished)
            : base(finished)
        {
        }


        /// <summary>
        /// Sends only the function identifier. No request arguments are written and no reply
        /// arguments are parsed.
        /// </summary>
        protected override byte Identifier
        {
            get { return ResetControlId; }
        }
    }
}
