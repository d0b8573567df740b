using MessageBus;

namespace DeviceCommunication.Messages.Events;

/// <summary>
/// The polled device answers; it carries its identity, its flags and the settings polled.
/// </summary>
public sealed record DeviceConnectedEvent(
    string? DeviceName,
    string? DeviceVersion,
    string? DeviceModel,
    string? DeviceModification,
    bool IsAutorunMode,
    string? IpAddress,
    string? Port,
    string? User,
    string? Password,
    bool IsApplicationRunning) : Event;

public sealed record DeviceDisconnectedEvent(
    string? ErrorMessage,
    string? ErrorTitle,
    string? IpAddress,
    string? Port,
    string? User,
    string? Password) : Event;

public sealed record DevicePollingStartedEvent(string? IpAddress) : Event;

public sealed record DevicePollingPausedEvent(string? IpAddress, string? Port, string? User, string? Password) : Event;

/// <summary>
/// Polling could not start and has ended.
/// </summary>
public sealed record StartPollingFailedEvent(
    string? ErrorMessage,
    string? ErrorTitle,
    string? IpAddress,
    string? Port,
    string? User,
    string? Password) : Event;
