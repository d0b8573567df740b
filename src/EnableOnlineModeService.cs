/*
 * Opens a device session for online mode after confirming that the device runs the expected
 * project. EnableOnlineMode asks the process dispatcher for the stored DeviceSetting and logs in.
 * It then checks that an application is running, reads the application information with a
 * five-second limit, and compares project ID and revision. A matching device yields the open
 * session; a stopped application or a mismatch becomes a failed Result, and the session is logged
 * out again.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AgentModel.Contract;
using DeviceCommunication.Exceptions;
using DeviceCommunication.Messages;
using FunctionalProgramming;
using PlcCommunicationLibrary.Domain;
using PlcCommunicationLibrary.Public;
using static FunctionalProgramming.Prelude;

namespace DeviceCommunication;

internal sealed class EnableOnlineModeService : IEnableOnlineModeService
{
    private readonly IRpcJsonCommunication _rpcJsonCommunication;
    /// <summary>
    /// Process dispatcher agent selected by metadata through InjectAgent; it answers the
    /// GetDeviceSetting request.
    /// </summary>
    private readonly IReplyAgent _processDispatcher;

    public EnableOnlineModeService(
        IRpcJsonCommunication rpcJsonCommunication,
        [InjectAgent(InjectingAgentType.ProcessDispatcher)]
        IReplyAgent processDispatcher)
    {
        _rpcJsonCommunication = rpcJsonCommunication;
        _processDispatcher = processDispatcher;
    }

    /// <summary>
    /// If the dispatcher returns no setting, the chain throws InvalidOperationException before any
    /// login is attempted. The logout hook sits inside the login Bind, so it applies only once a
    /// session exists. A device whose application is not running yields InvalidOperationException.
    /// A running application with different project data yields DeviceProjectMismatchException.
    /// </summary>
    public Task<Result<PlcCommunicationSession>> EnableOnlineMode(Guid projectUId, string projectRevision,
        CancellationToken cancellationToken) =>
        TryCatch(() => _processDispatcher.Ask<DeviceSetting>(new GetDeviceSetting())
            .AsOption()
            .Then(opt => opt.ThrowIfNone<InvalidOperationException>())
            .Map(setting =>
                _rpcJsonCommunication.Login(setting, cancellationToken)
                    .Bind(session =>
                        _rpcJsonCommunication.IsApplicationRunning(session, cancellationToken)
                            .Bind(isRunning =>
                                Some(Unit.Default)
                                    .Where(_ => isRunning)
                                    .Map(_ =>
                                        _rpcJsonCommunication.AskApplicationInformation(
                                                session, TimeSpan.FromSeconds(5), cancellationToken)
                                            .Bind<IApplicationInformation, PlcCommunicationSession>(appInfo =>
                                                Some<Result<PlcCommunicationSession>>(session)
                                                    .Where(_ => IsDeviceProjectMatch(appInfo, projectUId,
                                                        projectRevision))
                                                    .GetOrElse((Result<PlcCommunicationSession>)new DeviceProjectMismatchException()),
                                                cancellationToken))
                                    .GetOrElse((Result<PlcCommunicationSession>)new InvalidOperationException()),
                                cancellationToken)
                            .OnFailure(_ => _rpcJsonCommunication.Logout(session, cancellationToken),
                                cancellationToken),
                        cancellationToken))
            .Unwrap(), cancellationToken);

    /// <summary>
    /// Compares ordinally against projectUId.ToString(), which gives lowercase hyphenated hex, so
    /// an ID stored in uppercase or with braces does not match.
    /// </summary>
    private static bool IsDeviceProjectMatch(IApplicationInformation appInfo, Guid projectUId, string projectRevision) =>
        string.Equals(appInfo.ProjectID, projectUId.ToString(), StringComparison.Ordinal) &&
        string.Equals(appInfo.ProjectRevision, projectRevision, StringComparison.Ordinal);
}
