using System;
using System.Collections;
using System.Collections.Generic;
using Obtanix.Sid.Descriptors;

namespace Obtanix.Sid
{
    /// <summary>
    /// The interface description of a device application (a SID file, or made from the device's symbol table).
    /// The dictionaries are keyed by ParameterName.
    /// </summary>
    public interface ISidDocument : IDisposable
    {
        ApplicationIdentifier Identifier { get; }

        /// <summary>The interface specification the application implements (key of stored credentials).</summary>
        string Specification { get; }

        /// <summary>ParameterDescriptor of each single-value parameter.</summary>
        IDictionary ParameterDescriptors { get; }

        /// <summary>ParameterDescriptor (DataTypeDescriptor ArrayDescriptor or MultiParameterArrayDescriptor)
        /// of each array parameter.</summary>
        IDictionary ArrayDescriptors { get; }

        /// <summary>LogicManagerDescriptor of each logic manager parameter.</summary>
        IDictionary LogicManagerDescriptors { get; }

        /// <summary>EventStatusDescriptor of each event list.</summary>
        IDictionary EventStatusDescriptors { get; }

        Dictionary<ParameterName, StructureParameterDescriptor> StructureParameterDescriptors { get; }

        /// <summary>IFunctionDescriptor of each function.</summary>
        IDictionary FunctionDescriptors { get; }

        NonVolatileProtocolType NonVolatileProtocol { get; }

        /// <summary>The non-volatile groups of the parameters, ascending.</summary>
        uint[] NonVolatileGroupIds { get; }

        /// <summary>Saves one group (argument: the group id); used unless the protocol is None or Native.</summary>
        IFunctionDescriptor NonVolatileGroupSaveFunction { get; }

        /// <summary>Prepares one group after a setting was written (ProgramMode; argument: the group id).</summary>
        FunctionDescriptor NonVolatileGroupPrepareFunction { get; }

        SecurityDescriptor SecurityDescriptor { get; }

        bool SupportsSecurity { get; }
    }
}
