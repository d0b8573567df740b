/*
 * Empty sealed message class with no data beyond its type.
 */
namespace DeviceCommunication.Messages
{
    internal sealed class GetDeviceSetting
    {
    }
}
