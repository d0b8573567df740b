// The host's part, played by a console program: it loads the simulated controllers of a device
// file, builds the host's side of the bus, loads the module through CompositionRoot and turns each
// line of standard input into a bus message (see the README). It prints every message the module
// sends, every result on a header's channel, errors and log lines.
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading.Channels;
using System.Threading.Tasks;
using AgentModel.Contract;
using AgentModel.Implementations;
using DeviceCommunication;
using DeviceCommunication.Messages.Commands;
using DeviceCommunication.Messages.Commands.OnlineMode;
using EditorModule.Messages.OnlineMode;
using JalmenexAlta.Messages.Commands;
using MessageBus;
using MessageBus.MessageHeaders;
using PlcCommunicationLibrary.Public;
using PluginsBridge.Messages.Events.OnlineMode;

// The first command-line argument names the device file; without one, a path relative to the
// working directory is read.
PLCCommunicationLibrary.LoadDevices(args.Length > 0 ? args[0] : "stubs/device.json");
var host = new Host();
var bus = new MessageBroker();
var returnAddress = new ReturnAddress();
// The host object fills both agent parameters, since it implements the error agent and the log
// agent alike.
bus.Register(new CompositionRoot(bus, host, host, new CancellationAgent(), returnAddress));
bus.Register(host);

// Maps each program name to the component id made for it by the last programs line that named it.
var programIds = new Dictionary<string, Guid>();
// Holds the last value printed for each variable name; Show tasks write it while the input loop
// reads it through Id, so every access takes the lock.
var variables = new Dictionary<string, OnlineVariable>();

// Each call makes a fresh one-result channel, so every command that returns a result gets its own
// header, and that result is printed.
ReturnAddressHeader<T> Header<T>() => returnAddress.CreateHeader(returnAddress.CreateSingleMessageChannel<T>(result =>
{
    Console.WriteLine($"result: {result}");
    return Task.CompletedTask;
}));

// Resolves a variable name as printed on an online line; a name not yet seen throws
// KeyNotFoundException, which the input loop reports.
Guid Id(string name)
{
    lock (variables) return variables[name].UniqueId;
}

// Prints the values arriving on one program set's channel until its writer completes it.
async Task Show(Channel<OnlineVariable> channel)
{
    await foreach (var variable in channel.Reader.ReadAllAsync())
    {
        lock (variables)
        {
            // A repeat of the stored value and forced flag is skipped, so only changes print; a
            // change in HasChildren alone is not printed.
            if (variables.TryGetValue(variable.Name, out var old) && old.Value == variable.Value &&
                old.IsForced == variable.IsForced) continue;
            variables[variable.Name] = variable;
        }
        Console.WriteLine($"online: {variable.Name} = {variable.Value}{(variable.IsForced ? " (forced)" : "")}" +
                          $"{(variable.HasChildren ? " (has children)" : "")}");
    }
    Console.WriteLine("online: channel completed");
}

