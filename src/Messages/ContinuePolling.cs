using System;
using System.Threading;
using System.Threading.Tasks;
using AgentModel.Contract;
using PlcCommunicationLibrary.Domain;

namespace DeviceCommunication.Messages
{
    /// <summary>
    /// Carries the polling delegate to run in the next polling step, and the token of the polling
    /// cycle that sent it.
    /// </summary>
    internal sealed class ContinuePolling
    {
        internal ContinuePolling(Func<DeviceAddress, IAgent, CancellationToken, Task> poll, CancellationToken token)
        {
            Poll = poll;
            Token = token;
        }
        
        internal Func<DeviceAddress, IAgent, CancellationToken, Task> Poll { get; }
        internal CancellationToken Token { get; }
    }
}
