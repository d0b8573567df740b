/*
 * Implements IDelayService by passing the milliseconds and token straight to Task.Delay.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DeviceCommunication;

internal sealed class DelayService : IDelayService
{
    public Task Delay(int ms, CancellationToken token = default)
    {
        return Task.Delay(ms, token);
    }
}
