/*
 * Writes project files to a device and reports the outcome on the caller's result channel. The
 * device sequence is login, check whether the application runs, stop it if so, upload every file,
 * run the application without debug, then log out, with each step chained by Bind onto the
 * previous step's success value. WriteWithSettingCheck first checks the DeviceSetting: when it is
 * incomplete, it asks over the message bus for a settings view and returns without reporting, and
 * the view's reply later either sends the completed setting and a WriteToDevice message to the
 * sending agent or reports a cancelled failure. Write skips that check.
 */
using AgentModel.Contract;
using DeviceCommunication.Messages;
using FunctionalProgramming;
using MessageBus;
using MessageBus.MessageHeaders;
using JalmenexAlta.Messages.Commands;
using PlcCommunicationLibrary.Domain;
using PlcCommunicationLibrary.Public;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using static FunctionalProgramming.Prelude;

using DeviceCommunication.Properties;

using System.Collections.Generic;
using DeviceCommunication.Messages.CommandResults;

namespace DeviceCommunication;

internal class WriteProjectToDeviceService : IWriteProjectToDeviceService
{
    /// <summary>
    /// Carries the request to show the device connection setting view.
    /// </summary>
    private readonly IMessageBus _messageBus;
    private readonly IRpcJsonCommunication _rpcJsonCommunication;
    /// <summary>
    /// Builds the reply header and channel for the settings view request.
    /// </summary>
    private readonly IReturnAddress _returnAddress;

    public WriteProjectToDeviceService(IMessageBus messageBus, IRpcJsonCommunication rpcJsonCommunication, IReturnAddress returnAddress)
    {
        _messageBus = messageBus;
        _rpcJsonCommunication = rpcJsonCommunication;
        _returnAddress = returnAddress;
    }

    /// <summary>
    /// Completes without sending anything for ToBeContinued, because the view's reply handler
    /// reports later; Ok sends success, and an exception held in the Result sends a failure built
    /// from it.
    /// </summary>
    public Task WriteWithSettingCheck(WriteFiles command)
    {
        return WriteWithSettingCheckAsync(command)
            .Match(onSuccess: result =>
                result switch
                {
                    WriteToDeviceStatus.ToBeContinued => Task.CompletedTask,
                    _ => command.Header.ResultChannel.Send(WriteProjectToDeviceResult.AsSuccessfully()).AsTask()
                },
                onException: async exception => await HandleException(exception, command.Header));
    }

    /// <summary>
    /// Skips both the cancellation pre-check and the completeness check, so an incomplete setting
    /// reaches Login as is and its parsing failure becomes the reported failure.
    /// </summary>
    public Task Write(WriteFiles command)
    {
        return
            WriteToDeviceBySettings(command)
            .Match(
                onSuccess: _ => command.Header.ResultChannel.Send(WriteProjectToDeviceResult.AsSuccessfully()).AsTask(),
                onException: async exception => await HandleException(exception, command.Header));
    }


    /// <summary>
    /// Yields ToBeContinued when the user is asked for settings, Ok after a successful write, or
    /// the write's failure.
    /// </summary>
    private async Task<Result<WriteToDeviceStatus>> WriteWithSettingCheckAsync(WriteFiles command)
    {
        // A token already cancelled yields a failed Result holding OperationCanceledException
        // before any message or device call is made; the exception converts implicitly to the
        // Result.
        if (command.CancellationToken.IsCancellationRequested)
        {
            return new OperationCanceledException();
        }

        if (IsDeviceSettingIncomplete(command.DeviceSetting))
        {
            // The view is prefilled with the current user, password, address and port, and the
            // reply channel captures the original header, sender, names and data so the reply
            // handler can resume the write later.
            await _messageBus.Send(new ShowDeviceConnectionSettingViewCommand(command.DeviceSetting.User, 
                                                                              command.DeviceSetting.Password, 
                                                                              command.DeviceSetting.IpAddress, 
                                                                              command.DeviceSetting.Port, 
                                                                              _returnAddress.CreateHeader<ShowDeviceConnectionSettingViewResult>(
                                                                                  _returnAddress.CreateSingleMessageChannel<ShowDeviceConnectionSettingViewResult>(onMessage: result => HandleShowDeviceConnectionSettingViewResult(result, command.Header, command.Sender, command.FilesNames, command.Data)))));
            // Nothing is reported on the result channel yet; WriteWithSettingCheck maps this
            // status to an already completed task.
            return WriteToDeviceStatus.ToBeContinued;
        }

        var writeResult = await WriteToDeviceBySettings(command);

        // Replaces the Unit of a successful write with Ok.
        return writeResult.Map(_ => WriteToDeviceStatus.Ok);
    }

