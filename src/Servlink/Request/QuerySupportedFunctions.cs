/*
 * Request whose reply is read as a list of supported function bytes.
 */
using System.Collections.Generic;
using Obtanix.Utility;

namespace Obtanix.Servlink.Request
{
    public sealed class QuerySupportedFunctions : Request 
    {
        private byte[] _supportedFunctions;

        public QuerySupportedFunctions(FinishedDelegate finished) : base(finished) { }

        protected override byte Identifier
        {
            get { return QuerySupportedFunctionsId; }
        }

        public byte[] SupportedFunctions
        {
            get { return _supportedFunctions; }
        }

        protected override void ReadReplyArguments(DataStream inStream)
        {
            List<byte> supported = new List<byte>();
            // Every remaining reply byte is collected, so an empty reply gives an empty array;
            // before a reply is read SupportedFunctions is null.
            while (inStream.Position < inStream.Length)
            {
                supported.Add(inStream.ReadUInt8());
            }

            _supportedFunctions = supported.ToArray();
        }
    }
}
