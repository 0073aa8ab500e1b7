/*
 * Request with no arguments whose reply is an ASCII string, exposed as an ApplicationIdentifier.
 */
using System.Text;
using Obtanix.Sid;
using Obtanix.Utility;

namespace Obtanix.Servlink.Request
{
    public sealed class GetApplicationIdentifier : Request
    {
        private ApplicationIdentifier _identifier;

        public GetApplicationIdentifier(FinishedDelegate finished) : base(finished)
        {
        }

        protected override byte Identifier { get { return GetApplicationIdentifierId; } }

        public ApplicationIdentifier ApplicationIdentifier
        {
            get
            {
                return _identifier;
            }
        }

        protected override void ReadReplyArguments(DataStream inStream)
        {
            // The ".sid" extension is always supplied along with the received text.
            _identifier = new ApplicationIdentifier(inStream.ReadString(Encoding.ASCII), ".sid");
        }
    }
}
