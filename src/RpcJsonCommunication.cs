/*
 * Implements IRpcJsonCommunication by forwarding each call to an IPLCCommunicationLibrary inside
 * TryCatch, passing the caller's cancellation token both to the library call and to TryCatch.
 * Login first turns the text address and port of the DeviceSetting into typed values, then passes
 * the credentials, a device descriptor built from the setting's target fields and a fixed
 * 30-second timeout. IsConnected also uses that timeout; the other methods forward a session
 * obtained from Login.
 */
using System;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using PlcCommunicationLibrary.Domain;
using PlcCommunicationLibrary.Public;
using DeviceCommunication.Properties;
using FunctionalProgramming;
using static FunctionalProgramming.Prelude;

namespace DeviceCommunication;

internal class RpcJsonCommunication : IRpcJsonCommunication
{
    /// <summary>
    /// Library instance that receives every call; set once by the constructor and never replaced.
    /// </summary>
    private readonly IPLCCommunicationLibrary _communication;
    /// <summary>
    /// 30000 ms, 30 seconds, passed as the timeout to Login and IsConnected.
    /// </summary>
    private readonly TimeSpan _defaultTimeOut = TimeSpan.FromMilliseconds(30000);

    public RpcJsonCommunication(IPLCCommunicationLibrary communication)
    {
        _communication = communication;
    }

    public Task<Result<PlcCommunicationSession>> Login(DeviceSetting deviceSetting, CancellationToken token)
    {
        return TryCatch(async () =>
        {
            // Parsing runs inside the delegate, so an invalid address or port throws within the
            // TryCatch call rather than before it is entered.
            var (ipAddress, port, username, password) = ParseSetting(deviceSetting);

            // The library gets a descriptor built from the setting's target id, target version and
            // modification, plus the shared 30-second timeout.
            return await _communication.Login(username,
                password,
                ipAddress,
                port,
                new PlcCommunicationLibrary.Domain.DeviceInfo 
                {
                    TargetID = deviceSetting.TargetId,
                    TargetVersion = deviceSetting.TargetVersion,
                    Modification = deviceSetting.Modification
                }, 
                _defaultTimeOut, 
                token);
        }, token);
    }

    public Task<Result<Unit>> Logout(PlcCommunicationSession session, CancellationToken token)
    {
        return TryCatch(() => { return _communication.Logout(session, token); }, token);
    }

    public Task<Result<IPlcInfo>> IsConnected(System.Net.IPAddress ipAddress, int port, CancellationToken token)
    {
        return TryCatch(() => { return _communication.IsConnected(ipAddress, port, _defaultTimeOut, token); }, token);
    }

    public Task<Result<bool>> IsApplicationRunning(PlcCommunicationSession session, CancellationToken token)
    {
        return TryCatch(async () => { return await _communication.HasRunnedApplication(session, token); }, token);
    }

    public Task<Result<Unit>> StopApplication(PlcCommunicationSession session, CancellationToken token)
    {
        return TryCatch(() => { return _communication.StopWithoutDebug(session, token); }, token);
    }

    public Task<Result<Unit>> UploadFromData(PlcCommunicationSession session, ImmutableArray<UploadData> data, IProgress<int> progress, CancellationToken token)
    {
        // Upload goes through the session's PLCfiles object rather than the library instance, so
        // it depends on the session returned by Login.
        return TryCatch(() => { return session.PLCfiles.UploadFromData(data, progress, token); }, token);
    }

    public Task<Result<Unit>> RunApplicationWithoutDebug(PlcCommunicationSession session, CancellationToken token)
    {
        return TryCatch(() => { return _communication.RunWithoutDebug(session, token); }, token);
    }

    public Task<Result<bool>> IsAutoRunEnabled(PlcCommunicationSession session, CancellationToken token)
    {
        return TryCatch(async () => { return await _communication.IsAutorunMode(session, token); }, token);
    }

    /// <summary>
    /// Uses the caller's sessionTimeout, not the 30-second default.
    /// </summary>
    public Task<Result<IApplicationInformation>> AskApplicationInformation(PlcCommunicationSession session, TimeSpan sessionTimeout, CancellationToken token)
    {
        return TryCatch(async () => { return await _communication.AskApplicationInformation(session, sessionTimeout, token); }, token);
    }

    /// <summary>
    /// Converts the text address and port of a setting; user and password pass through unchanged.
    /// Example: a Port of "8080" yields 8080, while "80a", an empty string or null fails TryParse
    /// and throws InvalidOperationException with the InvalidPort resource text; an unparsable
    /// address fails the same way with InvalidIpAddress, checked first.
    /// </summary>
    private static (System.Net.IPAddress ipAddress, int port, string username, string password) ParseSetting(DeviceSetting setting)
    {
        if (!System.Net.IPAddress.TryParse(setting.IpAddress, out var ipAddress))
        {
            throw new InvalidOperationException(Resources.InvalidIpAddress);
        }

        if (!int.TryParse(setting.Port, out var port))
        {
            throw new InvalidOperationException(Resources.InvalidPort);
        }

        return (ipAddress, port, setting.User, setting.Password);
    }
}
