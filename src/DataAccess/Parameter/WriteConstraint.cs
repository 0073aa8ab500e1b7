using System;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;

namespace Obtanix.DataAccess
{
    /// <summary>
    /// Decides whether a value may be written to a parameter (see Servlink's WriteConstraintBuilder).
    /// </summary>
    public interface IWriteConstraint
    {
        bool IsValid(TextValue value);
    }

    /// <summary>Allows every value.</summary>
    public sealed class NullWriteConstraint : IWriteConstraint
    {
        public static readonly NullWriteConstraint SINGLETON = new NullWriteConstraint();

        private NullWriteConstraint()
        {
        }

        public bool IsValid(TextValue value)
        {
            return value != null;
        }
    }

    /// <summary>Allows strings no longer than the descriptor's maximum length.</summary>
    public class StringWriteConstraint : IWriteConstraint
    {
        private readonly int _maximumLength;

        public StringWriteConstraint(StringDescriptor descriptor)
        {
            _maximumLength = descriptor.MaximumLength;
        }

        public bool IsValid(TextValue value)
        {
            var text = value == null ? null : value.Text;
            return text != null && text.Length <= _maximumLength;
        }
    }

    /// <summary>Allows numbers from the descriptor's Minimum to its Maximum, both included.</summary>
    public class RangeWriteConstraint : IWriteConstraint
    {
        private readonly RangeLimitDescriptor _minimum;
        private readonly RangeLimitDescriptor _maximum;

        public RangeWriteConstraint(ParameterDescriptor descriptor, IParameterDocument paramDocument)
        {
            _minimum = descriptor.Minimum;
            _maximum = descriptor.Maximum;
        }

        public bool IsValid(TextValue value)
        {
            double number = ToNumber(value), minimum = ToNumber(_minimum.Value), maximum = ToNumber(_maximum.Value);
            return number >= minimum && number <= maximum;
        }

        /// <summary>The value as a number; NaN (outside every range) when it is not one.</summary>
        private static double ToNumber(TextValue value)
        {
            try
            {
                return value == null ? double.NaN : value.AsDouble();
            }
            catch (FormatException)
            {
                return double.NaN;
            }
        }
    }
}
