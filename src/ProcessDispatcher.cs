/*
 * Keeps the current settings, the last reported device info, the polling state and the token of
 * the live polling loop. StartDevicePollingCommand resets that state and hands a full connect,
 * login and auto-run check to the poll service. ContinuePolling messages then either run the next
 * poll or, after a pause or stop, end the loop. Each PollingResult is compared with the stored
 * info, so the bus gets connected or disconnected events only on change. Write commands use the
 * current settings, each with its own cancellation source.
 */
using System.Threading;
using System.Threading.Tasks;
using AgentModel;
using AgentModel.Contract;
using AgentModel.Implementations;
using FunctionalProgramming;
using MessageBus;
using DeviceCommunication.Messages;
using DeviceCommunication.Messages.Commands;
using DeviceCommunication.Messages.Events;
using Task = System.Threading.Tasks.Task;

namespace DeviceCommunication;

internal class ProcessDispatcher : BaseReplyAgent
{
    private readonly IWriteProjectToDeviceService _writeProjectToDeviceService;
    private readonly IPollDeviceService _pollDeviceService;
    private readonly ICancellationAgent _cancellationManager;
    private readonly IMessageBus _messageBus;
    private DeviceSetting _deviceSetting;
    private DeviceInfo _deviceInfo;
    /// <summary>
    /// This is read only when a ContinuePolling arrives, so Pause and Stop take effect at the next
    /// cycle boundary and never interrupt a running poll.
    /// </summary>
    private DevicePollingState _devicePollingState;
    /// <summary>
    /// Holds the token of the latest start or cycle; each one overwrites it, and a ContinuePolling
    /// that carries any other token is dropped.
    /// </summary>
    private CancellationToken _pollingToken;

