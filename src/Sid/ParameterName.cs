using System;
using System.Text;

namespace Obtanix.Sid
{
    /// <summary>
    /// A parameter's name. The escaped name is the name as SID files, symbol tables and descriptors write it:
    /// a '\' makes the next character literal, so "A\[1\]" is the display name "A[1]" while "A[1]" is element 1
    /// of the array A. Names are equal when their escaped names are equal.
    /// </summary>
    public sealed class ParameterName
    {
        private readonly string _escapedName;

        public ParameterName(string escapedName)
        {
            _escapedName = escapedName ?? String.Empty;
        }

        public string EscapedName
        {
            get { return _escapedName; }
        }

        public string DisplayName
        {
            get
            {
                if (_escapedName.IndexOf('\\') < 0)
                {
                    return _escapedName;
                }
                var display = new StringBuilder(_escapedName.Length);
                for (int i = 0; i < _escapedName.Length; i++)
                {
                    if (_escapedName[i] == '\\' && i + 1 < _escapedName.Length)
                    {
                        i++;
                    }
                    display.Append(_escapedName[i]);
                }
                return display.ToString();
            }
        }

        public override bool Equals(object obj)
        {
            var other = obj as ParameterName;
            return other != null && other._escapedName == _escapedName;
        }

        public override int GetHashCode()
        {
            return _escapedName.GetHashCode();
        }

        public override string ToString()
        {
            return DisplayName;
        }
    }
}
