/*
 * Tests writing a project to a simulated controller through the module that TestHost loads. Each
 * test sends WriteProjectToDeviceCommand through Ask and checks the returned result against the
 * controller's stored files, running state and session. A test either starts polling first or
 * leaves the settings blank, so that the module must ask the host through
 * ShowDeviceConnectionSettingViewCommand. Failing cases check which exception the result carries
 * and that the controller was left untouched.
 */
using System;
using System.Collections.Immutable;
using System.Text;
using System.Threading.Tasks;
using DeviceCommunication.Messages.CommandResults;
using DeviceCommunication.Messages.Commands;
using DeviceCommunication.Messages.Events;
using JalmenexAlta.Messages.Commands;
using MessageBus.MessageHeaders;
using PlcCommunicationLibrary.Public.Exceptions;
using Xunit;

namespace DeviceCommunication.Tests;

public class WriteProjectTests
{
    private static readonly ImmutableArray<ReadOnlyMemory<byte>> Files =
        [Encoding.UTF8.GetBytes("PROGRAM Main"), Encoding.UTF8.GetBytes("LIBRARY")];

    /// <summary>
    /// A new command is built for each header, so every Ask gets its own result channel; names pair
    /// with Files by position, so "main.st" gets "PROGRAM Main".
    /// </summary>
    private static Func<ReturnAddressHeader<WriteProjectToDeviceResult>, WriteProjectToDeviceCommand> Write =>
        header => new WriteProjectToDeviceCommand(Files, ["main.st", "lib.st"], header);

    [Fact]
    public async Task WritingStoresEveryFileAndRunsTheApplicationAgain()
    {
        var controller = TestHost.Controller(12101);
        // Stopped beforehand so that the final check shows the write started the application.
        controller.ApplicationRunning = false;
        var host = new TestHost();
        await host.Start(12101);
        await host.WaitFor<DeviceConnectedEvent>();

        var result = await host.Ask(Write);

        Assert.True(result.IsSuccess);
        Assert.Equal("PROGRAM Main", Encoding.UTF8.GetString(controller.Files["main.st"]));
        Assert.Equal("LIBRARY", Encoding.UTF8.GetString(controller.Files["lib.st"]));
        Assert.True(controller.ApplicationRunning);
        Assert.False(controller.HasOpenSession);
        // The settings from Start were enough, so the host was never asked.
        Assert.Empty(host.All<ShowDeviceConnectionSettingViewCommand>());
    }

    [Theory]
    [InlineData(12102, "wrong", typeof(WrongSessionException))]
    [InlineData(12199, "secret", typeof(CommunicationTimeoutException))]
    public async Task AFailedStepFailsTheWriteWithItsExceptionAndNothingAfterItRuns(int port, string password,
        Type exception)
    {
        // The controller listens on 12102 only; one case uses the wrong password there, the other
        // polls 12199, where this test loads no controller, to get a timeout.
        var controller = TestHost.Controller(12102);
        var host = new TestHost();
        await host.Start(port, password);
        await host.WaitFor<StartPollingFailedEvent>();

        var result = await host.Ask(Write);

        Assert.False(result.IsSuccess);
        Assert.IsType(exception, result.Exception);
        Assert.Empty(controller.Files);
        Assert.True(controller.ApplicationRunning);
    }

    [Fact]
    public async Task BlankSettingsAskTheHostAndItsAnswerIsStoredAndUsed()
    {
        var controller = TestHost.Controller(12103);
        var host = new TestHost();

        // Not awaited yet, because the write waits until the host answers the settings view.
        var write = host.Ask(Write);
        var view = await host.WaitFor<ShowDeviceConnectionSettingViewCommand>();
        // No Start was sent, so all four settings are blank.
        Assert.Equal(("", "", "", ""), (view.User, view.Password, view.IpAddress, view.Port));
        await view.Header.ResultChannel.Send(new ShowDeviceConnectionSettingViewResult("admin", "secret", "127.0.0.1", "12103"));

        Assert.True((await write).IsSuccess);
        Assert.Equal(2, controller.Files.Count);
        // The files are cleared and written again while the view stays asked once, which shows the
        // stored answer is reused.
        controller.Files.Clear();
        Assert.True((await host.Ask(Write)).IsSuccess);
        Assert.Equal(2, controller.Files.Count);
        Assert.Single(host.All<ShowDeviceConnectionSettingViewCommand>());
    }

    [Fact]
    public async Task ABlankAnswerCancelsTheWrite()
    {
        var controller = TestHost.Controller(12104);
        var host = new TestHost();

        var write = host.Ask(Write);
        var view = await host.WaitFor<ShowDeviceConnectionSettingViewCommand>();
        // A blank password in the answer cancels the write instead of connecting.
        await view.Header.ResultChannel.Send(new ShowDeviceConnectionSettingViewResult("admin", "", "127.0.0.1", "12104"));

        var result = await write;
        Assert.False(result.IsSuccess);
        Assert.Equal(Properties.Resources.WriteToDeviceCancelled, result.Exception!.Message);
        Assert.Empty(controller.Files);
    }
}
