using System;
using System.Collections.Immutable;
using DeviceCommunication.Messages.CommandResults;
using MessageBus;
using MessageBus.MessageHeaders;

namespace DeviceCommunication.Messages.Commands.OnlineMode;

/// <summary>
/// The device must run the project with this id and revision; ProgramNames are the programs whose
/// forced values are reported in the result.
/// </summary>
public sealed record EnableOnlineModeCommand(
    Guid ProjectUId,
    string ProjectRevision,
    ImmutableArray<string> ProgramNames,
    ReturnAddressHeader<EnableOnlineModeResult> Header)
    : Command<ReturnAddressHeader<EnableOnlineModeResult>>(Header);

public sealed record DisableOnlineModeCommand : Message;

public sealed record UnforceAllVariablesCommand : Message;

public sealed record WriteAllPreparedValuesCommand : Message;
