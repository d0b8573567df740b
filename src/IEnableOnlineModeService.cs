/*
 * Declares one asynchronous operation that takes a project identifier, a revision and a
 * cancellation token, and yields a Result holding a communication session.
 */
using System;
using System.Threading.Tasks;
using FunctionalProgramming;
using PlcCommunicationLibrary.Domain;
using System.Threading;
using DeviceCommunication.Exceptions;

namespace DeviceCommunication
{
    internal interface IEnableOnlineModeService
    {
        internal Task<Result<PlcCommunicationSession>> EnableOnlineMode(Guid projectUId, string projectRevision, CancellationToken cancellationToken);
    }
}
