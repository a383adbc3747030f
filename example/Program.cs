/*
 * Builds a two-step pipeline, Square feeding a DebugSwitch with Debug on, runs it in a
 * LogicContainer and prints the values passed through it. It then saves the container to a file,
 * loads a second container from that file and runs values through the copy. Finally it records
 * what leaves Square's output in the loaded container, loads that record and replays it, reading
 * each replayed value from the switch.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase;
using Norvilin.Robobase.Component;
using Norvilin.Robobase.Tools.DataRender;

namespace Example
{
    /// <summary>
    /// Squares each number it reads.
    /// </summary>
    [Serializable]
    public class Square : BaseComponent
    {
        public InputPort<Stamp<double>> Input = new InputPort<Stamp<double>>();
        public OutputPort<Stamp<double>> Output = new OutputPort<Stamp<double>>();

        /// <summary>
        /// Handles one value per call: it waits for the next stamp, then writes a new stamp built
        /// from the squared value alone, so 3 gives 9.
        /// </summary>
        public override async Task ExecuteAsync(CancellationToken token)
        {
            var stamp = await Input.ReadAsync(token);
            await Output.WriteAsync(StampFactory.Make(stamp.Data * stamp.Data), token);
        }
    }

    public static class Program
    {
        public static async Task Main()
        {
            ComponentManager.Instance.BroadcastAddress = IPAddress.Loopback;
            DataRenderConfig.BroadcastAddress = IPAddress.Loopback;

            var square = new Square { Id = "square" };
            // Debug must be on, since the switch passes nothing on while it is off.
            var debug = new DebugSwitch<double> { Id = "debug", Debug = true };
            BasePort.Connect(square.Output, debug.Input);
            var container = new LogicContainer(TestKit.Nlogger);
            await container.Add(new BaseComponent[] { square, debug });
            await container.SetEnable(true);
            Console.WriteLine($"3 -> {await Pass(container, 3)}");

            var file = Path.Combine(Path.GetTempPath(), "example.container");
            await container.Save(file);
            // The original is disabled before the copy is enabled, because the copy carries the
            // same Ids and an Id can be registered only once.
            await container.SetEnable(false);
            var loaded = new LogicContainer(TestKit.Nlogger);
            await loaded.Load(file);
            await loaded.SetEnable(true);
            Console.WriteLine($"loaded from {file}: 4 -> {await Pass(loaded, 4)}");

            // From here on the components come from the loaded container, whose objects differ
            // from the originals.
            square = (Square)loaded.GetComponent("square");
            var info = square.GetPortInfo(square.Output);
            var record = Path.Combine(Path.GetTempPath(), "example.record");
            ComponentManager.Instance.RecordPort(record, info);
            // Each value passes through Square while its output is recorded, so 1, 2 and 3 leave
            // it as 1, 4 and 9.
            foreach (var value in new[] { 1.0, 2.0, 3.0 })
            {
                Console.WriteLine($"recording {value} -> {await Pass(loaded, value)}");
            }
            await Task.Delay(300);
            await ComponentManager.Instance.StopRecord();

            ComponentManager.Instance.LoadRecord(record);
            Console.WriteLine($"{record} holds {ComponentManager.Instance.GetSummeryFrames().Count} frames; replaying them");
            ComponentManager.Instance.PlayPort(0, -1, 1, false, 20, info);
            for (var i = 0; i < 3; i++)
            {
                var replayed = await loaded.TestReadAsync<double>("debug", ((DebugSwitch<double>)loaded.GetComponent("debug")).Output.Id, CancellationToken.None);
                Console.WriteLine($"replayed {replayed.Data}");
            }
            await loaded.SetEnable(false);
        }

        /// <summary>
        /// Writes one value into Square's input and returns the next value read from the switch's
        /// output, so 4 gives 16.
        /// </summary>
        private static async Task<double> Pass(LogicContainer container, double value)
        {
            var square = (Square)container.GetComponent("square");
            var debug = (DebugSwitch<double>)container.GetComponent("debug");
            await container.TestWriteAsync(square.Id, square.Input.Id, value);
            return (await container.TestReadAsync<double>(debug.Id, debug.Output.Id, CancellationToken.None)).Data;
        }
    }
}
