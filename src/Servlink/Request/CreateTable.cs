/*
 * Request that sends an initial size as 16 bits and reads the new table's 32-bit handle from the
 * reply.
 */
using Obtanix.Utility;

namespace Obtanix.Servlink.Request
{
    internal sealed class CreateTable : Request
    {
        private readonly ushort _initialSize;
        private uint _handle;
        
        public CreateTable(int initialSize, FinishedDelegate finished) : base(finished)
        {
            // The cast keeps only the low 16 bits, so 70000 is sent as 4464.
            _initialSize = (ushort)initialSize;
        }

        protected override byte Identifier { get { return CreateTableId; } }

        public uint Handle { get { return _handle; } }

        protected override void ReadReplyArguments(DataStream inStream)
        {
            _handle = inStream.ReadUInt32();
        }

        protected override void WriteRequestArguments(DataStream outStream)
        {
            outStream.WriteUInt16(_initialSize);
        }
    }
}
