/*
 * Request that adds a parameter to a device table, sending the table handle and then the parameter
 * handle as 32-bit values. The reply's single 32-bit value becomes Index.
 */
using System;
using Obtanix.Utility;

namespace Obtanix.Servlink.Request
{
    internal sealed class AddTableValue : Request
    {
        private readonly uint _tableHandle;
        private readonly uint _parameterHandle;
        private uint _index;
        
        public AddTableValue(uint tableHandle, uint parameterHandle, FinishedDelegate finished) : base(finished)
        {
            _tableHandle = tableHandle;
            _parameterHandle = parameterHandle;
        }

        protected override byte Identifier { get { return AddTableValueId; } }

        /// <summary>
        /// Index stays 0 until a reply has been read.
        /// </summary>
        public uint Index { get { return _index; } }

        protected override void ReadReplyArguments(DataStream inStream)
        {
            _index = inStream.ReadUInt32();
        }

        protected override void WriteRequestArguments(DataStream outStream)
        {
            outStream.WriteUInt32(_tableHandle);
            outStream.WriteUInt32(_parameterHandle);
        }
    }
}
