/*
 * Test helpers shared by the component tests: a Doubler component that doubles integer stamps, a
 * client that logs container callbacks as strings, and Wait helpers that bound every wait with a
 * timeout.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Xunit;

namespace Norvilin.Robobase.Tests
{
    [Serializable]
    [Description("Doubler", "加倍", "doubles its input")]
    public class Doubler : BaseComponent
    {
        [Description("Input", "输入", "a number")]
        public InputPort<Stamp<int>> Input = new InputPort<Stamp<int>>();
        public OutputPort<Stamp<int>> Output = new OutputPort<Stamp<int>>();
        public int Throws;

        public override async Task ExecuteAsync(CancellationToken token)
        {
            var stamp = await Input.ReadAsync(token);
            // Each failing run still consumes one input. With Throws = 2, the first run decrements
            // it to 1 and throws the AggregateException from the faulted task's Wait, the second
            // throws the plain exception, and the third doubles normally.
            if (Throws > 0)
            {
                Throws--;
                if (Throws > 0) Task.FromException(new InvalidOperationException("fails in a task")).Wait();
                throw new InvalidOperationException("fails once");
            }
            // The input's mark is carried over unchanged to the doubled value.
            await Output.WriteAsync(StampFactory.MakeWithMark(stamp.Data * 2, stamp.Mark), token);
        }
    }

    public class Client : ILogicContainerClient
    {
        /// <summary>
        /// Callbacks are queued as text in arrival order, so tests can compare the whole sequence.
        /// </summary>
        public readonly ConcurrentQueue<string> Calls = new ConcurrentQueue<string>();

        public Task OnComponentStatusChangeAsync(string componentId, ComponentStatus status)
        {
            Calls.Enqueue($"status {componentId} {status}");
            return Task.CompletedTask;
        }

        public Task OnPortDataArriveAsync(string componentId, string portId)
        {
            Calls.Enqueue($"port {componentId} {portId}");
            return Task.CompletedTask;
        }

        public Task OnComponentLogAsync(Type type, string componentId, LogLevel level, string message)
        {
            Calls.Enqueue($"log {message}");
            return Task.CompletedTask;
        }
    }

    public static class Wait
    {
        public static CancellationToken Seconds(double seconds) => new CancellationTokenSource(TimeSpan.FromSeconds(seconds)).Token;

        public static async Task<T> Next<T>(OutputPort<Stamp<T>> port) => (await port.TestReadAsync(Seconds(5))).Data;

        public static async Task Nothing<T>(OutputPort<Stamp<T>> port)
        {
            await Task.Delay(300);
            Assert.Null(port.TestRead());
        }

        public static async Task Until(Func<bool> condition, double seconds = 5)
        {
            var token = Seconds(seconds);
            while (!condition())
            {
                // When the timeout expires, Task.Delay throws on the cancelled token, so an unmet
                // condition fails the test instead of looping forever.
                await Task.Delay(20, token);
            }
        }
    }
}
