/*
 * Request that sends one 32-bit table handle under GetTableId and reads no reply arguments.
 */
using Obtanix.Utility;

namespace Obtanix.Servlink.Request
{
    internal sealed class GetTable : Request
    {
        private readonly uint _handle;

        public GetTable(uint handle, FinishedDelegate finished) : base(finished)
        {
            _handle = handle;
        }

        protected override byte Identifier { get { return GetTableId; } }

        protected override void WriteRequestArguments(DataStream outStream)
        {
            outStream.WriteUInt32(_handle);
        }
    }
}
