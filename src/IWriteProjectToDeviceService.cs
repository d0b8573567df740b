/*
 * Exposes writing project files to a device, either directly or after first checking that the
 * connection setting is complete.
 */
using System.Threading.Tasks;
using DeviceCommunication.Messages;
using static DeviceCommunication.WriteProjectToDeviceService;


namespace DeviceCommunication;

internal interface IWriteProjectToDeviceService
{
    internal Task WriteWithSettingCheck(WriteFiles command);
    internal Task Write(WriteFiles command);
}
