/*
 * An immutable pairing of a read variable value with the ids of its variable and its component.
 */
using System;
using PlcCommunicationLibrary.Public.ServiceSymbols;

namespace DeviceCommunication;

internal sealed class PreparedValue
{
    internal PreparedValue(Guid variableUId, Guid componentUId, VariableValue value)
    {
        VariableUId = variableUId;
        ComponentUId = componentUId;
        Value = value;
    }

    internal Guid VariableUId { get; }
    internal Guid ComponentUId { get; }
    internal VariableValue Value { get; }
}
