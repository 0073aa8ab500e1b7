/*
 * Requests the device's product identifier. The reply is read as one ASCII string and exposed
 * through ProductIdentifier, which stays null until a reply has been read.
 */
using System.Text;
using Obtanix.Utility;

namespace Obtanix.Servlink.Request.Programming
{
    public sealed class GetProductIdentifier : Request
    {
        public GetProductIdentifier(FinishedDelegate finished)
            : base(finished)
        {
        }

        private string _identifier;

        protected override byte Identifier
        {
            get { return GetProductIdentifierId; }
        }

        public string ProductIdentifier
        {
            get { return _identifier; }
        }


        protected override void ReadReplyArguments(DataStream inStream)
        {
            _identifier = inStream.ReadString(Encoding.ASCII);
        }
    }
}
