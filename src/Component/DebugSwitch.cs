/*
 * Each ExecuteAsync call reads one item from Input and forwards it to Output only while Debug is
 * on; otherwise the item is dropped.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component
{
    [System.Serializable]
    public class DebugSwitch<T> : BaseComponent
    {
        public InputPort<Stamp<T>> Input = new InputPort<Stamp<T>>();
        public OutputPort<Stamp<T>> Output = new OutputPort<Stamp<T>>();

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            var data = await Input.ReadAsync(cancellationToken);
            if (Debug)
            {
                await Output.WriteAsync(data, cancellationToken);
            }
            else
            {
                // Clears the input port's cache as well as discarding the item just read.
                Input.CleanCache();
            }
        }
    }
}
