/*
 * Holds a parameter value as either a single text or an array of nested TextValue elements, never
 * both: the text constructors set only the text, and the array constructor sets only the elements.
 * The As methods read the single text through RequireText, which rejects composite values and
 * trims the text. AsLong, AsInt and AsBoolean fall back on AsDouble when a direct parse fails.
 * Equality and hashing compare texts exactly and elements one by one, and they ignore the culture.
 */
using System;
using System.Globalization;

namespace Obtanix.Sid
{
    /// <summary>
    /// A parameter value as text (numbers in the given culture, invariant by default), or the elements of an
    /// array or structure value.
    /// </summary>
    public sealed class TextValue
    {
        private readonly string _text;
        private readonly CultureInfo _culture;
        private readonly TextValue[] _elements;

        public TextValue(string text)
            : this(text, CultureInfo.InvariantCulture)
        {
        }

        public TextValue(string text, CultureInfo culture)
        {
            // Null text becomes empty, so a single value never has null text, and Equals and
            // GetHashCode can use the text directly.
            _text = text ?? String.Empty;
            _culture = culture ?? CultureInfo.InvariantCulture;
        }

        public TextValue(TextValue[] elements)
        {
            _elements = elements;
            _culture = CultureInfo.InvariantCulture;
        }

        /// <summary>
        /// The text; null for an array or structure value.
        /// </summary>
        public string Text
        {
            get { return _text; }
        }

        /// <summary>
        /// The element values of an array or structure value; null for a single value.
        /// </summary>
        public TextValue[] Elements
        {
            get { return _elements; }
        }

        public double AsDouble()
        {
            bool boolean;
            // Boolean.TryParse ignores case, so "true" or "FALSE" gives 1 or 0 before any number
            // parse is tried.
            if (Boolean.TryParse(RequireText(), out boolean))
            {
                return boolean ? 1 : 0;
            }
            // With AllowThousands, "1,234.5" in the invariant culture gives 1234.5. The untrimmed
            // text parses because Float allows white space around the number.
            return Double.Parse(_text, NumberStyles.Float | NumberStyles.AllowThousands, _culture);
        }

        /// <summary>
        /// The value as a whole number; "True"/"False" are 1/0, "12.0" is 12, "12.5" is a FormatException.
        /// </summary>
        public long AsLong()
        {
            long value;
            // NumberStyles.Integer allows no separators or decimals, so "1,000" and "12.0" fall
            // through to AsDouble and come back as 1000 and 12.
            if (Int64.TryParse(RequireText(), NumberStyles.Integer, _culture, out value))
            {
                return value;
            }
            double d = AsDouble();
            // The test Floor(d) != d also rejects NaN, and the range test rejects both infinities.
            if (Math.Floor(d) != d || d < Int64.MinValue || d > Int64.MaxValue)
            {
                throw new FormatException("Not a whole number: " + _text);
            }
            return (long)d;
        }

        public int AsInt()
        {
            // The checked cast makes a value beyond the int range, such as "3000000000", throw
            // OverflowException.
            return checked((int)AsLong());
        }

        public bool AsBoolean()
        {
            bool value;
            if (Boolean.TryParse(RequireText(), out value))
            {
                return value;
            }
            // Any nonzero number is true: "0.5" gives true and "0" gives false.
            return AsDouble() != 0;
        }

        public override bool Equals(object obj)
        {
            var other = obj as TextValue;
            if (other == null || (_elements == null) != (other._elements == null))
            {
                return false;
            }
            if (_elements == null)
            {
                // Texts compare exactly, so "1" and "1.0" are different values.
                return _text == other._text;
            }
            if (_elements.Length != other._elements.Length)
            {
                return false;
            }
            for (int i = 0; i < _elements.Length; i++)
            {
                if (!Object.Equals(_elements[i], other._elements[i]))
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            // Equal composites have equal lengths, so hashing by length stays consistent with
            // Equals.
            return _elements == null ? _text.GetHashCode() : _elements.Length;
        }

        public override string ToString()
        {
            if (_elements == null)
            {
                return _text;
            }
            return "{" + String.Join(", ", Array.ConvertAll(_elements, e => e == null ? "" : e.ToString())) + "}";
        }

        private string RequireText()
        {
            if (_elements != null)
            {
                throw new FormatException("An array or structure value is not a single value.");
            }
            return _text.Trim();
        }
    }
}
