/*
 * Routes bus messages to the component's two agents. The constructor registers a typed handler for
 * each command and plugin event. Polling and project writing go to the process dispatcher, while
 * online-mode commands and variable events go to the online mode agent. Exceptions passed to
 * UnhandledError go to the error handler.
 */
using System;
using System.Threading.Tasks;
using AgentModel.Contract;
using AgentModel.Implementations;
using DeviceCommunication.Messages.Commands;
using DeviceCommunication.Messages.Commands.OnlineMode;
using MessageBus;
using PluginsBridge.Messages.Events.OnlineMode;

namespace DeviceCommunication;

internal sealed class MessageAdapter : MessageEndPoint
{
    private readonly IAgent<Exception> _errorHandler;

    /// <summary>
    /// Both fields are IAgent, so the InjectAgent constraints on the constructor decide which
    /// binding each field receives; swapping them would misroute every message.
    /// </summary>
    private readonly IAgent _processDispatcher;
    private readonly IAgent _onlineMode;

    public MessageAdapter(
        IAgent<Exception> errorHandler, 
        [InjectAgent(InjectingAgentType.ProcessDispatcher)] IAgent processDispatcher, 
        [InjectAgent(InjectingAgentType.OnlineMode)] IAgent onlineMode)
    {
        _errorHandler = errorHandler;
        _processDispatcher = processDispatcher;
        _onlineMode = onlineMode;
        // Registration happens in the constructor, so every handler exists before CompositionRoot
        // forwards the first message. The generic argument selects which Handle overload is
        // registered.
        RegisterCommandHandler<WriteProjectToDeviceCommand>(Handle);
        RegisterCommandHandler<StartDevicePollingCommand>(Handle);
        RegisterCommandHandler<PauseDevicePollingCommand>(Handle);
        RegisterCommandHandler<StopDevicePollingCommand>(Handle);
        RegisterCommandHandler<EnableOnlineModeCommand>(Handle);
        RegisterCommandHandler<DisableOnlineModeCommand>(Handle);
        RegisterCommandHandler<UnforceAllVariablesCommand>(Handle);
        RegisterCommandHandler<WriteAllPreparedValuesCommand>(Handle);
        
        // Events from plugins are registered separately from commands, and all of them feed the
        // online mode agent.
        RegisterEventHandler<ProgramsOnlineModeEnabledEvent>(Handle);
        RegisterEventHandler<OnlineVariableCollectionChangedEvent>(Handle);
        RegisterEventHandler<VariableValueChangedEvent>(Handle);
        RegisterEventHandler<VariableValueWasResetEvent>(Handle);
        RegisterEventHandler<VariableForcingResetEvent>(Handle);
    }

    /// <summary>
    /// Each handler returns the agent's Send task directly, without awaiting or transforming it.
    /// </summary>
    private Task Handle(WriteProjectToDeviceCommand c) => _processDispatcher.Send(c);
    private Task Handle(StartDevicePollingCommand c) => _processDispatcher.Send(c);
    private Task Handle(PauseDevicePollingCommand c) => _processDispatcher.Send(c);
    private Task Handle(StopDevicePollingCommand c) => _processDispatcher.Send(c);
    private Task Handle(EnableOnlineModeCommand c) => _onlineMode.Send(c);
    private Task Handle(DisableOnlineModeCommand c) => _onlineMode.Send(c);
    private Task Handle(ProgramsOnlineModeEnabledEvent ev) => _onlineMode.Send(ev);
    private Task Handle(OnlineVariableCollectionChangedEvent ev) => _onlineMode.Send(ev);
    private Task Handle(UnforceAllVariablesCommand c) => _onlineMode.Send(c);
    private Task Handle(WriteAllPreparedValuesCommand c) => _onlineMode.Send(c);
    private Task Handle(VariableValueChangedEvent ev) => _onlineMode.Send(ev);
    private Task Handle(VariableValueWasResetEvent ev) => _onlineMode.Send(ev);
    private Task Handle(VariableForcingResetEvent ev) => _onlineMode.Send(ev);

    public override Task UnhandledError(Exception exception)
    {
        return _errorHandler.Send(exception);
    }
}
