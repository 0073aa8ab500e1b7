/*
 * Chooses a parameter's write constraint: a string constraint for string types, a range constraint
 * when both limits exist, and otherwise, including for a null descriptor, the shared
 * NullWriteConstraint.
 */
using Obtanix.DataAccess;
using Obtanix.Sid.Descriptors;

namespace Obtanix.Servlink.Parameter
{
    internal static class WriteConstraintBuilder
    {
        public static IWriteConstraint Build(ParameterDescriptor pd, IParameterDocument paramDocument)
        {
            if (pd == null)
            {
                return NullWriteConstraint.SINGLETON;
            }

            // Strings are checked before the limits, so any minimum or maximum on a string
            // parameter is ignored.
            if (pd.DataTypeDescriptor is StringDescriptor)
                return new StringWriteConstraint((StringDescriptor)pd.DataTypeDescriptor);
            if (pd.Maximum == null || pd.Minimum == null)
            {
                return NullWriteConstraint.SINGLETON;
            }
            else
            {
                return new RangeWriteConstraint(pd, paramDocument);
            }
        }
    }
}
