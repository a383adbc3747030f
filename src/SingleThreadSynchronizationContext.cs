/*
 * Queues posted callbacks in a blocking collection and runs them in posting order on whichever
 * thread calls RunOnCurrentThread. That call blocks while the queue is empty and returns only
 * after Complete is called and the queue drains.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Norvilin.Robobase
{
    public class SingleThreadSynchronizationContext : SynchronizationContext
    {
        readonly BlockingCollection<KeyValuePair<SendOrPostCallback, object>> _queue =
            new BlockingCollection<KeyValuePair<SendOrPostCallback, object>>();

        public override void Post(SendOrPostCallback d, object state)
        {
            _queue.Add(new KeyValuePair<SendOrPostCallback, object>(d, state));
        }

        public void RunOnCurrentThread()
        {
            foreach (var workItem in _queue.GetConsumingEnumerable())
                workItem.Key(workItem.Value);
        }

        public void Complete()
        {
            _queue.CompleteAdding();
        }
    }
}
