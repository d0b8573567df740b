using System;
using System.Threading;
using System.Threading.Tasks;
using AgentModel.Contract;
using PlcCommunicationLibrary.Domain;

namespace DeviceCommunication.Messages
{
    /// <summary>
    /// Carries the polling delegate to run in the next polling step.
    /// </summary>
    internal sealed class ContinuePolling
    {
        internal ContinuePolling(Func<DeviceAddress, IAgent, CancellationToken, Task> poll)
        {
            Poll = poll;
        }
        
        internal Func<DeviceAddress, IAgent, CancellationToken, Task> Poll { get; }
    }
}
