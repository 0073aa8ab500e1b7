namespace Obtanix.Servlink.Request.Programming
{
    /// <summary>
    /// Notifies a Servlink ECU that programming has ended. 
    /// </summary>
    public sealed class EndProgramming : Request
    {
        /// <summary>
        /// Notifies a Servlink ECU that programming has ended. 
        /// </summary>
        /// <param name="finished">Delegate that will be called after the reply is received.</param>
        public EndProgramming(FinishedDelegate finished)
            : base(finished)
        {
        }

        /// <summary>
        /// Carries no request arguments and parses no reply arguments; only the function identifier
        /// is sent.
        /// </summary>
        protected override byte Identifier
        {
            get { return EndProgrammingModeId; }
        }
    }
}
