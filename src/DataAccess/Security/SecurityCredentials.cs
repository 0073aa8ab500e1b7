using System;
using System.Globalization;
using System.Text;

namespace Obtanix.DataAccess.Security
{
    /// <summary>
    /// A security level with its password (or its key).
    /// </summary>
    [Serializable]
    public class SecurityCredentials
    {
        private readonly int _level;
        private readonly string _password;
        private readonly int _authorizationCode;

        public SecurityCredentials(int level, string password)
        {
            _level = level;
            _password = password ?? String.Empty;
            _authorizationCode = ToAuthorizationCode(_password);
        }

        public SecurityCredentials(int level, int key)
        {
            _level = level;
            _password = key.ToString(CultureInfo.InvariantCulture);
            _authorizationCode = key;
        }

        public int Level
        {
            get { return _level; }
        }

        public string Password
        {
            get { return _password; }
        }

        /// <summary>
        /// The number sent to the device: the password as a decimal number, or else the 32-bit FNV-1a hash of its ASCII bytes.
        /// </summary>
        public int AuthorizationCode
        {
            get { return _authorizationCode; }
        }

        private static int ToAuthorizationCode(string password)
        {
            uint number;
            if (UInt32.TryParse(password, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
            {
                return unchecked((int)number);
            }

            uint hash = 2166136261u;
            foreach (byte b in Encoding.ASCII.GetBytes(password))
            {
                hash = unchecked((hash ^ b) * 16777619u);
            }
            return unchecked((int)hash);
        }
    }

    /// <summary>
    /// An account name and password; the device answers the account's level.
    /// </summary>
    [Serializable]
    public class AccountBasedSecurityCredentials
    {
        public AccountBasedSecurityCredentials(string name, string password)
        {
            Name = name;
            Password = password;
        }

        public string Name { get; private set; }
        public string Password { get; private set; }
    }

    /// <summary>
    /// The key of stored credentials: a device and the SID specification it runs.
    /// </summary>
    [Serializable]
    public sealed class DeviceIdAndSidSpecification
    {
        public DeviceIdAndSidSpecification(string deviceId, string sidSpecification)
        {
            DeviceId = deviceId;
            SidSpecification = sidSpecification;
        }

        public string DeviceId { get; private set; }
        public string SidSpecification { get; private set; }

        public override bool Equals(object obj)
        {
            var other = obj as DeviceIdAndSidSpecification;
            return other != null && other.DeviceId == DeviceId && other.SidSpecification == SidSpecification;
        }

        public override int GetHashCode()
        {
            return (DeviceId ?? String.Empty).GetHashCode() ^ (SidSpecification ?? String.Empty).GetHashCode();
        }
    }
}
