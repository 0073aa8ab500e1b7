using Obtanix.Utility;

namespace Obtanix.Servlink.Request
{
    /// <summary>
    /// GetRunStatus will allow the device to respond that
	/// it is currently running.  This is determined by its
    /// state.
    /// </summary>
    public sealed class GetRunStatus : Request
    {
        private bool _isRunning;

        public GetRunStatus(FinishedDelegate finished) : base(finished)
        {
        }

        /// <summary>
        /// False until a reply has been read.
        /// </summary>
        public bool IsRunning
        {
            get { return _isRunning; }
        }

        protected override byte Identifier
        {
            get { return GetRunStatusId; }
        }

        protected override void ReadReplyArguments(DataStream inStream)
        {
            // Only a state byte of zero counts as running; every other value leaves IsRunning
            // false.
            int state = inStream.ReadUInt8();
            _isRunning = (state == 0);
        }
    }
}
