/*
 * Tells whether a write finished or is waiting for the settings view reply.
 */
namespace DeviceCommunication;

internal enum WriteToDeviceStatus
{
    Ok,
    ToBeContinued
}
