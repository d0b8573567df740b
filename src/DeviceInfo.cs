/*
 * Immutable result of a device query, carrying either identification details or an error title and
 * message.
 */
namespace DeviceCommunication;

internal readonly record struct DeviceInfo(
    string? DeviceName,
    string? DeviceVersion,
    string? DeviceModel,
    string? DeviceModification,
    string? ErrorTitle,
    string? ErrorMessage,
    bool IsAutorunMode = false,
    bool IsApplicationRunning = false)
{
    /// <summary>
    /// Builds a failure value: the four device fields are null and both flags are false.
    /// </summary>
    internal DeviceInfo(string? errorTitle, string? errorMessage)
        : this(null, null, null, null, errorTitle, errorMessage)
    {
    }

    /// <summary>
    /// These explicit declarations take the place of the generated positional properties, so the
    /// six strings are internal and get-only.
    /// </summary>
    internal string? DeviceName { get; } = DeviceName;
    internal string? DeviceVersion { get; } = DeviceVersion;
    internal string? DeviceModel { get; } = DeviceModel;
    internal string? DeviceModification { get; } = DeviceModification;
    internal string? ErrorTitle { get; } = ErrorTitle;
    internal string? ErrorMessage { get; } = ErrorMessage;

    /// <summary>
    /// Only the two error fields are checked for null, so a value that has device details and also
    /// an error title still counts as a failure.
    /// </summary>
    internal bool IsFailure => ErrorMessage is not null || ErrorTitle is not null;
}
