namespace Obtanix.Servlink.Request.Programming
{
    /// <summary>
    /// Request sent to invoke reboot / reset of hardware. The underlying connection is discarded after the request is
    /// sent. This means that the ECU will not be able to send a reply. 
    /// </summary>
    public sealed class Shutdown : Request
    {
        /// <summary>
        /// Request sent to invoke reboot / reset of hardware. The underlying connection is discarded after the request is
        /// sent. This means that the ECU will not be able to send a reply. 
        /// </summary>
        /// <param name="finished">Delegate that will be called after the reply is received.</param>
        public Shutdown(FinishedDelegate finished)
            : base(finished)
        {
        }

        /// <summary>
        /// Returns the same value as the static FunctionIdentifier, so callers can recognise the
        /// shutdown function without building a request. No request arguments are written.
        /// </summary>
        protected override byte Identifier
        {
            get { return FunctionIdentifier; }
        }

        /// <summary>
        /// Servlink function identifier used to invoke the shutdown request in the ECU.
        /// </summary>
        public static byte FunctionIdentifier
        {
            get { return ShutdownId; }
        }
    }
}
