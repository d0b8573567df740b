/*
 * Tests device polling against simulated controllers held by TestHost. Each test registers a
 * controller on its own port with TestHost.Controller, starts polling through the host and waits
 * for the events the module publishes on the bus. The stub keeps controllers in one static table
 * keyed by address and port, so separate ports keep tests from sharing a controller. Tests then
 * change Reachable, Answering or ApplicationRunning on the controller. A fixed delay gives polling
 * time to run before a test asserts that nothing more was published.
 */
using System.Threading.Tasks;
using DeviceCommunication.Messages.Commands;
using DeviceCommunication.Messages.Events;
using Xunit;
using static DeviceCommunication.Properties.Resources;

namespace DeviceCommunication.Tests;

public class DevicePollingTests
{
    [Fact]
    public async Task StartingPollingReportsTheControllersIdentity()
    {
        TestHost.Controller(12001);
        var host = new TestHost();

        await host.Start(12001);

        // The identity values must match the controller that TestHost.Controller sets up.
        Assert.Equal("127.0.0.1", (await host.WaitFor<DevicePollingStartedEvent>()).IpAddress);
        Assert.Equal(
            new DeviceConnectedEvent("plc-line-1", "3.5.17", "PLC-210", "M02", true, "127.0.0.1", "12001", "admin",
                "secret", true),
            await host.WaitFor<DeviceConnectedEvent>());
    }

    /// <summary>
    /// Each row fails in a different step, as traced through the stub. Port 12099 has no
    /// controller, so Find throws CommunicationTimeoutException. 70000 is above 65535 and gives
    /// WrongInputDataException. "not-an-ip" and "port" cannot be parsed. The wrong password gives
    /// WrongSessionException, whose own message is expected under ConnectionErrorTitle.
    /// </summary>
    [Theory]
    [InlineData("127.0.0.1", "12099", "secret", "timeout")]
    [InlineData("127.0.0.1", "70000", "secret", "input")]
    [InlineData("not-an-ip", "12002", "secret", "ip")]
    [InlineData("127.0.0.1", "port", "secret", "port")]
    [InlineData("127.0.0.1", "12002", "wrong", "password")]
    public async Task AFailedStartIsReportedWithItsOwnTitleAndMessageAndPollingEnds(string ip, string port,
        string password, string failure)
    {
        // Only the last two rows reach this controller, but it is registered for every row so that
        // the later check has something to take offline.
        var controller = TestHost.Controller(12002);
        var host = new TestHost();

        await host.Start(0, password, ip, port);

        var failed = await host.WaitFor<StartPollingFailedEvent>();
        var expected = failure switch
        {
            "timeout" => (CommunicationTimeoutErrorTitle, CheckCredentionalsErrorMessage),
            "input" => (WrongInputDataErrorTitle, WrongInputDataErrorMessage),
            "ip" => (ConnectionErrorTitle, InvalidIpAddress),
            "port" => (ConnectionErrorTitle, InvalidPort),
            _ => (ConnectionErrorTitle, "Wrong user name or password.")
        };
        Assert.Equal(expected, (failed.ErrorTitle, failed.ErrorMessage));
        // If any polling loop had outlived the failed start, taking the controller off the network
        // would produce a disconnect event within the delay.
        controller.Reachable = false;
        await Task.Delay(2500);
        Assert.Empty(host.All<DeviceDisconnectedEvent>());
        Assert.Empty(host.All<DeviceConnectedEvent>());
    }

    [Fact]
    public async Task AControllerThatDoesNotAnswerFailsTheStartOnceTheTimeoutRunsOut()
    {
        // With Answering false, the stub's IsConnected waits out the whole timeout before it
        // throws, so the 40-second wait must be longer than the timeout the module passes.
        TestHost.Controller(12008).Answering = false;
        var host = new TestHost();

        await host.Start(12008);

        var failed = await host.WaitFor<StartPollingFailedEvent>(seconds: 40);
        Assert.Equal(CommunicationTimeoutErrorTitle, failed.ErrorTitle);
    }

    [Fact]
    public async Task PollingGoesOnAndReportsOnlyChanges()
    {
        var controller = TestHost.Controller(12003);
        var host = new TestHost();
        await host.Start(12003);
        await host.WaitFor<DeviceConnectedEvent>();

        // Every cycle fails while the controller is offline, yet the test expects a single
        // disconnect event and no new connected event, because only changes are reported.
        controller.Reachable = false;
        var disconnected = await host.WaitFor<DeviceDisconnectedEvent>();
        Assert.Equal(ConnectionErrorTitle, disconnected.ErrorTitle);
        await Task.Delay(2500);
        Assert.Single(host.All<DeviceDisconnectedEvent>());
        Assert.Single(host.All<DeviceConnectedEvent>());

        controller.Reachable = true;
        // Reconnecting gives a second connected event. Stopping the application gives a third,
        // which reports the application as stopped and leaves autorun unchanged.
        Assert.True((await host.WaitFor<DeviceConnectedEvent>(2)).IsApplicationRunning);
        controller.ApplicationRunning = false;
        var stopped = await host.WaitFor<DeviceConnectedEvent>(3);
        Assert.False(stopped.IsApplicationRunning);
        Assert.True(stopped.IsAutorunMode);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task PausingOrStoppingEndsPollingAtTheNextCycleAndAStartBeginsAfresh(bool pause)
    {
        // The flag chooses the port, so the two rows use different controllers.
        var controller = TestHost.Controller(pause ? 12004 : 12005);
        var host = new TestHost();
        await host.Start(controller.Port);
        await host.WaitFor<DeviceConnectedEvent>();

        await host.Bus.Send(pause ? new PauseDevicePollingCommand() : new StopDevicePollingCommand());
        // Taking the controller offline after the command shows whether any cycle still ran: a
        // running loop would report a disconnect.
        controller.Reachable = false;
        await Task.Delay(4500);

        // Pausing publishes one paused event. Stopping publishes none.
        Assert.Equal(pause ? 1 : 0, host.All<DevicePollingPausedEvent>().Count);
        Assert.Empty(host.All<DeviceDisconnectedEvent>());
        controller.Reachable = true;
        await host.Start(controller.Port);
        Assert.Equal("plc-line-1", (await host.WaitFor<DeviceConnectedEvent>(2)).DeviceName);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task AStartWithinACycleLeavesASinglePollingLoop(bool pauseFirst)
    {
        var controller = TestHost.Controller(pauseFirst ? 12006 : 12007);
        var host = new TestHost();
        await host.Start(controller.Port);
        await host.WaitFor<DeviceConnectedEvent>();

        // A second Start comes while a loop is already running, optionally after a pause. Exactly
        // one paused event after the final pause shows that only one loop was left.
        if (pauseFirst) await host.Bus.Send(new PauseDevicePollingCommand());
        await host.Start(controller.Port);
        await host.WaitFor<DeviceConnectedEvent>(2);
        await host.Bus.Send(new PauseDevicePollingCommand());
        await Task.Delay(4500);

        Assert.Single(host.All<DevicePollingPausedEvent>());
    }
}
