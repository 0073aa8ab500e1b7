/*
 * Request with no arguments whose reply gives the symbol table size.
 */
using Obtanix.Utility;

namespace Obtanix.Servlink.Request
{
    public sealed class GetSymbolTableSize : Request
    {
        private uint _size;

        public GetSymbolTableSize(FinishedDelegate finished) : base(finished)
        {
        }

        protected override byte Identifier { get { return GetSymbolTableSizeId; } }

        public uint Size
        {
            get
            {
                return _size;
            }
        }
        protected override void ReadReplyArguments(DataStream inStream)
        {
            // The size arrives as 16 bits and is widened to uint, so it never exceeds 65535.
            _size = inStream.ReadUInt16();
        }
    }
}
