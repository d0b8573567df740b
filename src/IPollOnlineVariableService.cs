/*
 * Declares variable polling over an open PlcCommunicationSession: reading program variables by
 * name, reading variable values, and reading the values of forced variables for given programs.
 * PollVariableValues returns no value and instead takes a channel of OnlineVariable, the
 * identifiers of forced variables and the sending agent.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PlcCommunicationLibrary.Domain;
using System.Collections.Immutable;
using EditorModule.Messages.OnlineMode;
using System.Threading.Channels;
using FunctionalProgramming;
using PlcCommunicationLibrary.Public.ServiceSymbols;
using AgentModel.Contract;

namespace DeviceCommunication
{
    public interface IPollOnlineVariableService
    {
        Task<ImmutableArray<IVariable>>  PollPrograms(PlcCommunicationSession session, ImmutableArray<string> programNames);
        
        Task PollVariableValues(PlcCommunicationSession session, ImmutableArray<PollingVariable> pollingVariables,
                                                Channel<OnlineVariable> channel, FList<Guid> forcedVariableUIds, IAgent sender);

        internal Task<IEnumerable<VariableValue>> PollForcedVariablesByPrograms(IEnumerable<IVariable> programs, PlcCommunicationSession session);
    }
}