    public ProcessDispatcher(IAgent<System.Exception> errorHandler,
        IAgent<LogMessage> logAgent,
        IWriteProjectToDeviceService writeProjectToDeviceService,
        IPollDeviceService pollDeviceService,
        ICancellationAgent cancellationManager,
        IMessageBus messageBus) : base(errorHandler, null, logAgent)
    {
        _writeProjectToDeviceService = writeProjectToDeviceService;
        _pollDeviceService = pollDeviceService;
        _cancellationManager = cancellationManager;
        _messageBus = messageBus;
        _deviceSetting = new DeviceSetting(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
        _deviceInfo = default;

        RegisterHandler<WriteProjectToDeviceCommand>(Handle);
        RegisterHandler<WriteToDevice>(Handle);
        RegisterHandler<StartDevicePollingCommand>(Handle);
        RegisterHandler<UpdateDeviceSetting>(Handle);
        RegisterHandler<ContinuePolling>(Handle);
        RegisterHandler<PollingResult>(Handle);
        RegisterHandler<PauseDevicePollingCommand>(Handle);
        RegisterHandler<StopDevicePollingCommand>(Handle);

        RegisterAskHandler<GetDeviceSetting, DeviceSetting>(Handle);
    }

    private void Handle(PauseDevicePollingCommand c)
    {
        _devicePollingState = DevicePollingState.Paused;
    }

    private void Handle(StopDevicePollingCommand c)
    {
        _devicePollingState = DevicePollingState.Stopped;
    }

    private Task Handle(PollingResult result)
    {
        // A regular poll cycle reports the auto-run flag as Prelude.None, so GetOrElse keeps the
        // flag from the stored info, which is the one the start check read after login.
        var deviceInfo = new DeviceInfo(
            result.DeviceInfo?.DeviceName,
            result.DeviceInfo?.DeviceVersion,
            result.DeviceInfo?.DeviceModel,
            result.DeviceInfo?.DeviceModification,
            result.Error?.ErrorTitle,
            result.Error?.ErrorMessage,
            result.IsAutorunMode.GetOrElse(_deviceInfo.IsAutorunMode),
            result.DeviceInfo?.IsApplicationRunning ?? false);

        // A result equal to the stored info publishes nothing and is not stored, so the bus sees
        // only changes between polls.
        if (deviceInfo.Equals(_deviceInfo)) return Task.CompletedTask;
        _deviceInfo = deviceInfo;

        if (!deviceInfo.IsFailure)
        {
            return _messageBus.Send(new DeviceConnectedEvent(
                deviceInfo.DeviceName,
                deviceInfo.DeviceVersion,
                deviceInfo.DeviceModel,
                deviceInfo.DeviceModification,
                deviceInfo.IsAutorunMode,
                _deviceSetting.IpAddress,
                _deviceSetting.Port,
                _deviceSetting.User,
                _deviceSetting.Password,
                deviceInfo.IsApplicationRunning));
        }

        return _messageBus.Send(new DeviceDisconnectedEvent(
            deviceInfo.ErrorMessage,
            deviceInfo.ErrorTitle,
            _deviceSetting.IpAddress,
            _deviceSetting.Port,
            _deviceSetting.User,
            _deviceSetting.Password));
    }

    private Task Handle(WriteToDevice c)
    {
        // The agent passes itself as the reply target, and the write runs with the settings
        // current at the moment the command is handled.
        return _cancellationManager.CreateCancellationSource().Using(cancellation =>
            _writeProjectToDeviceService.Write(new WriteProjectToDeviceService.WriteFiles(
                _deviceSetting, 
                c.Data, 
                c.FilesNames, 
                c.Header, 
                this,
                cancellation.Token)));
    }

    private Task Handle(ContinuePolling c)
    {
        // Only the loop of the latest start or cycle goes on: a cycle that an older loop left
        // pending when polling was started again ends here.
        if (c.Token != _pollingToken) return Task.CompletedTask;

        // Paused and Stopped both clear _deviceInfo and end the loop by not calling Poll; only
        // Paused announces this on the bus.
        switch (_devicePollingState)
        {
            case DevicePollingState.Stopped:
                _deviceInfo = default;
                return Task.CompletedTask;
            case DevicePollingState.Paused:
                _deviceInfo = default;
                return _messageBus.Send(new DevicePollingPausedEvent(
                    _deviceSetting.IpAddress,
                    _deviceSetting.Port,
                    _deviceSetting.User,
                    _deviceSetting.Password));
        }

        // Each cycle gets a new cancellation source, and its token becomes _pollingToken, so the
        // ContinuePolling that this cycle schedules passes the check above.
        return _cancellationManager.CreateCancellationSource().Using(cancellation =>
            c.Poll.Invoke(new DeviceAddress(_deviceSetting.IpAddress, _deviceSetting.Port), Self, _pollingToken = cancellation.Token));
    }

    /// <summary>
    /// Only the settings change here; the running loop picks them up at its next cycle, because
    /// each cycle builds its DeviceAddress from _deviceSetting.
    /// </summary>
    private void Handle(UpdateDeviceSetting c)
    {
        _deviceSetting = c.Setting;
    }

    private Task Handle(StartDevicePollingCommand c)
    {
        _deviceInfo = default;
        _deviceSetting = new DeviceSetting(c.Login, c.Password, c.IpAddress, c.Port, c.TargetId, c.TargetVersion, c.Modification);
        _devicePollingState = DevicePollingState.Started;

        // The started event and the first full check run together. Assigning _pollingToken before
        // the check starts turns away any cycle still pending from an earlier loop.
        return Task.WhenAll(
            _messageBus.Send(new DevicePollingStartedEvent(c.IpAddress)),
            _cancellationManager.CreateCancellationSource().Using(cancellation =>
                _pollDeviceService.Handle(new StartPolling(
                    new DeviceAddress(_deviceSetting.IpAddress, _deviceSetting.Port),
                    new DeviceInformation(c.TargetId, c.TargetVersion, c.Modification),
                    Self,
                    c.Login,
                    c.Password,
                    OnPollingFailed,
                    _pollingToken = cancellation.Token))));
    }

    private Task Handle(WriteProjectToDeviceCommand c)
    {
        return _cancellationManager.CreateCancellationSource().Using(cancellation =>
            _writeProjectToDeviceService.WriteWithSettingCheck(new WriteProjectToDeviceService.WriteFiles(
                _deviceSetting, 
                c.Files,
                c.FileNames,
                c.Header,
                this,
                cancellation.Token)));
    }

    /// <summary>
    /// A failed start check arrives here instead of as a PollingResult. No next cycle is scheduled
    /// after it, so polling resumes only after another StartDevicePollingCommand.
    /// </summary>
    private Task OnPollingFailed(DeviceInfo info)
    {
        _deviceInfo = info;
        return _messageBus.Send(new StartPollingFailedEvent(
            info.ErrorMessage,
            info.ErrorTitle,
            _deviceSetting.IpAddress,
            _deviceSetting.Port,
            _deviceSetting.User,
            _deviceSetting.Password));
    }

    private DeviceSetting Handle(GetDeviceSetting c) => _deviceSetting;
}
