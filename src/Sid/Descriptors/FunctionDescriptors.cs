using System.Collections.Generic;

namespace Obtanix.Sid.Descriptors
{
    /// <summary>
    /// A device function run by writing parameters (the SID's save and prepare functions).
    /// </summary>
    public interface IFunctionDescriptor
    {
        ParameterName Name { get; }

        /// <summary>The parameter written to start the function.</summary>
        ParameterDescriptor InvokeParameterDescriptor { get; }
    }

    /// <summary>
    /// What every kind of function has: its name and its invoke parameter.
    /// </summary>
    public abstract class FunctionDescriptorBase : IFunctionDescriptor
    {
        private readonly ParameterName _name;
        private readonly ParameterDescriptor _invokeParameterDescriptor;

        protected FunctionDescriptorBase(string name, ParameterDescriptor invokeParameterDescriptor)
        {
            _name = new ParameterName(name);
            _invokeParameterDescriptor = invokeParameterDescriptor;
        }

        public ParameterName Name { get { return _name; } }

        public ParameterDescriptor InvokeParameterDescriptor { get { return _invokeParameterDescriptor; } }
    }

    /// <summary>
    /// A function: the arguments are written in order to ParameterDescriptors, then InvokeValue to the invoke
    /// parameter; the device runs the function and sets the invoke parameter back to ReadyValue when it is done,
    /// or to ErrorValue when it failed.
    /// </summary>
    public class FunctionDescriptor : FunctionDescriptorBase
    {
        public const int ReadyValue = 0;
        public const int InvokeValue = 1;
        public const int ErrorValue = 2;

        private readonly List<ParameterDescriptor> _parameterDescriptors;

        public FunctionDescriptor(string name, ParameterDescriptor invokeParameterDescriptor,
                                  IEnumerable<ParameterDescriptor> parameterDescriptors)
            : base(name, invokeParameterDescriptor)
        {
            _parameterDescriptors = new List<ParameterDescriptor>(parameterDescriptors);
        }

        /// <summary>The argument parameters, in argument order.</summary>
        public List<ParameterDescriptor> ParameterDescriptors { get { return _parameterDescriptors; } }
    }

    /// <summary>
    /// Legacy function 1: when the invoke parameter is InvokeReadyValue, the result parameter is written
    /// InProgressValue, the arguments are written, then the invoke parameter InvokeValue; the device sets the
    /// invoke parameter back to InvokeReadyValue and the result parameter to ReadyValue (done) or ErrorValue.
    /// </summary>
    public class LegacyFunction1Descriptor : FunctionDescriptorBase
    {
        public const int InvokeReadyValue = 0;
        public const string InvokeValue = "1";
        public const int ReadyValue = 0;
        public const int InProgressValue = 1;
        public const int ErrorValue = 2;

        private readonly ParameterDescriptor _resultParameterDescriptor;
        private readonly OrderedDictionary<ParameterName, ParameterDescriptor> _parameterDescriptors =
            new OrderedDictionary<ParameterName, ParameterDescriptor>();

        public LegacyFunction1Descriptor(string name, ParameterDescriptor invokeParameterDescriptor,
                                         ParameterDescriptor resultParameterDescriptor,
                                         IEnumerable<ParameterDescriptor> parameterDescriptors)
            : base(name, invokeParameterDescriptor)
        {
            _resultParameterDescriptor = resultParameterDescriptor;
            foreach (var parameter in parameterDescriptors)
            {
                _parameterDescriptors.Add(parameter.Name, parameter);
            }
        }

        public ParameterDescriptor ResultParameterDescriptor { get { return _resultParameterDescriptor; } }

        /// <summary>The argument parameters by name, in argument order.</summary>
        public OrderedDictionary<ParameterName, ParameterDescriptor> ParameterDescriptors { get { return _parameterDescriptors; } }
    }

    /// <summary>
    /// Legacy function 2: when the invoke parameter is ReadyValue or ErrorValue, the argument (e.g. the group id)
    /// is written to it; the device sets it to ReadyValue when done or ErrorValue when failed.
    /// </summary>
    public class LegacyFunction2Descriptor : FunctionDescriptorBase
    {
        public const int ReadyValue = 0;
        public const int ErrorValue = -1;

        public LegacyFunction2Descriptor(string name, ParameterDescriptor invokeParameterDescriptor)
            : base(name, invokeParameterDescriptor)
        {
        }
    }

    /// <summary>
    /// Legacy function 3: as legacy function 2 with an unsigned invoke parameter (ErrorValue 255).
    /// </summary>
    public class LegacyFunction3Descriptor : FunctionDescriptorBase
    {
        public const uint ReadyValue = 0;
        public const uint ErrorValue = 255;

        public LegacyFunction3Descriptor(string name, ParameterDescriptor invokeParameterDescriptor)
            : base(name, invokeParameterDescriptor)
        {
        }
    }
}
