using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using AgentModel.Contract;
using DeviceCommunication.Messages;
using FunctionalProgramming;
using PlcCommunicationLibrary.Public;
using static DeviceCommunication.Properties.Resources;

namespace DeviceCommunication;

internal class PollDeviceService : IPollDeviceService
{
    private readonly IRpcJsonCommunication _rpcJsonCommunication;
    private readonly IDelayService _delayService;

    public PollDeviceService(
        IRpcJsonCommunication rpcJsonCommunication,
        IDelayService delayService)
    {
        _rpcJsonCommunication = rpcJsonCommunication;
        _delayService = delayService;
    }

    public Task Handle(StartPolling c)
    {
        var token = c.Token;
        var onPollingFailure = c.OnPollingFailure;
        var sender = c.Sender;
        var settings = new DeviceSetting(
            c.Login,
            c.Password,
            c.Address.IpAddress,
            c.Address.Port,
            c.DeviceInformation.TargetId,
            c.DeviceInformation.TargetVersion,
            c.DeviceInformation.Modification);

        // The chain stops at the first failing step, so login is tried only after the device
        // answers, and the auto-run flag is read only with a live session that is then logged out
        // again, whether the read succeeds or fails.
        return ParseSetting(settings.IpAddress, settings.Port)
            .Bind(tuple => _rpcJsonCommunication.IsConnected(tuple.Ip, tuple.Port, token), token)
            .Bind(
                plcInfo => _rpcJsonCommunication
                    .Login(settings, token)
                    .Bind(
                        session => _rpcJsonCommunication
                            .IsAutoRunEnabled(session, token)
                            .OnFailure(_ => _rpcJsonCommunication.Logout(session, token), token)
                            .Bind(
                                isAutoRunEnabled => _rpcJsonCommunication
                                    .Logout(session, token)
                                    .Map(_ => (isAutoRunEnabled, plcInfo), token),
                                token),
                        token),
                token)
            .Match(
                async tuple =>
                {
                    // Only a full success reports a result and schedules the next poll; any
                    // failure ends this polling chain after reporting through the failure
                    // callback.
                    await sender.Send(
                        PollingResult.AsSuccessful(
                            tuple.plcInfo.Hostname,
                            tuple.plcInfo.FirmwareVersion,
                            tuple.plcInfo.Model,
                            tuple.plcInfo.Modification,
                            tuple.plcInfo.IsRunning,
                            tuple.isAutoRunEnabled));
                    // The next cycle is not awaited here, so this handler returns while the
                    // two-second wait runs in the background.
                    StartNext(sender, token);
                },
                exception => exception switch
                {
                    PlcCommunicationLibrary.Public.Exceptions.CommunicationTimeoutException =>
                        onPollingFailure.Invoke(new DeviceInfo(CommunicationTimeoutErrorTitle,
                            CheckCredentionalsErrorMessage)),
                    PlcCommunicationLibrary.Public.Exceptions.WrongInputDataException =>
                        onPollingFailure.Invoke(new DeviceInfo(WrongInputDataErrorTitle, WrongInputDataErrorMessage)),
                    OperationCanceledException => Task.CompletedTask, // ignore cancellation
                    _ => onPollingFailure.Invoke(new DeviceInfo(ConnectionErrorTitle, exception.Message))
                },
                token);
    }

    /// <summary>
    /// Waits 2000 ms and then asks the sender to run Poll again, which gives the fixed two-second
    /// polling interval. The message carries this cycle's token, so the sender can tell its loop.
    /// </summary>
    private void StartNext(IAgent sender, CancellationToken token)
    {
        _delayService
            .Delay(2000, token)
            .ContinueWith(_ => sender.Send(new ContinuePolling(Poll, token)));
    }

    /// <summary>
    /// One polling cycle: the device at the address is asked whether it answers, the outcome goes to
    /// the sender as a PollingResult (a success keeps the last auto-run flag), and unless cancelled
    /// the next cycle is scheduled.
    /// </summary>
    private Task Poll(DeviceAddress address, IAgent sender, CancellationToken token)
    {
        return ParseSetting(address.IpAddress, address.Port)
            .Bind(tuple => _rpcJsonCommunication.IsConnected(tuple.Ip, tuple.Port, token), token)
            .Match(
                plcInfo => sender.Send(PollingResult.AsSuccessful(
                    plcInfo.Hostname,
                    plcInfo.FirmwareVersion,
                    plcInfo.Model,
                    plcInfo.Modification,
                    plcInfo.IsRunning,
                    Prelude.None)),
                exception => exception is OperationCanceledException
                    ? Task.CompletedTask
                    : sender.Send(PollingResult.AsFailure(ConnectionErrorTitle, exception.Message)),
                token)
            .Then(() =>
            {
                if (!token.IsCancellationRequested) StartNext(sender, token);
            });
    }

    /// <summary>
    /// Checks the address and port text before any network call, so bad input fails at once with a
    /// readable error instead of a communication failure.
    /// </summary>
    private static Result<(IPAddress Ip, int Port)> ParseSetting(string ip, string port)
    {
        if (!IPAddress.TryParse(ip, out var ipAddress))
            return new Result<(IPAddress Ip, int Port)>(new InvalidOperationException(InvalidIpAddress));

        // Only the integer format is checked here; a number outside the valid port range still
        // passes.
        if (!int.TryParse(port, out var portNumber))
            return new Result<(IPAddress Ip, int Port)>(new InvalidOperationException(InvalidPort));
        return (ipAddress, portNumber);
    }
}