while (Console.ReadLine() is { } line)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    // Optional words read as an empty string, while words[index] on a missing required word throws
    // IndexOutOfRangeException.
    string Word(int index) => index < words.Length ? words[index] : "";
    // Only the exception kinds in the filter below are reported and the loop goes on; any other
    // exception ends the program.
    try
    {
        switch (words[0])
        {
            case "start":
                // The line reads start, ip, port, login, password, then up to three optional
                // words, so words[3] and words[4] fill the first two parameters.
                await bus.Send(new StartDevicePollingCommand(words[3], words[4], words[1], words[2], Word(5), Word(6), Word(7)));
                break;
            case "pause":
                await bus.Send(new PauseDevicePollingCommand());
                break;
            case "stop":
                await bus.Send(new StopDevicePollingCommand());
                break;
            case "write":
                // Each word after write is a file path; bytes and name come from the same word, so
                // Files[i] matches FileNames[i], and a missing file's IOException is reported.
                await bus.Send(new WriteProjectToDeviceCommand(
                    words.Skip(1).Select(file => new ReadOnlyMemory<byte>(File.ReadAllBytes(file))).ToImmutableArray(),
                    words.Skip(1).Select(Path.GetFileName).ToImmutableArray()!,
                    Header<DeviceCommunication.Messages.CommandResults.WriteProjectToDeviceResult>()));
                break;
            case "settings":
                // Answers the last settings request the module sent; before any request
                // LastSettingsView is null and the NullReferenceException is reported.
                await host.LastSettingsView!.Header.ResultChannel.Send(
                    new ShowDeviceConnectionSettingViewResult(Word(1), Word(2), Word(3), Word(4)));
                break;
            case "online":
                // Expects online, a project Guid, a revision and program names; a malformed Guid
                // gives a FormatException.
                await bus.Send(new EnableOnlineModeCommand(Guid.Parse(words[1]), words[2], [.. words.Skip(3)],
                    Header<DeviceCommunication.Messages.CommandResults.EnableOnlineModeResult>()));
                break;
            case "offline":
                await bus.Send(new DisableOnlineModeCommand());
                break;
            case "programs":
                // Each programs line gets its own channel, and new ids replace earlier ones for
                // the same names; Show is not awaited, so input keeps being read while values
                // arrive.
                var channel = Channel.CreateUnbounded<OnlineVariable>();
                foreach (var program in words.Skip(1)) programIds[program] = Guid.NewGuid();
                _ = Show(channel);
                await bus.Send(new ProgramsOnlineModeEnabledEvent([.. words.Skip(1)],
                    [.. words.Skip(1).Select(program => programIds[program])], channel));
                break;
            case "expand":
                // The first word must name a program from an earlier programs line; the rest are
                // variable names already printed.
                await bus.Send(new OnlineVariableCollectionChangedEvent([.. words.Skip(2).Select(Id)], programIds[words[1]]));
                break;
            case "set":
                // The now and forced flags are matched as whole words anywhere on the line.
                await bus.Send(new VariableValueChangedEvent(Id(words[1]), words[2], words.Contains("now"), words.Contains("forced")));
                break;
            case "writeall":
                await bus.Send(new WriteAllPreparedValuesCommand());
                break;
            case "reset":
                await bus.Send(new VariableValueWasResetEvent(Id(words[1])));
                break;
            case "unforce":
                await bus.Send(new VariableForcingResetEvent(Id(words[1])));
                break;
            case "unforceall":
                await bus.Send(new UnforceAllVariablesCommand());
                break;
            case "wait":
                // The invariant culture makes 0.5 mean half a second whatever the machine's
                // locale.
                await Task.Delay(TimeSpan.FromSeconds(double.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture)));
                break;
            default:
                Console.WriteLine($"unknown command: {words[0]}");
                break;
        }
    }
    catch (Exception exception) when (exception is IndexOutOfRangeException or KeyNotFoundException or FormatException
                                          or IOException or NullReferenceException)
    {
        Console.WriteLine($"cannot run '{line}': {exception.Message}");
    }
}

/// <summary>The host's endpoint, error agent and log agent: each prints what it gets.</summary>
internal sealed class Host : IMessageEndPoint, IAgent<Exception>, IAgent<LogMessage>
{
    /// <summary>
    /// Kept so a later settings line can answer this request's header.
    /// </summary>
    public ShowDeviceConnectionSettingViewCommand? LastSettingsView { get; private set; }

    public Task Handle(Message command)
    {
        if (command is ShowDeviceConnectionSettingViewCommand view) LastSettingsView = view;
        // What this program sends itself passes through here too; only the module's messages are printed.
        if (command.GetType().Namespace is { } space &&
            (space.StartsWith("DeviceCommunication.Messages.Commands") || space.StartsWith("PluginsBridge"))) return Task.CompletedTask;
        Console.WriteLine($"bus: {command}");
        return Task.CompletedTask;
    }

    public bool CanHandle(Event @event) => true;

    /// <summary>
    /// An unhandled error prints the same way as one sent to the error agent.
    /// </summary>
    public Task UnhandledError(Exception exception) => Send(exception);

    public Task Send(Exception message)
    {
        Console.WriteLine($"error: {message.GetType().Name}: {message.Message}");
        return Task.CompletedTask;
    }

    public Task Send(LogMessage message)
    {
        Console.WriteLine($"log: {message.Text}");
        return Task.CompletedTask;
    }
}
