using System.Threading.Tasks;
using DeviceCommunication.Messages.Events;
using Xunit;

namespace DeviceCommunication.Tests;

public class DevicePollingTests
{
    [Fact]
    public async Task StartingPollingReportsTheControllersIdentity()
    {
        TestHost.Controller(12001);
        var host = new TestHost();

        await host.Start(12001);

        Assert.Equal("127.0.0.1", (await host.WaitFor<DevicePollingStartedEvent>()).IpAddress);
        Assert.Equal(
            new DeviceConnectedEvent("plc-line-1", "3.5.17", "PLC-210", "M02", true, "127.0.0.1", "12001", "admin",
                "secret", true),
            await host.WaitFor<DeviceConnectedEvent>());
    }
}
