/*
 * Declares the online mode's bus events: three carry no data, while the per-variable ones name the
 * variable and its component by id, and the parse failure also carries its message.
 */
using System;
using MessageBus;

namespace DeviceCommunication.Messages.Events.OnlineMode;

public sealed record AllPreparedValuesWrittenEvent : Event;

public sealed record AllVariablesUnforcedEvent : Event;

public sealed record ForcedOnlineVariableDiscoveredEvent : Event;

public sealed record VariableReadyToWriteToDeviceEvent(Guid VariableUId, Guid ComponentUId) : Event;

public sealed record VariableValueParsingFailedEvent(Guid VariableUId, Guid ComponentUId, string ErrorMessage) : Event;

public sealed record VariableWrittenEvent(Guid VariableUId, Guid ComponentUId) : Event;
