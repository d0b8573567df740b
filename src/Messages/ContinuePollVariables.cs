/*
 * Declares an empty sealed message class with no data beyond its type.
 */
using AgentModel.Contract;
using EditorModule.Messages.OnlineMode;
using FunctionalProgramming;
using PlcCommunicationLibrary.Domain;
using System.Collections.Immutable;
using System.Collections.Concurrent;
using PlcCommunicationLibrary.Public.ServiceSymbols;


namespace DeviceCommunication.Messages
{
    internal sealed class ContinuePollVariables
    {

    }
}
