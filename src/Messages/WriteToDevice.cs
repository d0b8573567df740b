/*
 * Message asking an agent to write files to a device. FilesNames and Data are parallel arrays, the
 * name at each index belonging to the bytes at the same index, and Header carries the channel that
 * receives the WriteProjectToDeviceResult.
 */
using System;
using System.Collections.Immutable;
using DeviceCommunication.Messages.CommandResults;
using DeviceCommunication.Messages.Events;
using MessageBus;
using MessageBus.MessageHeaders;

namespace DeviceCommunication.Messages;

internal sealed class WriteToDevice
{
    public WriteToDevice(ReturnAddressHeader<WriteProjectToDeviceResult> header,
                         ImmutableArray<string> filesNames, ImmutableArray<ReadOnlyMemory<byte>> data)
    {
        Header = header;
        FilesNames = filesNames;
        Data = data;
    }

    internal ReturnAddressHeader<WriteProjectToDeviceResult> Header { get; }
    internal ImmutableArray<ReadOnlyMemory<byte>> Data { get; }
    internal ImmutableArray<string> FilesNames { get; }
}
