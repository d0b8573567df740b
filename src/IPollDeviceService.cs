/*
 * Declares one asynchronous handler for the StartPolling message.
 */
using DeviceCommunication.Messages;
using System.Threading.Tasks;

namespace DeviceCommunication
{
    internal interface IPollDeviceService
    {
        Task Handle(StartPolling c);
    }
}
