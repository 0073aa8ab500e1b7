/*
 * Request that sends one 32-bit table handle under DestroyTableId and reads nothing from the
 * reply.
 */
using Obtanix.Utility;

namespace Obtanix.Servlink.Request
{
    internal sealed class DestroyTable : Request
    {
        private readonly uint _handle;

        public DestroyTable(uint handle, FinishedDelegate finished) : base(finished)
        {
            _handle = handle;
        }

        protected override byte Identifier { get { return DestroyTableId; } }

        protected override void WriteRequestArguments(DataStream outStream)
        {
            outStream.WriteUInt32(_handle);
        }
    }
}
