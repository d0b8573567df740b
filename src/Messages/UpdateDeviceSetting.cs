/*
 * Message carrying a replacement DeviceSetting for the agent that receives it.
 */
namespace DeviceCommunication.Messages;

internal sealed class UpdateDeviceSetting
{
    internal UpdateDeviceSetting(DeviceSetting setting)
    {
        Setting = setting;
    }

    internal DeviceSetting Setting { get; }
}
