/*
 * Names the three states a device polling cycle can be in.
 */
namespace DeviceCommunication;

internal enum DevicePollingState
{
    Paused,
    Started,
    Stopped
}
