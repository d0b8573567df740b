using System;
using System.Collections.Immutable;
using DeviceCommunication.Messages.CommandResults;
using MessageBus;
using MessageBus.MessageHeaders;

namespace DeviceCommunication.Messages.Commands;

/// <summary>
/// Files[i] is written to the device under FileNames[i]; the result goes to the header's channel.
/// </summary>
public sealed record WriteProjectToDeviceCommand(
    ImmutableArray<ReadOnlyMemory<byte>> Files,
    ImmutableArray<string> FileNames,
    ReturnAddressHeader<WriteProjectToDeviceResult> Header)
    : Command<ReturnAddressHeader<WriteProjectToDeviceResult>>(Header);

/// <summary>
/// The settings polled from now on; they are also the ones a later write or online mode uses.
/// </summary>
public sealed record StartDevicePollingCommand(
    string? Login,
    string? Password,
    string? IpAddress,
    string? Port,
    string? TargetId,
    string? TargetVersion,
    string? Modification) : Message;

public sealed record PauseDevicePollingCommand : Message;

public sealed record StopDevicePollingCommand : Message;
