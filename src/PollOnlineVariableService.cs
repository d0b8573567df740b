/*
 * Reads program variables and their live values from a device session for online mode.
 * PollPrograms keeps the program-area variables whose type is among the requested names, and
 * PollForcedVariablesByPrograms asks the session for those programs' force list.
 * PollVariableValues reads all polled variables in one call, matches each value to its
 * PollingVariable, writes it to the channel as an OnlineVariable and then sends
 * ContinuePollVariables to the sender.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using AgentModel.Contract;
using DeviceCommunication.Messages;
using EditorModule.Messages.OnlineMode;
using FunctionalProgramming;
using PlcCommunicationLibrary.Domain;
using PlcCommunicationLibrary.Public.ServiceSymbols;
using IVariable = PlcCommunicationLibrary.Public.ServiceSymbols.IVariable;
using OnlineVariable = EditorModule.Messages.OnlineMode.OnlineVariable;
using VariableValue = PlcCommunicationLibrary.Public.ServiceSymbols.VariableValue;
using static FunctionalProgramming.Prelude;
using static FunctionalProgramming.EnumerableExtensions;

namespace DeviceCommunication;

internal sealed class PollOnlineVariableService : IPollOnlineVariableService
{
    public async Task<ImmutableArray<IVariable>> PollPrograms(
        PlcCommunicationSession session,
        ImmutableArray<string> programNames)
    {
        var variables = await session.SymbolsIO.GetVariables();
        var list = new List<IVariable>();
        // The result keeps the order of GetVariables and is empty when no type name matches.
        foreach (var v in variables.Where(v => v.Area == AreaKind.Program && programNames.Contains(v.TypeName)))
            list.Add(v);
        
        // AsImmutableArray wraps the new array without copying it; no other reference to that
        // array exists, so the result cannot change afterwards.
        return ImmutableCollectionsMarshal.AsImmutableArray(list.ToArray());
    }

    public Task PollVariableValues(
        PlcCommunicationSession session,
        ImmutableArray<PollingVariable> pollingVariables,
        System.Threading.Channels.Channel<OnlineVariable> channel,
        FList<Guid> forcedVariableUIds,
        IAgent sender)
    {
        // Channel completion is checked once, up front: if the reader side has already completed,
        // the option is empty, so nothing is read or written and no ContinuePollVariables is sent.
        return Some(Unit.Default)
            .Where(_ => !channel.Reader.Completion.IsCompleted)
            .Map(_ => pollingVariables.Select(polling => polling.Variable))
            .Map(async variables => await session.SymbolsIO.ReadValues(variables))
            .Tap(values => values
                .ForEach(value => FindPollingVariableBy(value, pollingVariables)
                    .Map(polling => (polling, isForced: forcedVariableUIds.Contains(polling.UniqueId)))
                    .Tap(async tuple =>
                    {
                        // The has-children flag costs one GetChildren call per value; the forced
                        // flag is set when the entry's UniqueId is in forcedVariableUIds.
                        await channel.Writer.WriteAsync(
                            new OnlineVariable(
                                tuple.polling.ComponentUId,
                                GetVariableValue(value),
                                value.Variable.Name,
                                value.Variable.TypeName,
                                tuple.polling.UniqueId,
                                tuple.polling.OwnerUId,
                                (await value.Variable.GetChildren()).Count > 0,
                                tuple.isForced,
                                value.Variable.IsValueVisible));
                    })))
            .Tap(_ => sender.Send(new ContinuePollVariables()))
            .Ignore();
    }

    public Task<IEnumerable<VariableValue>> PollForcedVariablesByPrograms(IEnumerable<IVariable> programs, PlcCommunicationSession session)
    {
        return session.SymbolsIO.GetForceList(programs);
    }

    private static string GetVariableValue(VariableValue variableValue)
    {
        // A hidden value is written to the channel as an empty string instead of its text.
        return variableValue.Variable.IsValueVisible ? variableValue.ToString() : string.Empty;
    }

    private static Option<PollingVariable> FindPollingVariableBy(VariableValue variableValue,
        IEnumerable<PollingVariable> pollingVariables)
    {
        // SingleOrDefault throws InvalidOperationException when two polling entries hold the same
        // variable, so each variable may appear only once per call.
        return pollingVariables.SingleOrDefault(polling => polling.Variable == variableValue.Variable).AsOption();
    }
}
