using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AgentModel.Contract;
using AgentModel.Implementations;
using DeviceCommunication.Messages.Commands;
using MessageBus;
using MessageBus.MessageHeaders;
using PlcCommunicationLibrary.Public;

namespace DeviceCommunication.Tests;

/// <summary>
/// Plays the host's part: builds the bus, the agents and the return address as a host does, loads
/// the module through CompositionRoot and records every message the module sends and every error.
/// </summary>
internal sealed class TestHost : IMessageEndPoint, IAgent<Exception>, IAgent<LogMessage>
{
    private readonly List<Message> _messages = new();
    private readonly List<Exception> _errors = new();
    private readonly ReturnAddress _returnAddress = new();

    public TestHost()
    {
        Bus.Register(new CompositionRoot(Bus, this, this, new CancellationAgent(), _returnAddress));
        Bus.Register(this);
    }

    public MessageBroker Bus { get; } = new();

    /// <summary>Loads stubs/device.json with its controller moved to the given port.</summary>
    public static SimulatedController Controller(int port)
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, File.ReadAllText("device.json").Replace("11740", port.ToString()));
        return PLCCommunicationLibrary.LoadDevices(path).Single();
    }

    public Task Start(int port, string password = "secret", string ip = "127.0.0.1", string portText = "") =>
        Bus.Send(new StartDevicePollingCommand("admin", password, ip, portText == "" ? port.ToString() : portText,
            "target", "1.0", "M02"));

    /// <summary>Sends the command that the header makes and waits for the result on its channel.</summary>
    public async Task<T> Ask<T>(Func<ReturnAddressHeader<T>, Message> command)
    {
        var result = new TaskCompletionSource<T>();
        await Bus.Send(command(_returnAddress.CreateHeader(_returnAddress.CreateSingleMessageChannel<T>(value =>
        {
            result.SetResult(value);
            return Task.CompletedTask;
        }))));
        return await result.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    public List<T> All<T>()
    {
        lock (_messages) return _messages.OfType<T>().ToList();
    }

    public List<Exception> Errors()
    {
        lock (_errors) return _errors.ToList();
    }

    /// <summary>Waits until the count-th message of the type has come and returns it.</summary>
    public async Task<T> WaitFor<T>(int count = 1, double seconds = 10)
    {
        for (var waited = 0; waited < seconds * 1000; waited += 20)
        {
            var all = All<T>();
            if (all.Count >= count) return all[count - 1];
            await Task.Delay(20);
        }
        throw new TimeoutException($"No {typeof(T).Name} number {count} came.");
    }

    public async Task<Exception> WaitForError()
    {
        for (var waited = 0; waited < 10000 && Errors().Count == 0; waited += 20) await Task.Delay(20);
        return Errors().First();
    }

    Task IMessageEndPoint.Handle(Message command)
    {
        lock (_messages) _messages.Add(command);
        return Task.CompletedTask;
    }

    bool IMessageEndPoint.CanHandle(Event @event) => true;

    Task IMessageEndPoint.UnhandledError(Exception exception) => ((IAgent<Exception>)this).Send(exception);

    Task IAgent<Exception>.Send(Exception message)
    {
        lock (_errors) _errors.Add(message);
        return Task.CompletedTask;
    }

    Task IAgent<LogMessage>.Send(LogMessage message) => Task.CompletedTask;
}
