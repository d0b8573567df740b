/*
 * Tests online mode on a connected simulated controller. Enabling goes through Ask with an
 * EnableOnlineModeCommand that carries the project id, a revision and program names. The Online
 * helper enables both programs and then sends ProgramsOnlineModeEnabledEvent with a channel; the
 * module writes the variables it reads into that channel. Tests then send edit, reset and
 * collection events, and check both the bus events that follow and the controller's own state
 * through OnDevice. The expected values come from the fixture that TestHost.Controller builds:
 * Main holds Counter, Running (forced), Pin (hidden) and the structure Motor, and Alarms holds
 * Level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Channels;
using System.Threading.Tasks;
using DeviceCommunication.Messages.CommandResults;
using DeviceCommunication.Messages.Commands.OnlineMode;
using DeviceCommunication.Messages.Events;
using DeviceCommunication.Messages.Events.OnlineMode;
using EditorModule.Messages.OnlineMode;
using MessageBus.MessageHeaders;
using PlcCommunicationLibrary.Public;
using PlcCommunicationLibrary.Public.ServiceSymbols;
using PluginsBridge.Messages.Events.OnlineMode;
using Xunit;
using static DeviceCommunication.Properties.Resources;

namespace DeviceCommunication.Tests;

public class OnlineModeTests
{
    private static readonly Guid ProjectId = Guid.Parse("6f1c2a40-8d5e-4b9a-9a31-0c2f5e7d1a11");
    /// <summary>
    /// Component ids are new on each run; the tests only compare them with the ids the module
    /// reports back.
    /// </summary>
    private static readonly Guid Main = Guid.NewGuid();
    private static readonly Guid Alarms = Guid.NewGuid();

    /// <summary>
    /// Returns a factory instead of a command because Ask supplies the return-address header.
    /// </summary>
    private static Func<ReturnAddressHeader<EnableOnlineModeResult>, EnableOnlineModeCommand> Enable(
        string revision, params string[] programs) =>
        header => new EnableOnlineModeCommand(ProjectId, revision, [.. programs], header);

    private static async Task<(TestHost Host, SimulatedController Controller)> Connected(int port)
    {
        var controller = TestHost.Controller(port);
        var host = new TestHost();
        await host.Start(port);
        // Waiting for the connected event makes polling connect before online mode is requested.
        await host.WaitFor<DeviceConnectedEvent>();
        return (host, controller);
    }

    /// <summary>Online mode enabled for both programs, their values read into a channel.</summary>
    private sealed class Online
    {
        /// <summary>
        /// The channel is unbounded, so the module's writes never wait for the test to read.
        /// </summary>
        public readonly Channel<OnlineVariable> Values = Channel.CreateUnbounded<OnlineVariable>();
        public TestHost Host = null!;
        public SimulatedController Controller = null!;

        public static async Task<Online> Start(int port, Action<SimulatedController>? prepare = null)
        {
            var online = new Online();
            (online.Host, online.Controller) = await Connected(port);
            prepare?.Invoke(online.Controller);
            // Revision "12" is the one that succeeds here; the mismatch case sends "11" and fails.
            Assert.True((await online.Host.Ask(Enable("12", "Main", "Alarms"))).IsSuccess);
            // Names and component ids are paired by position: Main with Main and Alarms with
            // Alarms.
            await online.Host.Bus.Send(new ProgramsOnlineModeEnabledEvent(["Main", "Alarms"], [Main, Alarms], online.Values));
            return online;
        }

        /// <summary>
        /// Searches two levels under each program, so fields of Motor such as Speed are found too.
        /// Single throws when the name is missing or appears twice.
        /// </summary>
        public SimulatedVariable OnDevice(string name) => Controller.Programs
            .SelectMany(program => program.Children.SelectMany(child => child.Children.Prepend(child)))
            .Single(variable => variable.Name == name);

        /// <summary>Reads the channel until a value of the named variable passes the check.</summary>
        public async Task<OnlineVariable> Read(string? name, Func<OnlineVariable, bool>? check = null)
        {
            while (true)
            {
                var variable = await Values.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5));
                if ((name is null || variable.Name == name) && (check?.Invoke(variable) ?? true)) return variable;
            }
        }

        /// <summary>The names read in a while after what is queued now is passed over.</summary>
        public async Task<HashSet<string>> NamesReadSoon()
        {
            await Task.Delay(300);
            while (Values.Reader.TryRead(out _)) { }
            await Task.Delay(1000);
            var names = new HashSet<string>();
            while (Values.Reader.TryRead(out var variable)) names.Add(variable.Name);
            return names;
        }

        public Task Send(MessageBus.Message message) => Host.Bus.Send(message);
    }

    [Theory]
    [InlineData(true, "Main", "Alarms")]
    [InlineData(false, "Alarms")]
    public async Task EnablingReportsWhetherTheNamedProgramsHoldForcedValues(bool forced, params string[] programs)
    {
        // The Main and Alarms row includes Main's forced Running, so it is expected to report
        // forced values. The Alarms-only row holds just the unforced Level.
        var (host, controller) = await Connected(forced ? 12201 : 12202);

        Assert.Equal(EnableOnlineModeResult.AsSuccessfully(forced), await host.Ask(Enable("12", programs)));
        Assert.True(controller.HasOpenSession);
    }

    [Theory]
    [InlineData("busy")]
    [InlineData("absent")]
    [InlineData("mismatch")]
    [InlineData("stopped")]
    public async Task AFailedEnableIsReportedAndLeavesNoSessionOfItsOwn(string failure)
    {
        // Each case gets its own port from the length of its name: busy 12214, absent 12216,
        // stopped 12217, mismatch 12218.
        var (host, controller) = await Connected(12210 + failure.Length);
        // A second library instance logs in first. The stub allows one session per controller, so
        // the module's login meets SingleSessionViolationException.
        if (failure == "busy")
            await new PLCCommunicationLibrary().Login("admin", "secret", IPAddress.Loopback, controller.Port,
                new PlcCommunicationLibrary.Domain.DeviceInfo(), TimeSpan.FromSeconds(1), default);
        controller.Reachable = failure != "absent";
        // A stopped application gives a bare failure with no error data. The host records one
        // InvalidOperationException, and only in this case.
        controller.ApplicationRunning = failure != "stopped";

        var result = await host.Ask(Enable(failure == "mismatch" ? "11" : "12", "Main"));

        Assert.Equal(failure switch
        {
            "busy" => EnableOnlineModeResult.AsFailure(new ErrorData(false, EnterOnlineModeFailedTitle, DeviceBusyErrorMessage)),
            "absent" => EnableOnlineModeResult.AsFailure(new ErrorData(false, EnterOnlineModeFailedTitle, EnterOnlineModeErrorMessage)),
            "mismatch" => EnableOnlineModeResult.AsFailure(new ErrorData(true, EnterOnlineModeImpossibleTitle,
                EnterOnlineModeDeviceProjectMismatchErrorMessage)),
            _ => EnableOnlineModeResult.AsFailure()
        }, result);
        // Only the test's own login from the busy case may remain open, so the module's own
        // session must be closed.
        Assert.Equal(failure == "busy", controller.HasOpenSession);
        Assert.Equal(failure == "stopped", host.Errors().SingleOrDefault() is InvalidOperationException);
    }

    [Fact]
    public async Task EveryVariableOfTheProgramsIsReadIntoTheChannel()
    {
        var online = await Online.Start(12220);

        var read = new Dictionary<string, OnlineVariable>();
        // Values arrive in no fixed order, so the loop reads until all five distinct names are in
        // hand.
        while (read.Count < 5)
        {
            var variable = await online.Read(null);
            read[variable.Name] = variable;
        }

        // The unique id is taken from what was read, since the module assigns it. A top-level
        // variable has its component as its owner.
        OnlineVariable Expected(Guid component, string value, string name, string type, bool children, bool forced,
            bool visible = true) =>
            new(component, value, name, type, read[name].UniqueId, component, children, forced, visible);
        Assert.Equal(Expected(Main, "0", "Counter", "INT", false, false), read["Counter"]);
        Assert.Equal(Expected(Main, "TRUE", "Running", "BOOL", false, true), read["Running"]);
        // Pin is hidden, so its value is expected to come through empty and marked not visible.
        Assert.Equal(Expected(Main, "", "Pin", "STRING", false, false, false), read["Pin"]);
        Assert.Equal(Expected(Main, "", "Motor", "MotorData", true, false), read["Motor"]);
        Assert.Equal(Expected(Alarms, "3", "Level", "INT", false, false), read["Level"]);
        // Changing the value on the device and seeing it in a later read shows that reading goes
        // on after the first pass.
        online.OnDevice("Counter").Value = "17";
        await online.Read("Counter", variable => variable.Value == "17");
    }

    [Fact]
    public async Task ExpandingAStructureReadsItsChildrenAndCollapsingItStops()
    {
        var online = await Online.Start(12221);
        var motor = await online.Read("Motor");

        // Sending Motor's id expands it, so its children are read with Motor as their owner. The
        // empty list that follows collapses it again.
        await online.Send(new OnlineVariableCollectionChangedEvent([motor.UniqueId], Main));
        var speed = await online.Read("Speed");
        Assert.Equal((Main, motor.UniqueId, "1.5"), (speed.ComponentUId, speed.OwnerUId, speed.Value));
        await online.Send(new OnlineVariableCollectionChangedEvent([], Main));

        var names = await online.NamesReadSoon();
        // Counter keeps being read, so the missing Speed and Enabled come from the collapse and
        // not from reading having stopped.
        Assert.Contains("Counter", names);
        Assert.DoesNotContain("Speed", names);
        Assert.DoesNotContain("Enabled", names);
    }

    [Fact]
    public async Task AChangedValueIsRefusedWrittenOrPrepared()
    {
        var online = await Online.Start(12222);
        var counter = await online.Read("Counter");
        var running = await online.Read("Running");
        var level = await online.Read("Level");

        // The third argument writes at once and the fourth marks the value forced. "abc" is not a
        // valid INT, so parsing fails and the module reports it with the variable's id.
        await online.Send(new VariableValueChangedEvent(counter.UniqueId, "abc", true, false));
        Assert.Equal(counter.UniqueId, (await online.Host.WaitFor<VariableValueParsingFailedEvent>()).VariableUId);

        await online.Send(new VariableValueChangedEvent(counter.UniqueId, "42", true, false));
        Assert.Equal(new VariableWrittenEvent(counter.UniqueId, Main), await online.Host.WaitFor<VariableWrittenEvent>());
        Assert.Equal("42", online.OnDevice("Counter").Value);

        // Writing Running unforced at once removes the fixture's only forced mark, so everything
        // is reported unforced.
        await online.Send(new VariableValueChangedEvent(running.UniqueId, "FALSE", true, false));
        await online.Host.WaitFor<AllVariablesUnforcedEvent>();
        Assert.Equal(("FALSE", false), (online.OnDevice("Running").Value, online.OnDevice("Running").Forced));

        // With the third argument false, the value is only prepared. The device keeps 3 until all
        // prepared values are written.
        await online.Send(new VariableValueChangedEvent(level.UniqueId, "7", false, false));
        Assert.Equal(new VariableReadyToWriteToDeviceEvent(level.UniqueId, Alarms),
            await online.Host.WaitFor<VariableReadyToWriteToDeviceEvent>());
        Assert.Equal("3", online.OnDevice("Level").Value);
    }

    [Fact]
    public async Task WritingAllPreparedValuesWritesThemAndKeepsOnlyForcedMarksForced()
    {
        // Programs[1].Children[0] is Level, so both Running and Level start out forced.
        var online = await Online.Start(12223, controller => controller.Programs[1].Children[0].Forced = true);
        var counter = await online.Read("Counter");
        var running = await online.Read("Running");
        var level = await online.Read("Level");

        await online.Send(new VariableValueChangedEvent(counter.UniqueId, "5", false, false));
        // Running is prepared with a force mark, so it stays forced after writing. Level is
        // prepared without one and ends up unforced.
        await online.Send(new VariableValueChangedEvent(running.UniqueId, "FALSE", false, true));
        await online.Send(new VariableValueChangedEvent(level.UniqueId, "9", false, false));
        await online.Host.WaitFor<VariableReadyToWriteToDeviceEvent>(3);
        await online.Send(new WriteAllPreparedValuesCommand());

        await online.Host.WaitFor<AllPreparedValuesWrittenEvent>();
        // One written event is expected for each of the three prepared values.
        await online.Host.WaitFor<VariableWrittenEvent>(3);
        Assert.Equal(("5", false), (online.OnDevice("Counter").Value, online.OnDevice("Counter").Forced));
        Assert.Equal(("FALSE", true), (online.OnDevice("Running").Value, online.OnDevice("Running").Forced));
        Assert.Equal(("9", false), (online.OnDevice("Level").Value, online.OnDevice("Level").Forced));
        // Running is still forced, so no all-unforced event may appear yet.
        Assert.Empty(online.Host.All<AllVariablesUnforcedEvent>());

        // Preparing Running unforced and writing it clears the last forced value, so the
        // all-unforced event follows.
        await online.Send(new VariableValueChangedEvent(running.UniqueId, "TRUE", false, false));
        await online.Send(new WriteAllPreparedValuesCommand());
        await online.Host.WaitFor<AllVariablesUnforcedEvent>();
        Assert.Equal(("TRUE", false), (online.OnDevice("Running").Value, online.OnDevice("Running").Forced));
    }

    [Fact]
    public async Task AResetPreparedValueIsDroppedAndAllUnforcedComesWithTheLastForcedMark()
    {
        var online = await Online.Start(12224);
        var counter = await online.Read("Counter");
        var level = await online.Read("Level");
        await online.Send(new VariableValueChangedEvent(counter.UniqueId, "1", false, true));
        await online.Send(new VariableValueChangedEvent(level.UniqueId, "2", false, true));
        await online.Host.WaitFor<VariableReadyToWriteToDeviceEvent>(2);

        // Resetting Counter still leaves Level prepared with a force mark, so neither event may
        // appear. Resetting Level then removes the last prepared value and the last mark.
        await online.Send(new VariableValueWasResetEvent(counter.UniqueId));
        await Task.Delay(300);
        Assert.Empty(online.Host.All<AllVariablesUnforcedEvent>());
        Assert.Empty(online.Host.All<AllPreparedValuesWrittenEvent>());
        await online.Send(new VariableValueWasResetEvent(level.UniqueId));
        // Running is still forced in the fixture, yet this event follows here from the prepared
        // force marks alone.
        await online.Host.WaitFor<AllVariablesUnforcedEvent>();
        await online.Host.WaitFor<AllPreparedValuesWrittenEvent>();

        await online.Send(new WriteAllPreparedValuesCommand());
        await Task.Delay(300);
        // The reset values were dropped, so writing all prepared values changes nothing and
        // publishes no written event.
        Assert.Equal(("0", "3"), (online.OnDevice("Counter").Value, online.OnDevice("Level").Value));
        Assert.Empty(online.Host.All<VariableWrittenEvent>());
    }

    [Fact]
    public async Task ResettingForcingRemovesTheVariableFromTheForceList()
    {
        var online = await Online.Start(12225, controller => controller.Programs[1].Children[0].Forced = true);
        var running = await online.Read("Running");
        var level = await online.Read("Level");

        // Level is still forced after Running is reset, so all-unforced comes only with the second
        // reset.
        await online.Send(new VariableForcingResetEvent(running.UniqueId));
        await Task.Delay(300);
        Assert.False(online.OnDevice("Running").Forced);
        Assert.Empty(online.Host.All<AllVariablesUnforcedEvent>());
        await online.Send(new VariableForcingResetEvent(level.UniqueId));
        await online.Host.WaitFor<AllVariablesUnforcedEvent>();
        Assert.False(online.OnDevice("Level").Forced);

        // Resetting forcing on a variable that is no longer forced is expected to raise
        // InvalidOperationException in the host.
        await online.Send(new VariableForcingResetEvent(level.UniqueId));
        Assert.IsType<InvalidOperationException>(await online.Host.WaitForError());
    }

    [Fact]
    public async Task UnforcingAllClearsTheForceList()
    {
        var online = await Online.Start(12226, controller => controller.Programs[1].Children[0].Forced = true);

        await online.Send(new UnforceAllVariablesCommand());

        await online.Host.WaitFor<AllVariablesUnforcedEvent>();
        Assert.False(online.OnDevice("Running").Forced || online.OnDevice("Level").Forced);
    }

    [Fact]
    public async Task DisablingClosesTheSessionAndCompletesTheChannel()
    {
        var online = await Online.Start(12227);

        await online.Send(new DisableOnlineModeCommand());

        // ReadAllAsync finishes only once the channel is completed, so this loop proves that
        // disabling completes it. The 5-second bound turns a channel that stays open into a
        // failure.
        await Task.Run(async () =>
        {
            await foreach (var _ in online.Values.Reader.ReadAllAsync()) { }
        }).WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(online.Controller.HasOpenSession);
        // A fresh enable after disabling succeeds. Of the two disables that follow, the second
        // finds online mode already off and raises InvalidOperationException, and no session is
        // left open.
        Assert.True((await online.Host.Ask(Enable("12", "Main"))).IsSuccess);
        await online.Send(new DisableOnlineModeCommand());
        await online.Send(new DisableOnlineModeCommand());
        Assert.IsType<InvalidOperationException>(await online.Host.WaitForError());
        Assert.False(online.Controller.HasOpenSession);
    }
}
