/*
 * Request with no arguments whose reply is a single ASCII string, exposed unchanged as
 * ControlIdentifier, which stays null until a reply is read.
 */
using System.Text;
using Obtanix.Sid;
using Obtanix.Utility;

namespace Obtanix.Servlink.Request
{
    public sealed class GetControlIdentifier : Request
    {
        private string _identifier;

        public GetControlIdentifier(FinishedDelegate finished) : base(finished)
        {
        }

        protected override byte Identifier { get { return GetControlIdentifierId; } }

        public string ControlIdentifier
        {
            get
            {
                return _identifier;
            }
        }

        protected override void ReadReplyArguments(DataStream inStream)
        {
            _identifier = inStream.ReadString(Encoding.ASCII);
        }
    }
}
