// Stand-in for the controller's communication library. A controller is a device and is not rebuilt:
// this plain stand-in simulates controllers in memory, loaded from a JSON device file with
// PLCCommunicationLibrary.LoadDevices, and writes a line to standard error for each change it
// makes to a controller.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PlcCommunicationLibrary.Domain;
using PlcCommunicationLibrary.Public.Exceptions;
using PlcCommunicationLibrary.Public.ServiceSymbols;

namespace PlcCommunicationLibrary.Public
{
    public interface IPLCCommunicationLibrary
    {
        Task<PlcCommunicationSession> Login(string username, string password, IPAddress ipAddress, int port,
            DeviceInfo deviceInfo, TimeSpan timeout, CancellationToken token);
        Task Logout(PlcCommunicationSession session, CancellationToken token);
        Task<IPlcInfo> IsConnected(IPAddress ipAddress, int port, TimeSpan timeout, CancellationToken token);
        Task<bool> HasRunnedApplication(PlcCommunicationSession session, CancellationToken token);
        Task StopWithoutDebug(PlcCommunicationSession session, CancellationToken token);
        Task RunWithoutDebug(PlcCommunicationSession session, CancellationToken token);
        Task<bool> IsAutorunMode(PlcCommunicationSession session, CancellationToken token);
        Task<IApplicationInformation> AskApplicationInformation(PlcCommunicationSession session, TimeSpan timeout,
            CancellationToken token);
    }

    public sealed class PLCCommunicationLibrary : IPLCCommunicationLibrary
    {
        private static readonly ConcurrentDictionary<(string Address, int Port), SimulatedController> Controllers = new();

        /// <summary>
        /// Reads a JSON array of controllers and puts each at its address and port, in place of any
        /// controller there before.
        /// </summary>
        public static IReadOnlyList<SimulatedController> LoadDevices(string path)
        {
            var controllers = JsonSerializer.Deserialize<List<SimulatedController>>(File.ReadAllText(path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
            foreach (var controller in controllers)
            {
                foreach (var program in controller.Programs)
                {
                    program.Area = AreaKind.Program;
                    program.TypeName = program.Name;
                }
                Controllers[(IPAddress.Parse(controller.Address).ToString(), controller.Port)] = controller;
            }
            return controllers;
        }

        /// <summary>A controller that takes no calls lets the caller wait out its timeout, as a real link does.</summary>
        public async Task<IPlcInfo> IsConnected(IPAddress ipAddress, int port, TimeSpan timeout, CancellationToken token)
        {
            var controller = Find(ipAddress, port);
            if (controller.Answering) return controller;
            await Task.Delay(timeout, token);
            throw new CommunicationTimeoutException($"No answer from {ipAddress}:{port} within {timeout}.");
        }

        public Task<PlcCommunicationSession> Login(string username, string password, IPAddress ipAddress, int port,
            DeviceInfo deviceInfo, TimeSpan timeout, CancellationToken token)
        {
            var controller = Find(ipAddress, port);
            lock (controller)
            {
                if (username != controller.User || password != controller.Password)
                    throw new WrongSessionException("Wrong user name or password.");
                if (controller.Session is not null)
                    throw new SingleSessionViolationException("Another session is open on the controller.");
                controller.Session = new PlcCommunicationSession(controller);
                controller.Log($"session opened for {username}");
                return Task.FromResult(controller.Session);
            }
        }

        public Task Logout(PlcCommunicationSession session, CancellationToken token) => Use(session, controller =>
        {
            controller.Session = null;
            controller.Log("session closed");
            return true;
        });

        public Task<bool> HasRunnedApplication(PlcCommunicationSession session, CancellationToken token) =>
            Use(session, controller => controller.ApplicationRunning);

        public Task StopWithoutDebug(PlcCommunicationSession session, CancellationToken token) =>
            Use(session, controller => controller.SetRunning(false));

        public Task RunWithoutDebug(PlcCommunicationSession session, CancellationToken token) =>
            Use(session, controller => controller.SetRunning(true));

        public Task<bool> IsAutorunMode(PlcCommunicationSession session, CancellationToken token) =>
            Use(session, controller => controller.AutoRun);

        public Task<IApplicationInformation> AskApplicationInformation(PlcCommunicationSession session,
            TimeSpan timeout, CancellationToken token) =>
            Use<IApplicationInformation>(session, controller => controller);

        private static SimulatedController Find(IPAddress ipAddress, int port)
        {
            if (port is < 0 or > 65535) throw new WrongInputDataException($"Port {port} is out of range.");
            if (Controllers.TryGetValue((ipAddress.ToString(), port), out var controller) && controller.Reachable)
                return controller;
            throw new CommunicationTimeoutException($"No controller answers at {ipAddress}:{port}.");
        }

        /// <summary>Runs an action of an open session on its controller.</summary>
        internal static Task<T> Use<T>(PlcCommunicationSession session, Func<SimulatedController, T> action)
        {
            var controller = session.Controller;
            lock (controller)
            {
                if (controller.Session != session) throw new WrongSessionException("The session is closed.");
                if (!controller.Reachable)
                    throw new CommunicationTimeoutException($"No controller answers at {controller.Address}:{controller.Port}.");
                return Task.FromResult(action(controller));
            }
        }
    }

    /// <summary>A simulated controller as the device file describes it; its state changes as the module works on it.</summary>
    public sealed class SimulatedController : IPlcInfo, IApplicationInformation
    {
        public string Address { get; set; } = "127.0.0.1";
        public int Port { get; set; }
        public string User { get; set; } = "";
        public string Password { get; set; } = "";
        public string Hostname { get; set; } = "";
        public string FirmwareVersion { get; set; } = "";
        public string Model { get; set; } = "";
        public string Modification { get; set; } = "";
        public bool ApplicationRunning { get; set; }
        public bool AutoRun { get; set; }
        public string ProjectId { get; set; } = "";
        public string ProjectRevision { get; set; } = "";
        public List<SimulatedVariable> Programs { get; set; } = [];

        /// <summary>False takes the controller off the network until it is set again.</summary>
        public bool Reachable { get; set; } = true;

        /// <summary>False keeps the controller on the network, but IsConnected gets no answer from it.</summary>
        public bool Answering { get; set; } = true;

        public Dictionary<string, byte[]> Files { get; } = new();
        public bool HasOpenSession => Session is not null;
        internal PlcCommunicationSession? Session { get; set; }

        bool IPlcInfo.IsRunning => ApplicationRunning;
        string IApplicationInformation.ProjectID => ProjectId;

        internal bool SetRunning(bool running)
        {
            ApplicationRunning = running;
            Log(running ? "application started" : "application stopped");
            return true;
        }

        internal void Log(string change) => Console.Error.WriteLine($"[controller {Address}:{Port}] {change}");
    }
}

namespace PlcCommunicationLibrary.Public.Exceptions
{
    public sealed class CommunicationTimeoutException(string message) : Exception(message);

    public sealed class WrongInputDataException(string message) : Exception(message);

    public sealed class SingleSessionViolationException(string message) : Exception(message);

    public sealed class WrongSessionException(string message) : Exception(message);
}
