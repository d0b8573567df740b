/*
 * Holds the login credentials, network address and target description for a device, and reports
 * whether the connection fields are usable.
 */
using System;

namespace DeviceCommunication;

internal class DeviceSetting
{
    public DeviceSetting(string? user, string? password, string? ipAddress, string? port, string? targetId,
        string? targetVersion, string? modification)
    {
        User = user;
        Password = password;
        IpAddress = ipAddress;
        Port = port;
        TargetId = targetId;
        TargetVersion = targetVersion;
        Modification = modification;
    }

    public string? User { get; }
    public string? Password { get; }
    public string? IpAddress { get; }
    public string? Port { get; }
    public string? TargetId { get; }
    public string? TargetVersion { get; }
    public string? Modification { get; }

    /// <summary>
    /// True when any of User, Password, IpAddress or Port is null, empty or whitespace; for
    /// example, Port " " gives true. The three target fields are not checked.
    /// </summary>
    internal bool IsNotAllSet()
    {
        return String.IsNullOrWhiteSpace(User) ||
               String.IsNullOrWhiteSpace(Password) ||
               String.IsNullOrWhiteSpace(IpAddress) ||
               String.IsNullOrWhiteSpace(Port);
    }
}
