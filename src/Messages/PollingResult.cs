/*
 * Represents the outcome of a device poll as either a success, holding device details, a running
 * flag and an optional autorun flag, or a failure, holding an error title and message. The private
 * constructor leaves the two factory methods as the only way to build one, and they keep the
 * fields consistent: a success has a null Error, while a failure has a null DeviceInfo and a None
 * autorun value, so callers should test Error before reading device details.
 */
using FunctionalProgramming;
using static FunctionalProgramming.Prelude;

namespace DeviceCommunication.Messages;

internal sealed class PollingResult
{
    private PollingResult(ConnectionError error, Option<bool> isAutorunMode, DeviceInfo deviceInfo)
    {
        Error = error;
        IsAutorunMode = isAutorunMode;
        DeviceInfo = deviceInfo;
    }

    internal DeviceInfo DeviceInfo { get; }

    internal ConnectionError Error { get; }
    public Option<bool> IsAutorunMode { get; }

    /// <summary>
    /// IsAutorunMode stays optional even here, so a successful result may still carry no autorun
    /// value.
    /// </summary>
    internal static PollingResult AsSuccessful(string deviceName, string deviceVersion, string deviceModel, string deviceModification, bool isApplicationRunning, Option<bool> isAutorunMode)
    {
        return new PollingResult(null, isAutorunMode, new DeviceInfo(deviceName, deviceVersion, deviceModel,deviceModification, isApplicationRunning));
    }

    internal static PollingResult AsFailure(string errorTitle, string errorMessage)
    {
        return new PollingResult(new ConnectionError(errorTitle, errorMessage), None, null);
    }
}

internal sealed class DeviceInfo
{
    public DeviceInfo(string deviceName, string deviceVersion, string deviceModel, string deviceModification, bool isApplicationRunning)
    {
        DeviceName = deviceName;
        DeviceVersion = deviceVersion;
        DeviceModel = deviceModel;
        DeviceModification = deviceModification;
        IsApplicationRunning = isApplicationRunning;
    }

    internal string DeviceName { get; }
    internal string DeviceVersion { get; }
    internal string DeviceModel { get; }
    internal string DeviceModification { get; }
    internal bool   IsApplicationRunning { get; }
}

internal sealed class ConnectionError
{
    public ConnectionError(string errorTitle, string errorMessage)
    {
        ErrorTitle = errorTitle;
        ErrorMessage = errorMessage;
    }

    internal string ErrorTitle { get; }
    internal string ErrorMessage { get; }
}
