/*
 * Awaitable read-readiness check that takes a cancellation token, plus a call that clears it.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase
{
    public interface IWaitToRead
    {
        Task<bool> WaitToReadAsync(CancellationToken cancellationToken);
        void ClearWaitToRead();
    }
}
