using Obtanix.DataAccess.Security;
using Obtanix.Utility;

namespace Obtanix.Servlink.Request
{
    /// <summary>
    /// Set security level with login credentials.
    /// To receive a security seed, specify a security level of "255" in the credentials.
    /// </summary>
    public sealed class SetSecurityLevel : Request
    {
        /// <summary>
        /// Set security level with login credentials.
        /// To receive a security seed, specify a security level of "255" in the credentials.
        /// </summary>
        /// <param name="credentials">Login credentials</param>
        /// <param name="finished">Delegate to call when request is complete.</param>
        public SetSecurityLevel(SecurityCredentials credentials, FinishedDelegate finished)
            : base(finished)
        {
            _credentials = credentials;
        }

        /// <summary>
        /// Creates a request that can be used to receive a security seed from the device. 
        /// </summary>
        /// <param name="finished">Delegate to call when request is complete.</param>
        /// <returns>A request prepared for retrieving security seed.</returns>
        public static SetSecurityLevel CreateRequestForSecuritySeed(FinishedDelegate finished)
        {
            // Level 0xFF with an empty second credential asks the device for a seed instead of
            // logging in.
            return new SetSecurityLevel(new SecurityCredentials(SeedRequestLevel, string.Empty), finished);
        }

        /// <summary>
        /// Login credentials passed to the constructor.
        /// </summary>
        public SecurityCredentials Credentials
        {
            get { return _credentials; }
        }

        /// <summary>
        /// Security seed received after replay. 
        /// </summary>
        public byte[] Seed
        {
            get { return _seed; }
        }


        protected override byte Identifier
        {
            get { return SetSecurityLevelId; }
        }

        protected override void WriteRequestArguments(DataStream outStream)
        {
            // The level is cast to a byte, so a level above 255 keeps only its low eight bits. The
            // authorization code follows as four bytes.
            outStream.WriteUInt8((byte)_credentials.Level);
            outStream.WriteInt32(_credentials.AuthorizationCode);
        }

        protected override bool ReplyArgumentsExpected(int resultCode)
        {
            // Reply arguments are read only for the lockout result code. Every other result leaves
            // Seed unset.
            return (resultCode == SecurityLockoutResult);
        }

        protected override void ReadReplyArguments(DataStream instream)
        {
            // The seed is filled only when bytes remain after the result. Otherwise Seed stays
            // null, so callers must check for null.
            if (instream.Length > instream.Position)
            {
                // The seed is always four bytes, read one at a time in reply order.
                _seed = new byte[4];
                for (var i = 0; i < _seed.Length; ++i)
                {
                    _seed[i] = instream.ReadUInt8();
                }
            }
        }

        private const int SeedRequestLevel = 0xFF;
        private readonly SecurityCredentials _credentials;
        private byte[] _seed;
    }
}
