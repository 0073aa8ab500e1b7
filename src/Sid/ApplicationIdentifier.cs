using System;

namespace Obtanix.Sid
{
    /// <summary>
    /// Identifies a device application and so its SID file: name (as the device reports it) and file extension.
    /// ToString() is the SID file name, e.g. "DEMOAPP-1.sid". Compared without regard to case.
    /// </summary>
    public sealed class ApplicationIdentifier
    {
        private readonly string _name;
        private readonly string _extension;

        public ApplicationIdentifier()
            : this(String.Empty, String.Empty)
        {
        }

        public ApplicationIdentifier(string name, string extension)
        {
            _name = name ?? String.Empty;
            _extension = extension ?? String.Empty;
        }

        /// <summary>
        /// The identifier a SID file stands for, from its file name without extension and its extension.
        /// </summary>
        public static ApplicationIdentifier CreateFromSidFile(string fileNameWithoutExtension, string extension)
        {
            return new ApplicationIdentifier(fileNameWithoutExtension, extension);
        }

        public string Name
        {
            get { return _name; }
        }

        public override bool Equals(object obj)
        {
            var other = obj as ApplicationIdentifier;
            return other != null
                && String.Equals(_name, other._name, StringComparison.OrdinalIgnoreCase)
                && String.Equals(_extension, other._extension, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(_name) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(_extension);
        }

        public static bool operator ==(ApplicationIdentifier a, ApplicationIdentifier b)
        {
            return Object.ReferenceEquals(a, null) ? Object.ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(ApplicationIdentifier a, ApplicationIdentifier b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            return _name + _extension;
        }
    }
}
