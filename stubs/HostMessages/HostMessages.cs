// Stand-in for the host program's message types, which are not to be had here: the messages that
// the host's editor, its plug-in bridge and its settings dialog exchange with the module.
using System;
using System.Collections.Immutable;
using System.Threading.Channels;
using MessageBus;
using MessageBus.MessageHeaders;

namespace EditorModule.Messages.OnlineMode
{
    /// <summary>One live value of a variable as the editor shows it.</summary>
    public sealed record OnlineVariable(Guid ComponentUId, string Value, string Name, string TypeName, Guid UniqueId,
        Guid OwnerUId, bool HasChildren, bool IsForced, bool IsValueVisible);
}

namespace PluginsBridge.Messages.Events.OnlineMode
{
    using EditorModule.Messages.OnlineMode;

    /// <summary>The programs shown online, their component ids in the same order, and the channel for their values.</summary>
    public sealed record ProgramsOnlineModeEnabledEvent(ImmutableArray<string> ProgramNames,
        ImmutableArray<Guid> ProgramComponentUIds, Channel<OnlineVariable> VariableChannel) : Event;

    /// <summary>The variables of a component whose children are shown now.</summary>
    public sealed record OnlineVariableCollectionChangedEvent(ImmutableArray<Guid> OwnerVariableUIds, Guid ComponentUId)
        : Event;

    public sealed record VariableValueChangedEvent(Guid VariableUId, string NewValue, bool IsWriteImmediately,
        bool IsForced) : Event;

    public sealed record VariableValueWasResetEvent(Guid VariableUId) : Event;

    public sealed record VariableForcingResetEvent(Guid VariableUId) : Event;
}

namespace JalmenexAlta.Messages.Commands
{
    /// <summary>Asks the host's settings dialog for the connection settings, showing those held now.</summary>
    public sealed record ShowDeviceConnectionSettingViewCommand(string? User, string? Password, string? IpAddress,
        string? Port, ReturnAddressHeader<ShowDeviceConnectionSettingViewResult> Header)
        : Command<ReturnAddressHeader<ShowDeviceConnectionSettingViewResult>>(Header);

    public sealed record ShowDeviceConnectionSettingViewResult(string? User, string? Password, string? IpAddress,
        string? Port, string? TargetId = null, string? TargetVersion = null, string? Modification = null);
}
