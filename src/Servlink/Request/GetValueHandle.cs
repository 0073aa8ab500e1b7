/*
 * Looks up a value by name. The request carries the ASCII name, and the reply gives a 32-bit
 * handle, an access byte and a data type byte.
 */
using System.Text;
using Obtanix.Sid;
using Obtanix.Utility;

namespace Obtanix.Servlink.Request
{
    public sealed class GetValueHandle : Request
    {
        private readonly string _name;
        private uint _handle;
        private byte _access;
        private byte _dataType;

        public GetValueHandle(string name, FinishedDelegate finished) : base(finished)
        {
            _name = name;
        }

        protected override byte Identifier { get { return GetValueHandleId; } }

        public uint ValueHandle
        {
            get
            {
                return _handle;
            }
        }
        public byte Access
        {
            get
            {
                return _access;
            }
        }
        public byte DataType
        {
            get
            {
                return _dataType;
            }
        }
        /// <summary>
        /// These fields come in the same order as the handle, access and type fields of a symbol
        /// table entry, but here the bytes are kept raw rather than decoded.
        /// </summary>
        protected override void ReadReplyArguments(DataStream inStream)
        {
            _handle = inStream.ReadUInt32();
            _access = inStream.ReadUInt8();
            _dataType = inStream.ReadUInt8();
        }
        protected override void WriteRequestArguments(DataStream outStream)
        {
            outStream.WriteString(_name, Encoding.ASCII);
        }
    }
}
