/*
 * Binds a device variable to the ids under which online mode tracks it: its own, its owner's and
 * its component's.
 */
using System;
using PlcCommunicationLibrary.Public.ServiceSymbols;
using IVariable = PlcCommunicationLibrary.Public.ServiceSymbols.IVariable;

namespace DeviceCommunication;

public sealed class PollingVariable
{
    internal PollingVariable(Guid uniqueId, Guid ownerUId, Guid componentUId, IVariable variable)
    {
        UniqueId = uniqueId;
        OwnerUId = ownerUId;
        ComponentUId = componentUId;
        Variable = variable;
    }

    internal Guid UniqueId { get; }
    internal Guid OwnerUId { get; }
    internal Guid ComponentUId { get; }

    /// <summary>
    /// FindPollingVariableBy matches read values to this entry by comparing this variable with ==.
    /// </summary>
    internal IVariable Variable { get; }
}
