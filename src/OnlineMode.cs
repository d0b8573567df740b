/*
 * Runs a device's online mode as a message-driven agent: it opens a communication session, polls
 * program variables into a channel, and writes or forces variable values on the device. The
 * handlers registered in the constructor share one optional session and four collections: polling
 * variables, values prepared for a deferred write, a local copy of the device force list, and the
 * set of prepared values that should be forced. Enabling must come first, and most other handlers
 * throw InvalidOperationException when no session exists. Programs must be announced before
 * variable-level messages can find their polling entries. Force-list changes go to the device
 * through SetForceList and are announced on the message bus when the list turns empty or
 * non-empty, and disabling logs out and resets all shared state.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using System.Threading.Tasks;
using AgentModel;
using AgentModel.Contract;
using AgentModel.Implementations;
using DeviceCommunication.Exceptions;
using DeviceCommunication.Messages;
using DeviceCommunication.Messages.Commands;
using DeviceCommunication.Messages.Commands.OnlineMode;
using DeviceCommunication.Messages.CommandResults;
using DeviceCommunication.Messages.Events.OnlineMode;
using DeviceCommunication.Properties;
using MessageBus;
using FunctionalProgramming;
using PlcCommunicationLibrary.Domain;
using EditorModule.Messages.OnlineMode;
using PlcCommunicationLibrary.Public.Exceptions;
using PlcCommunicationLibrary.Public.ServiceSymbols;
using PluginsBridge.Messages.Events.OnlineMode;

namespace DeviceCommunication;

internal sealed class OnlineMode : BaseAgent
{
    private readonly IEnableOnlineModeService _enableOnlineModeService;
    private readonly ICancellationAgent _cancellationAgent;
    private readonly IRpcJsonCommunication _rpcJsonCommunication;
    private readonly IAgent<Exception> _errorHandler;
    private readonly IDelayService _delayService;
    private readonly IPollOnlineVariableService _pollOnlineVariableService;
    private readonly IMessageBus _messageBus;

    /// <summary>
    /// Keyed by each polling variable's UniqueId. Entries created for a program's direct children
    /// use the program's component UId as both owner and component, which is how later code tells
    /// them apart from nested entries.
    /// </summary>
    private readonly Dictionary<Guid, PollingVariable> _pollingVariables = new();
    /// <summary>
    /// Values waiting for WriteAllPreparedValuesCommand, keyed by the UniqueId of the polling
    /// variable they belong to.
    /// </summary>
    private readonly Dictionary<Guid, PreparedValue> _preparedValues = new();

    /// <summary>
    /// Local copy of the device force list. Entries are found by reference equality of their
    /// Variable, and every change is sent to the device as a whole list.
    /// </summary>
    private FList<VariableValue> _forcedValuesOnDevice = [];

    /// <summary>
    /// UIds of prepared values that should end up forced when the prepared values are written;
    /// emptied after each bulk write.
    /// </summary>
    private readonly HashSet<Guid> _preparedForcedVariableUIds = new();

    /// <summary>
    /// None while offline; set on a successful enable and reset only after a successful logout.
    /// </summary>
    private Option<PlcCommunicationSession> _onlineSession = Prelude.None;
    /// <summary>
    /// Set when programs are announced; completed on logout or when nothing is left to poll.
    /// </summary>
    private Option<Channel<OnlineVariable>> _variableChannel = Prelude.None;

    public OnlineMode(
        IAgent<Exception> errorHandler,
        IAgent<LogMessage> logAgent,
        IEnableOnlineModeService enableOnlineModeService,
        ICancellationAgent cancellationAgent,
        IRpcJsonCommunication rpcJsonCommunication,
        IDelayService delayService,
        IPollOnlineVariableService pollOnlineVariableService,
        IMessageBus messageBus
    ) : base(errorHandler, logAgent)
    {
        _enableOnlineModeService = enableOnlineModeService;
        _cancellationAgent = cancellationAgent;
        _errorHandler = errorHandler;
        _rpcJsonCommunication = rpcJsonCommunication;
        _delayService = delayService;
        _pollOnlineVariableService = pollOnlineVariableService;
        _messageBus = messageBus;
        // Each Handle overload below serves exactly one of these message types.
        RegisterHandler<EnableOnlineModeCommand>(Handle);
        RegisterHandler<DisableOnlineModeCommand>(Handle);
        RegisterHandler<ProgramsOnlineModeEnabledEvent>(Handle);
        RegisterHandler<OnlineVariableCollectionChangedEvent>(Handle);
        RegisterHandler<ContinuePollVariables>(Handle);
        RegisterHandler<UnforceAllVariablesCommand>(Handle);
        RegisterHandler<WriteAllPreparedValuesCommand>(Handle);
        RegisterHandler<VariableValueChangedEvent>(Handle);
        RegisterHandler<VariableValueWasResetEvent>(Handle);
        RegisterHandler<VariableForcingResetEvent>(Handle);
    }

    /// <summary>
    /// The session is stored before polling so later handlers can use it; then the programs are
    /// polled, the device's current force list is read, and the reply reports whether any forced
    /// values were found. On failure, exceptions known to ToErrorData become a descriptive failure
    /// result, while any other exception goes to the error handler and a plain failure is returned.
    /// </summary>
    private Task Handle(EnableOnlineModeCommand c) =>
        TaskEx.Using(
            _cancellationAgent.CreateCancellationSource(),
            cancellation => _enableOnlineModeService
                .EnableOnlineMode(c.ProjectUId, c.ProjectRevision, cancellation.Token)
                .Match(
                    session => Prelude.Some().Tap(_ => _onlineSession = session)
                        .Map(_ => _pollOnlineVariableService.PollPrograms(session, c.ProgramNames))
                        .Tap(programs => UpdateForcedVariablesFromDevice(programs, session))
                        .Tap(_ => c.Header.ResultChannel.Send(EnableOnlineModeResult.AsSuccessfully(forcedValuesAppeared: !_forcedValuesOnDevice.IsEmpty)).AsTask())
                        .Ignore(),
                    ex => ToErrorData(ex).Match(
                        async errorData => await c.Header.ResultChannel.Send(EnableOnlineModeResult.AsFailure(errorData)),
                        async () =>
                        {
                            await _errorHandler.Send(ex);
                            await c.Header.ResultChannel.Send(EnableOnlineModeResult.AsFailure());
                        }
                    )
                )
        );

    /// <summary>
    /// Throws without a session. Only after a successful logout is the variable channel completed
    /// and all shared state reset; if logout fails, the exception goes to the error handler and the
    /// session and collections stay as they were.
    /// </summary>
    private Task Handle(DisableOnlineModeCommand c) =>
        _onlineSession.Match(
            session => TaskEx.Using(
                _cancellationAgent.CreateCancellationSource(),
                cancellation => _rpcJsonCommunication.Logout(session, cancellation.Token)
                    .Match(
                        _ => Prelude.Some(session)
                            .Tap(_ => _variableChannel.Tap(channel => channel.Writer.TryComplete()))
                            .Tap(
                                _ =>
                                {
                                    _onlineSession = Prelude.None;
                                    _variableChannel = Prelude.None;
                                    _preparedValues.Clear();
                                    _pollingVariables.Clear();
                                    _forcedValuesOnDevice = [];
                                    _preparedForcedVariableUIds.Clear();
                                }
                            )
                            .AsTask()
                            .Ignore(),
                        ex => _errorHandler.Send(ex)
                    )
            ),
            () => throw new InvalidOperationException()
        );

    /// <summary>
    /// Each child of each polled program becomes a polling variable with a fresh UniqueId. The
    /// channel is stored only after all entries exist, and ContinuePollVariables is sent last, so
    /// the first poll pass sees the complete set.
    /// </summary>
    private Task Handle(ProgramsOnlineModeEnabledEvent ev) =>
        _onlineSession.Match(
            session => _pollOnlineVariableService.PollPrograms(session, ev.ProgramNames)
                .Then(
                    programs => programs.ForEach(program => program.GetChildren().Then(variables => variables.ForEach(variable =>
                        Prelude.Some(FindProgramComponentUIdBy(program, ev.ProgramNames, ev.ProgramComponentUIds))
                            .Map(programComponentUId => new PollingVariable(Guid.NewGuid(), programComponentUId, programComponentUId, variable))
                            .Tap(pollingVariable => _pollingVariables[pollingVariable.UniqueId] = pollingVariable)
                    )))
                )
                .Then(() => _variableChannel = ev.VariableChannel)
                .Then(() => Self.Send(new ContinuePollVariables())),
            () => throw new InvalidOperationException()
        );

    /// <summary>
    /// Does nothing without a session. With no polling variables the channel is completed, ending
    /// the stream. Otherwise, while the channel is still open, each forced device value is mapped
    /// to its polling variable's UniqueId, one poll pass writes into the channel, and the delay
    /// service is called with 100; Self is handed to the poll service along with the data.
    /// </summary>
    private Task Handle(ContinuePollVariables c) =>
        _onlineSession.Tap(session => _pollingVariables.AsOption().IfElse(
                pollingVariables => pollingVariables.Count == 0,
                _ => _variableChannel.Tap(channel => channel.Writer.TryComplete()).AsTask(),
                _ => _variableChannel
                    .Where(channel => !channel.Reader.Completion.IsCompleted)
                    .Map(channel => (channel, forcedVariableUIds: _forcedValuesOnDevice.Aggregate(FList<Guid>.Empty,
                        (result, value) => FindPollingVariableBy(value.Variable).Match(
                            forced => result.AddFirst(forced.UniqueId),
                            () => result
                        )
                    )))
                    .Tap(
                        async tuple =>
                        {
                            await _pollOnlineVariableService.PollVariableValues(session, _pollingVariables.Values.ToImmutableArray(),
                                tuple.channel, tuple.forcedVariableUIds, Self);
                            await _delayService.Delay(100);
                        }
                    )
            )
        ).Ignore();

    /// <summary>
    /// Throws without a session. Stale nested entries of the component are removed before children
    /// of newly listed owners are added.
    /// </summary>
    private Task Handle(OnlineVariableCollectionChangedEvent ev) =>
        _onlineSession.ThrowIfNone<InvalidOperationException>()
            .Tap(_ => RemoveNotPollingVariables(ev.OwnerVariableUIds, ev.ComponentUId))
            .Tap(_ => AddNewVariablesToPollingBy(ev.OwnerVariableUIds))
            .Ignore();

    /// <summary>
    /// Nothing happens when no values are prepared. The force list is reconciled and sent before
    /// the values are written. The bus then gets AllPreparedValuesWrittenEvent and one
    /// VariableWrittenEvent per prepared value, and the prepared values are cleared only after
    /// those events are built from them.
    /// </summary>
    private Task Handle(WriteAllPreparedValuesCommand c) =>
        _onlineSession.ThrowIfNone<InvalidOperationException>()
            .Where(_ => _preparedValues.Count > 0)
            .Tap(UpdateAllForcedValuesOnDevice)
            .Tap(session => session.SymbolsIO.WriteValues(_preparedValues.Values.Select(preparedValue => preparedValue.Value)))
            .Tap(_ => _messageBus.Send(new AllPreparedValuesWrittenEvent()))
            .Map(_ => _preparedValues.Values.Select(prepared => new VariableWrittenEvent(prepared.VariableUId, prepared.ComponentUId)))
            .Tap(events => Task.WhenAll(events.Select(@event => _messageBus.Send(@event))))
            .Then(() => _preparedValues.Clear());

    /// <summary>
    /// The device force list is emptied first and the local copy afterwards, then the bus is told.
    /// </summary>
    private Task Handle(UnforceAllVariablesCommand c) =>
        _onlineSession.ThrowIfNone<InvalidOperationException>()
            .Tap(session => session.SymbolsIO.SetForceList(Array.Empty<VariableValue>()))
            .Then(() => _forcedValuesOnDevice = [])
            .Then(() => _messageBus.Send(new AllVariablesUnforcedEvent()));

    /// <summary>
    /// The variable must be polled, else InvalidOperationException. A value that fails to parse
    /// yields VariableValueParsingFailedEvent carrying the exception message. An immediate write
    /// updates this variable's force entry, writes the value, publishes VariableWrittenEvent and
    /// drops any pending prepared value. Otherwise the parsed value replaces the prepared one, and
    /// the variable is marked as prepared-forced only when IsForced, so a later unforced edit
    /// clears an earlier mark.
    /// </summary>
    private Task Handle(VariableValueChangedEvent ev) =>
        _pollingVariables.GetValueOrNone(ev.VariableUId).ThrowIfNone<InvalidOperationException>()
            .Tap(polling => Prelude.TryCatch(() => polling.Variable.Parse(ev.NewValue)).Match(
                    parsed => _onlineSession.ThrowIfNone<InvalidOperationException>().AsTask().IfElse(
                        _ => ev.IsWriteImmediately,
                        session => UpdateForcedValuesOnDeviceBySingleVariableChanging(parsed, ev.IsForced, session)
                            .Then(() => session.SymbolsIO.WriteValue(parsed))
                            .Then(() => _messageBus.Send(new VariableWrittenEvent(polling.UniqueId, polling.ComponentUId)))
                            .Then(() => RemovePreparedValueBy(ev.VariableUId))
                            .Then(() => _preparedForcedVariableUIds.Remove(ev.VariableUId)),
                        session => Prelude.Some(_preparedValues[polling.UniqueId] = new PreparedValue(polling.UniqueId, polling.ComponentUId, parsed))
                            .Tap(_ => _messageBus.Send(new VariableReadyToWriteToDeviceEvent(polling.UniqueId, polling.ComponentUId)))
                            .Tap(_ => _preparedForcedVariableUIds.Remove(ev.VariableUId))
                            .If(_ => ev.IsForced, _ => _preparedForcedVariableUIds.Add(ev.VariableUId))
                    ),
                    exception => _messageBus.Send(new VariableValueParsingFailedEvent(polling.UniqueId, polling.ComponentUId, exception.Message))
                )
            )
            .Ignore();

    /// <summary>
    /// A reset for a variable with no prepared value throws. After removal,
    /// AllVariablesUnforcedEvent is published whenever no prepared-forced variables remain, whether
    /// or not this variable was one of them.
    /// </summary>
    private Task Handle(VariableValueWasResetEvent ev) =>
        _preparedValues.GetValueOrNone(ev.VariableUId).ThrowIfNone<InvalidOperationException>()
            .Tap(_ => RemovePreparedValueBy(ev.VariableUId))
            .Tap(_ => _preparedForcedVariableUIds.Remove(ev.VariableUId))
            .Where(_ => _preparedForcedVariableUIds.Count == 0)
            .Tap(_ => _messageBus.Send(new AllVariablesUnforcedEvent()));

    /// <summary>
    /// Both the polling entry and a matching force entry must exist, else
    /// InvalidOperationException. The shortened list is sent to the device before it replaces the
    /// local copy, and AllVariablesUnforcedEvent follows when the list becomes empty.
    /// </summary>
    private Task Handle(VariableForcingResetEvent ev) =>
        _pollingVariables.GetValueOrNone(ev.VariableUId).ThrowIfNone<InvalidOperationException>()
            .Bind(polling => FindVariableValueByVariable(polling.Variable, _forcedValuesOnDevice).ThrowIfNone<InvalidOperationException>()
                .Map(valueToRemove => _forcedValuesOnDevice.Remove(valueToRemove))
                .Tap(afterRemove => _onlineSession.ThrowIfNone<InvalidOperationException>().Tap(session => session.SymbolsIO.SetForceList(afterRemove)))
                .Tap(forcedOnDevice => _forcedValuesOnDevice = forcedOnDevice)
            )
            .Bind(_ => _onlineSession)
            .Then(opt => opt.ThrowIfNone<InvalidOperationException>())
            .If(_ => _forcedValuesOnDevice.IsEmpty, _ => _messageBus.Send(new AllVariablesUnforcedEvent()))
            .Ignore();

    /// <summary>
    /// Records whether the force list was empty before the change. FindAndReplace only touches an
    /// entry already present: it gets the new value at the front when isForced, or is dropped
    /// otherwise. An absent variable leaves the list as is, and the device is only updated when the
    /// list actually changed. Example: the list holds only X, X is written unforced, the list
    /// empties and AllVariablesUnforcedEvent is published.
    /// </summary>
    private Task UpdateForcedValuesOnDeviceBySingleVariableChanging(
        VariableValue newValue,
        bool isForced,
        PlcCommunicationSession session
    ) =>
        Prelude.Some(_forcedValuesOnDevice.IsEmpty)
            .Tap(
                _ =>
                {
                    var replaced = FindAndReplace(newValue, _forcedValuesOnDevice, addFilter: () => isForced)
                        .Where(forcedOnDevice => forcedOnDevice != _forcedValuesOnDevice)
                        .Map(forcedOnDevice => _forcedValuesOnDevice = forcedOnDevice);

                    return replaced.Tap(forcedOnDevice => session.SymbolsIO.SetForceList(forcedOnDevice));
                }
            )
            .If(
                wasEmpty => wasEmpty && !_forcedValuesOnDevice.IsEmpty,
                _ => _messageBus.Send(new ForcedOnlineVariableDiscoveredEvent())
            )
            .If(wasEmpty => !wasEmpty && _forcedValuesOnDevice.IsEmpty, _ => _messageBus.Send(new AllVariablesUnforcedEvent()))
            .Ignore();

    /// <summary>
    /// Uses the same empty/non-empty tracking as the single-variable case, but over all prepared
    /// values. Entries of prepared-forced variables are replaced with their prepared value, and a
    /// prepared-forced UId without a prepared value throws. The resulting list is sent to the
    /// device even when unchanged, then the forced marks are cleared.
    /// </summary>
    private Task UpdateAllForcedValuesOnDevice(PlcCommunicationSession session) =>
        Prelude.Some(session)
            .Tap(
                _ =>
                {
                    var afterReplace = Prelude.Some(_forcedValuesOnDevice.IsEmpty).Tap(
                        _ => _preparedForcedVariableUIds.ForEach(forcedPreparedUId => _preparedValues.GetValueOrNone(forcedPreparedUId)
                            .ThrowIfNone<InvalidOperationException>()
                            .Bind(forcedPrepared => FindAndReplace(forcedPrepared.Value, _forcedValuesOnDevice)
                                .Tap(forcedOnDevice => _forcedValuesOnDevice = forcedOnDevice))
                        )
                    );

                    // Runs after the replacements, so a prepared value marked forced keeps its
                    // entry while an unmarked one loses it.
                    var afterRemove = afterReplace.Tap(
                        _ => _preparedValues.ForEach(prepared =>
                            FindAndRemove(prepared.Value.Value.Variable, _forcedValuesOnDevice,
                                    removeFilter: _ => !_preparedForcedVariableUIds.Contains(prepared.Key))
                                .Tap(forcedOnDevice => _forcedValuesOnDevice = forcedOnDevice)
                        )
                    );

                    return afterRemove
                        .If(
                            wasEmpty => wasEmpty && !_forcedValuesOnDevice.IsEmpty,
                            _ => _messageBus.Send(new ForcedOnlineVariableDiscoveredEvent())
                        )
                        .If(
                            wasEmpty => !wasEmpty && _forcedValuesOnDevice.IsEmpty,
                            _ => _messageBus.Send(new AllVariablesUnforcedEvent())
                        );
                }
            )
            .Tap(s => s.SymbolsIO.SetForceList(_forcedValuesOnDevice))
            .Tap(_ => _preparedForcedVariableUIds.Clear())
            .Ignore();

    /// <summary>
    /// Replaces the local force list with the forced values the poll service reports for the given
    /// programs.
    /// </summary>
    private Task UpdateForcedVariablesFromDevice(IEnumerable<IVariable> programs, PlcCommunicationSession session) =>
        Prelude.Some(session)
            .Map(async s => await _pollOnlineVariableService.PollForcedVariablesByPrograms(programs, s))
            .Tap(forcedValues => _forcedValuesOnDevice = forcedValues.ToFList())
            .Ignore();

    /// <summary>
    /// The program name is matched case-insensitively: no match throws InvalidOperationException,
    /// and more than one match makes SingleOrDefault throw. The matched name's position picks the
    /// UId at the same index in source, so the two arrays must line up. Example: names [Main, Aux],
    /// UIds [a, b], program AUX gives index 1 and UId b.
    /// </summary>
    private static Guid FindProgramComponentUIdBy(
        IVariable program,
        ImmutableArray<string> programNames,
        ImmutableArray<Guid> source
    ) =>
        programNames.SingleOrDefault(name => string.Equals(program.Name, name, StringComparison.OrdinalIgnoreCase))
            .AsOption().ThrowIfNone<InvalidOperationException>()
            .Map(programNames.IndexOf)
            .Map(programIndex => source[programIndex])
            .Unwrap();

    /// <summary>
    /// Only these exception types get a user-facing title and message; None tells the caller to
    /// forward the exception to the error handler instead. Only the device/project mismatch sets
    /// the first flag to true.
    /// </summary>
    private static Option<ErrorData> ToErrorData(Exception exception) =>
        exception switch
        {
            SingleSessionViolationException => new ErrorData(
                false,
                Resources.EnterOnlineModeFailedTitle,
                Resources.DeviceBusyErrorMessage
            ),
            WrongSessionException or CommunicationTimeoutException => new ErrorData(
                false,
                Resources.EnterOnlineModeFailedTitle,
                Resources.EnterOnlineModeErrorMessage
            ),
            DeviceProjectMismatchException => new ErrorData(
                true,
                Resources.EnterOnlineModeImpossibleTitle,
                Resources.EnterOnlineModeDeviceProjectMismatchErrorMessage
            ),
            _ => Prelude.None
        };

    /// <summary>
    /// Removes entries of the given component whose owner is not listed. Direct program children,
    /// whose owner equals their component, are never removed here.
    /// </summary>
    private void RemoveNotPollingVariables(IEnumerable<Guid> pollingVariableOwnerUIds, Guid componentUId) =>
        _pollingVariables.Values.ForEach(variable =>
            Prelude.Some(Unit.Default)
                .Where(_ => !pollingVariableOwnerUIds.Contains(variable.OwnerUId) && 
                            variable.OwnerUId != variable.ComponentUId &&
                            variable.ComponentUId == componentUId)
                .Tap(_ => _pollingVariables.Remove(variable.UniqueId))
        );

    /// <summary>
    /// Owners that are listed but own no entry yet are looked up with the indexer, so each must
    /// itself be a polling entry or a KeyNotFoundException follows. Each of their children becomes
    /// an entry under that owner. A child that already has a prepared value reuses that value's UId
    /// so the pending write stays attached; otherwise it gets a new Guid.
    /// </summary>
    private Task AddNewVariablesToPollingBy(IEnumerable<Guid> pollingVariableOwnerUIds) =>
        Prelude.Some(_pollingVariables.Values.Select(variable => variable.OwnerUId).Distinct())
            .Map(existOwners => pollingVariableOwnerUIds.Where(uid => !existOwners.Contains(uid)))
            .Map(newOwnerUIds => newOwnerUIds.Select(uid => _pollingVariables[uid]))
            .Tap(newOwners => newOwners.ForEach(newOwner =>
                Prelude.Some(newOwner).Map(_ => newOwner.Variable.GetChildren())
                    .Tap(children => children.ForEach(child =>
                        _preparedValues.Values.SingleOrDefault(prepared => child == prepared.Value.Variable).AsOption()
                            .Map(prepared => prepared.VariableUId).OrElse(() => Guid.NewGuid())
                            .Map(uid => new PollingVariable(uid, newOwner.UniqueId, newOwner.ComponentUId, child))
                            .Tap(newChild => _pollingVariables[newChild.UniqueId] = newChild)
                    ))
            ))
            .Ignore();

    /// <summary>
    /// Matches by reference; more than one match would make SingleOrDefault throw.
    /// </summary>
    private Option<PollingVariable> FindPollingVariableBy(IVariable variable) =>
        _pollingVariables.Values.SingleOrDefault(polling => ReferenceEquals(polling.Variable, variable));

    /// <summary>
    /// Removes the value for toReplace's variable and puts toReplace at the front when addFilter
    /// allows it or is absent. If the variable is not in source, or removeFilter refuses, source
    /// itself is returned unchanged.
    /// </summary>
    private static Option<FList<VariableValue>> FindAndReplace(
        VariableValue toReplace,
        FList<VariableValue> source,
        Func<VariableValue, bool>? removeFilter = null,
        Func<bool>? addFilter = null
    ) =>
        FindAndRemove(toReplace.Variable, source, removeFilter)
            .Bind(afterRemove =>
                Prelude.Some(Unit.Default).Where(_ => addFilter?.Invoke() ?? true)
                    .Map(_ => afterRemove.AddFirst(toReplace)).OrElse(() => afterRemove)
            )
            .OrElse(() => source);

    /// <summary>
    /// Returns the source without the value of that variable (matched by reference) when it is
    /// present and removeFilter, if given, allows it; otherwise None.
    /// </summary>
    private static Option<FList<VariableValue>> FindAndRemove(
        IVariable variable,
        FList<VariableValue> source,
        Func<VariableValue, bool>? removeFilter = null
    ) =>
        FindVariableValueByVariable(variable, source)
            .Where(value => removeFilter?.Invoke(value) ?? true)
            .Map(source.Remove);

    /// <summary>
    /// AllPreparedValuesWrittenEvent is published only when a value was actually removed and it was
    /// the last one.
    /// </summary>
    private Task RemovePreparedValueBy(Guid variableUId) =>
        Prelude.Some(_preparedValues.Remove(variableUId))
            .If(isRemoved => isRemoved && _preparedValues.Count == 0, _ => _messageBus.Send(new AllPreparedValuesWrittenEvent()))
            .Ignore();

    /// <summary>
    /// Linear scan returning the first value whose Variable is the same instance; None when source
    /// has no such value.
    /// </summary>
    private static Option<VariableValue> FindVariableValueByVariable(IVariable variable, IEnumerable<VariableValue> source)
    {
        foreach (var value in source)
        {
            if (ReferenceEquals(value.Variable, variable)) return value;
        }

        return Prelude.None;
    }
}
