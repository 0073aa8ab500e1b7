/*
 * Holds the seed a device supplies for programming login and the key the user enters, and builds a
 * ProgrammingSeedKeySecurityLoginOperation carrying that key on each request. The seed is also
 * exposed as the decimal string of its four bytes read as a big-endian unsigned integer.
 */
using System;
using Obtanix.DataAccess;
using Obtanix.DataAccess.Security;

namespace Obtanix.Servlink
{
    public class ProgrammingSecurityLoginOperationFactory : IProgrammingSecurityLoginOperationFactory
    {
        readonly Session _session;

        public ProgrammingSecurityLoginOperationFactory (ISession session, byte [] seed)
        {
            _session = (Session) session;
            SetSeedString (seed);
            Key = string.Empty;
            Seed = seed;
        }

        public ISession Session
        {
            get { return _session; }
        }

        public ISecurityLoginOperation SecurityLoginOperation
        {
            // A new operation is built on every read, using the Key as it stands at that moment.
            get { return new ProgrammingSeedKeySecurityLoginOperation (_session, Key); }
        }

        public byte [] Seed { get; private set; }
        public string Key { get; set; }
        public string SeedString { get; private set; }

        void SetSeedString (byte [] seed)
        {
            // A null seed gives an empty SeedString, and any non-null seed must be exactly four
            // bytes or the constructor throws.
            if (seed == null)
                SeedString = string.Empty;

            if (seed != null)
            {
                if (seed.Length != 4)
                    throw new ArgumentException ("The seed must be four-bytes in length");

                var copy = new byte [4];
                Array.Copy (seed, copy, copy.Length);
                
                // Reversing a copy on little-endian hosts makes ToUInt32 read the bytes
                // big-endian; e.g. bytes 00 00 01 02 give "258", while the Seed array itself is
                // kept as given.
                if (BitConverter.IsLittleEndian)
                    Array.Reverse (copy, 0, seed.Length);

                SeedString = BitConverter.ToUInt32 (copy, 0).ToString ();
            }
        }
    }
}
