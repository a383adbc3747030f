/*
 * Callback that tells a recorder client which frame summary is now current.
 */
namespace Norvilin.Robobase.Component
{
    public interface IRecorderRpcClient
    {
        void CurrentFrameChanged( SummeryFrame summeryFrame);
    }
}
