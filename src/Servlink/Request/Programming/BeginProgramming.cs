using Obtanix.Utility;

namespace Obtanix.Servlink.Request.Programming
{
    /// <summary>
    /// Notifies a Servlink ECU that programming will begin, and flash memory will be erased within the given range.
    /// </summary>
    public sealed class BeginProgramming : Request
    {
        /// <summary>
        /// Notifies a Servlink ECU that programming will begin, and flash memory will be erased within the given range.
        /// </summary>
        /// <param name="startAddr">The first address to be erased.</param>
        /// <param name="endAddr">The last address to be erased.</param>
        /// <param name="finished">Delegate that will be called after the reply is received.</param>
        public BeginProgramming(uint startAddr, uint endAddr, FinishedDelegate finished)
            : base(finished)
        {
            _startAddr = startAddr;
            _endAddr = endAddr;
        }

        /// <summary>
        /// Per the constructor documentation, both the first and the last address are erased.
        /// </summary>
        private readonly uint _startAddr;
        private readonly uint _endAddr;

        protected override byte Identifier
        {
            get { return BeginProgrammingModeId; }
        }

        protected override void WriteRequestArguments(DataStream outStream)
        {
            // The start address is sent first, then the end address, each as 4 bytes: 8 argument
            // bytes in all. No reply arguments are parsed.
            outStream.WriteUInt32(_startAddr);
            outStream.WriteUInt32(_endAddr);
        }
    }
}
