/*
 * Each ExecuteAsync call reads one item from Input and routes it to OutputSimulation while
 * Simulation is on, and to OutputNative otherwise.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component
{
    [System.Serializable]
    public class SimulationInputSwitch<T> : BaseComponent
    {
        public InputPort<Stamp<T>> Input = new InputPort<Stamp<T>>();
        public OutputPort<Stamp<T>> OutputSimulation = new OutputPort<Stamp<T>>();
        public OutputPort<Stamp<T>> OutputNative = new OutputPort<Stamp<T>>();

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            var data = await Input.ReadAsync(cancellationToken);
            // Simulation is checked for every item, so toggling it redirects the next item without
            // restarting the component.
            if (Simulation)
            {
                await OutputSimulation.WriteAsync(data, cancellationToken);
            }
            else
            {
                await OutputNative.WriteAsync(data, cancellationToken);
            }
        }
    }
}
