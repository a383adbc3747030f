/*
 * Each ExecuteAsync call takes one item from InputSimulation while Simulation is on, or from
 * InputNative otherwise, and writes it to Output.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Norvilin.Robobase.Component
{
    [System.Serializable]
    public class SimulationOutputSwitch<T> : BaseComponent
    {
        public InputPort<Stamp<T>> InputSimulation = new InputPort<Stamp<T>>();
        public InputPort<Stamp<T>> InputNative = new InputPort<Stamp<T>>();
        public OutputPort<Stamp<T>> Output = new OutputPort<Stamp<T>>();
        

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            Stamp<T> data;
            // The mode is checked before the read, so a toggle made during a long wait takes
            // effect only on the next call.
            if (Simulation)
            {
                data = await InputSimulation.ReadAsync(cancellationToken);
                InputNative.CleanCache();
            }
            else
            {
                data = await InputNative.ReadAsync(cancellationToken);
                InputSimulation.CleanCache();
            }

            await Output.WriteAsync(data, cancellationToken);
        }
    }
}
