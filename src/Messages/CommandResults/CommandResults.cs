using System;

namespace DeviceCommunication.Messages.CommandResults;

/// <summary>
/// A failed write carries the exception that stopped it.
/// </summary>
public sealed record WriteProjectToDeviceResult(bool IsSuccess, Exception? Exception)
{
    public static WriteProjectToDeviceResult AsSuccessfully() => new(true, null);
    public static WriteProjectToDeviceResult AsFailure(Exception exception) => new(false, exception);
}

/// <summary>
/// A failure shown to the user carries ErrorData; a failure without it went to the error agent.
/// </summary>
public sealed record EnableOnlineModeResult(bool IsSuccess, bool ForcedValuesAppeared, ErrorData? ErrorData)
{
    public static EnableOnlineModeResult AsSuccessfully(bool forcedValuesAppeared) => new(true, forcedValuesAppeared, null);
    public static EnableOnlineModeResult AsFailure(ErrorData errorData) => new(false, false, errorData);
    public static EnableOnlineModeResult AsFailure() => new(false, false, null);
}

/// <summary>
/// IsDeviceProjectMismatch is true when the device runs another project or revision.
/// </summary>
public sealed record ErrorData(bool IsDeviceProjectMismatch, string Title, string Message);
