/*
 * Defines the device operations used to write a project: login, logout, a connectivity probe,
 * querying and stopping the running application, uploading files, starting without debug, checking
 * autorun and asking application information. Each operation returns a Result, so callers receive
 * success or failure as a value. Every operation except Login and IsConnected needs a session
 * obtained from Login.
 */
using System;
using System.Collections.Immutable;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using PlcCommunicationLibrary.Domain;
using PlcCommunicationLibrary.Public;
using DeviceCommunication.Properties;
using FunctionalProgramming;
using static FunctionalProgramming.Prelude;

namespace DeviceCommunication;

internal interface IRpcJsonCommunication
{
    Task<Result<PlcCommunicationSession>> Login(DeviceSetting deviceSetting, CancellationToken token);
    Task<Result<Unit>> Logout(PlcCommunicationSession session, CancellationToken token);
    /// <summary>
    /// Probes a device by address and port without a session, yielding its IPlcInfo on success.
    /// </summary>
    Task<Result<IPlcInfo>> IsConnected(IPAddress ipAddress, int port, CancellationToken token);
    Task<Result<bool>> IsApplicationRunning(PlcCommunicationSession session, CancellationToken token);
    Task<Result<Unit>> StopApplication(PlcCommunicationSession session, CancellationToken token);

    Task<Result<Unit>> UploadFromData(PlcCommunicationSession session, ImmutableArray<UploadData> data, IProgress<int> progress,  CancellationToken token);

    Task<Result<Unit>> RunApplicationWithoutDebug(PlcCommunicationSession session, CancellationToken token);
    Task<Result<bool>> IsAutoRunEnabled(PlcCommunicationSession session, CancellationToken token);

    Task<Result<IApplicationInformation>> AskApplicationInformation(PlcCommunicationSession session, TimeSpan sessionTimeout, CancellationToken token);
}
