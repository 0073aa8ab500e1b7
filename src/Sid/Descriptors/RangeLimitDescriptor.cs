namespace Obtanix.Sid.Descriptors
{
    /// <summary>
    /// A minimum or maximum of a parameter: the limit value, and whether the limit itself is allowed.
    /// </summary>
    public class RangeLimitDescriptor
    {
        private readonly bool _isInclusive;
        private readonly TextValue _value;

        public RangeLimitDescriptor(bool isInclusive, TextValue value)
        {
            _isInclusive = isInclusive;
            _value = value;
        }

        public bool IsInclusive
        {
            get { return _isInclusive; }
        }

        public TextValue Value
        {
            get { return _value; }
        }

        public override string ToString()
        {
            return _value == null ? "" : _value.ToString();
        }
    }
}
