/*
 * Pairs a security level's number with an optional display name.
 */
namespace Obtanix.Sid.Descriptors
{
    /// <summary>
    /// A security level a user can log in at.
    /// </summary>
    public class SecurityLevelDescriptor
    {
        private readonly int _number;
        private readonly string _name;

        public SecurityLevelDescriptor(int number, string name)
        {
            _number = number;
            _name = name;
        }

        public int Number
        {
            get { return _number; }
        }

        public string Name
        {
            get { return _name; }
        }

        public override string ToString()
        {
            // Without a name, the level shows as its number, e.g. "2".
            return _name ?? _number.ToString();
        }
    }
}
