// Stand-in for Hprose.RPC's push plugin, which NuGet does not serve here. The Broker adds "Publish"
// and "Fetch" to a Service and keeps pushed messages per topic until a subscriber fetches them;
// a Prosumer publishes through a Client.
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Hprose.RPC.Plugins.Push
{
    public class Broker
    {
        private readonly ConcurrentDictionary<string, ConcurrentQueue<object>> _topics = new ConcurrentDictionary<string, ConcurrentQueue<object>>();

        public Broker(Service service)
        {
            Service = service.AddMethod("Publish", this).AddMethod("Fetch", this);
        }

        public Service Service { get; }

        public bool Publish(string topic, object data)
        {
            _topics.GetOrAdd(topic, _ => new ConcurrentQueue<object>()).Enqueue(data);
            return true;
        }

        public object[] Fetch(string topic)
        {
            var messages = new List<object>();
            if (_topics.TryGetValue(topic, out var queue))
            {
                while (queue.TryDequeue(out var message)) messages.Add(message);
            }
            return messages.ToArray();
        }
    }

    public class Prosumer
    {
        private readonly Client _client;

        public Prosumer(Client client, string id)
        {
            _client = client;
        }

        public void Push(object data, string topic)
        {
            _client.Invoke<bool>("Publish", topic, data);
        }
    }
}
