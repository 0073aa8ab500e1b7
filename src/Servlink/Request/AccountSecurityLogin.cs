/*
 * Request that logs in by account. After the identifier byte it writes the account name and then
 * the password as ASCII strings, and on a successful reply it reads one byte as the granted Level.
 */
using System.Text;
using Obtanix.DataAccess.Security;
using Obtanix.Utility;

namespace Obtanix.Servlink.Request
{
    public sealed class AccountSecurityLogin : Request
    {
        public AccountSecurityLogin (AccountBasedSecurityCredentials credentials,
                                     FinishedDelegate finished) : base (finished)
        {
            Credentials = credentials;
        }

        public AccountBasedSecurityCredentials Credentials { get; private set; }

        /// <summary>
        /// Stays 0 unless a successful reply is read, since the base class reads reply arguments
        /// only when the result code is success.
        /// </summary>
        public int Level { get; private set; }

        protected override byte Identifier
        {
            get { return AccountSecurityLoginId; }
        }

        protected override void WriteRequestArguments (DataStream outStream)
        {
            outStream.WriteString (Credentials.Name, Encoding.ASCII);
            outStream.WriteString (Credentials.Password, Encoding.ASCII);
        }

        protected override void ReadReplyArguments (DataStream instream)
        {
            Level = instream.ReadUInt8 ();
        }
    }
}