    /// <summary>
    /// The session from Login is captured by the nested lambdas, so every later call in the chain
    /// uses that same session.
    /// </summary>
    private Task<Result<Unit>> WriteToDeviceBySettings(WriteFiles command)
    {
        return _rpcJsonCommunication
            .Login(command.DeviceSetting, command.CancellationToken)
            .Bind(async session =>
            {
                return await _rpcJsonCommunication
                    .IsApplicationRunning(session, command.CancellationToken)
                    .Bind(async isRunning =>
                    {
                        // Stops a running application before uploading; when nothing runs, the
                        // step returns Unit.Default so the chain continues to the upload.
                        return isRunning
                            ? await _rpcJsonCommunication.StopApplication(session, command.CancellationToken)
                            : Unit.Default;
                    })
                    .Bind(_ =>
                    {
                        // Pairs Data and FilesNames by index, so FilesNames must be at least as
                        // long as Data or indexing throws, and extra names are ignored. Example:
                        // two data blocks with names "a" and "b" give two UploadData entries, the
                        // first named "a".
                        List<UploadData> dataList = new List<UploadData>();
                        foreach (var uploadData in command.Data.Select((data, i) =>
                                     new UploadData { Data = data, Filename = command.FilesNames[i] }))
                        {
                            dataList.Add(uploadData);
                        }
                        // AsImmutableArray wraps the new array without copying it, and the array
                        // is not touched afterwards; the fresh Progress<int> has no handler, so
                        // its progress reports go nowhere.
                        return _rpcJsonCommunication.UploadFromData(session, ImmutableCollectionsMarshal.AsImmutableArray(dataList.ToArray()), new Progress<int>(), command.CancellationToken);
                    })
                    .Bind(_ =>
                    {
                        // Starts the application after upload whether or not it was running before
                        // the write.
                        return _rpcJsonCommunication.RunApplicationWithoutDebug(session, command.CancellationToken);
                    })
                    .Bind(_ =>
                    {
                        return _rpcJsonCommunication.Logout(session, command.CancellationToken);
                    });
            });
    }


    /// <summary>
    /// Turns any exception, cancellation included, into a failure result sent on the caller's
    /// channel.
    /// </summary>
    private static ValueTask HandleException(Exception exception, ReturnAddressHeader<WriteProjectToDeviceResult> header)
    {
        return header.ResultChannel.Send(WriteProjectToDeviceResult.AsFailure(exception));
    }

    /// <summary>
    /// Runs when the settings view replies, turning the reply into a DeviceSetting built from its
    /// seven fields.
    /// </summary>
    private static Task HandleShowDeviceConnectionSettingViewResult(ShowDeviceConnectionSettingViewResult result,
                                                                    ReturnAddressHeader<WriteProjectToDeviceResult> header,
                                                                    IAgent sender,
                                                                    ImmutableArray<string> fileNames,
                                                                    ImmutableArray<ReadOnlyMemory<byte>> data)
    {
        return Some(new DeviceSetting(result.User, result.Password, result.IpAddress, result.Port, result.TargetId, result.TargetVersion, result.Modification))
                .Where(setting => !setting.IsNotAllSet())
                .Match(async setting =>
                {
                    // The setting update is awaited before the write request, so the agent is sent
                    // them in this order.
                    await sender.Send(new UpdateDeviceSetting(setting));
                    await sender.Send(new WriteToDevice(header, fileNames, data));
                }, async () => await header.ResultChannel.Send(WriteProjectToDeviceResult.AsFailure(new InvalidOperationException(Resources.WriteToDeviceCancelled))));
    }

    private static bool IsDeviceSettingIncomplete(DeviceSetting setting)
    {
        return setting.IsNotAllSet();
    }

    /// <summary>
    /// Command for one write: the setting, file bytes with parallel names, the result header, the
    /// agent that receives follow-up messages, and a cancellation token that defaults to
    /// CancellationToken.None.
    /// </summary>
    internal sealed class WriteFiles
    {
        internal WriteFiles(DeviceSetting deviceSetting, ImmutableArray<ReadOnlyMemory<byte>> data,  
                            ImmutableArray<string> filesNames, ReturnAddressHeader<WriteProjectToDeviceResult> header, IAgent sender, CancellationToken cancellationToken = default)
        {
            Header = header;
            DeviceSetting = deviceSetting;
            Sender = sender;
            CancellationToken = cancellationToken;
            Data = data;
            FilesNames = filesNames;
        }

        internal DeviceSetting DeviceSetting { get; }
        internal ImmutableArray<ReadOnlyMemory<byte>> Data { get; }
        internal ImmutableArray<string> FilesNames { get; }
        internal ReturnAddressHeader<WriteProjectToDeviceResult> Header { get; }
        internal IAgent Sender { get; }
        internal CancellationToken CancellationToken { get; }
    }
}
