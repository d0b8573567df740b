/*
 * Bundles everything needed to start polling a device: address, target description, credentials,
 * the requesting agent, a failure callback and a cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AgentModel.Contract;

namespace DeviceCommunication;

/// <summary>
/// As a ref struct it lives only on the stack: it cannot be boxed, stored in a class field,
/// captured by a lambda or held across an await.
/// </summary>
internal readonly ref struct StartPolling
{
    /// <summary>
    /// Token defaults to CancellationToken.None, which never signals cancellation.
    /// </summary>
    internal StartPolling(DeviceAddress address, DeviceInformation deviceInformation, IAgent sender, string login,
        string password, Func<DeviceInfo, Task> onPollingFailure, CancellationToken token = default)
    {
        Sender = sender;
        Login = login;
        Password = password;
        OnPollingFailure = onPollingFailure;
        DeviceInformation = deviceInformation;
        Address = address;
        Token = token;
    }

    public DeviceAddress Address { get; }
    public DeviceInformation DeviceInformation { get; }
    public string Login { get; }
    public string Password { get; }
    internal IAgent Sender { get; }
    public CancellationToken Token { get; }
    public Func<DeviceInfo, Task> OnPollingFailure { get; }
}


/// <summary>
/// Both parts may be null; default(DeviceAddress) has neither set.
/// </summary>
internal readonly struct DeviceAddress
{
    internal DeviceAddress(string? ipAddress, string? port)
    {
        IpAddress = ipAddress;
        Port = port;
    }

    internal string? IpAddress { get; }
    internal string? Port { get; }
}

internal readonly struct DeviceInformation
{
    public DeviceInformation(string? targetId, string? targetVersion, string? modification)
    {
        TargetId = targetId;
        TargetVersion = targetVersion;
        Modification = modification;
    }

    public string? TargetId { get; }
    public string? TargetVersion { get; }
    public string? Modification { get; }
}
