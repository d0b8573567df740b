/*
 * Abstracts an awaitable millisecond delay that accepts an optional cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DeviceCommunication
{
    internal interface IDelayService
    {
        internal Task Delay(int ms, CancellationToken token = default);
    }
}
