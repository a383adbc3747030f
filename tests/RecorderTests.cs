/*
 * Tests for the component manager's recorder: recording an output port to a file, loading it back
 * as summary and data frames, replaying frames into the port at chosen speeds, and serving the
 * same operations plus a UDP discovery broadcast over RPC. All tests share the manager singleton,
 * so each stops recording or playing, clears callbacks and disables its components before it ends.
 * The Record helper produces the recordings the tests read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Norvilin.Robobase.Component;
using Norvilin.Robobase.Protocol;
using Xunit;

namespace Norvilin.Robobase.Tests
{
    public class RecorderTests
    {
        private static ComponentManager Manager => ComponentManager.Instance;

        /// <summary>
        /// Enables a Doubler, records its output to a temp file while feeding it the values 30 ms
        /// apart, and waits until every value has been executed. It then waits 300 ms more so the
        /// last output reaches the recorder before StopRecord closes the file; the recorded values
        /// are the doubled inputs.
        /// </summary>
        private static async Task<(string, Doubler, PortInfo)> Record(params int[] values)
        {
            var producer = new Doubler();
            producer.Enable = true;
            var info = producer.GetPortInfo(producer.Output);
            var file = Path.GetTempFileName();
            Manager.RecordPort(file, info);
            foreach (var value in values)
            {
                await producer.Input.TestWriteAsync(StampFactory.Make(value));
                await Task.Delay(30);
            }
            await Wait.Until(() => producer.ExecuteCount >= (ulong)values.Length);
            await Task.Delay(300);
            await Manager.StopRecord();
            return (file, producer, info);
        }

        [Fact]
        public async Task J12_RecordingWritesOneFramePerValue()
        {
            var (file, producer, info) = await Record(1, 2, 3);
            Assert.True(Manager.LoadRecord(file));
            var frames = Manager.GetSummeryFrames();
            // Frame ids count from 0 in write order, and each data frame holds the doubled value.
            Assert.Equal(new long[] { 0, 1, 2 }, frames.Select(x => x.FrameId));
            Assert.All(frames, x => Assert.Equal(info, x.PortInfo));
            Assert.Equal(new object[] { 2, 4, 6 }, frames.Select(x => Manager.GetDataFrame(x).Data));

            // A misspelt port name must not hang RecordPort, create the file or leave a connection
            // on the real output port.
            var mistyped = new PortInfo { ComponentId = producer.Id, Name = "Outptu" };
            Assert.True(Task.Run(() => Manager.RecordPort(file + ".none", mistyped)).Wait(5000));
            Assert.False(File.Exists(file + ".none"));
            Assert.Empty(producer.Output.ConnectedPorts);
            producer.Enable = false;

            var first = new Doubler { Enable = true };
            var second = new Doubler { Enable = true };
            var (fileA, fileB) = (Path.GetTempFileName(), Path.GetTempFileName());
            Manager.RecordPort(fileA, first.GetPortInfo(first.Output));
            await first.Input.TestWriteAsync(StampFactory.Make(1));
            await Task.Delay(300);
            // Starting the second recording ends the first: 4, produced by first after this line,
            // is in neither file, so fileA holds only 2 and fileB only 6.
            Manager.RecordPort(fileB, second.GetPortInfo(second.Output));
            await first.Input.TestWriteAsync(StampFactory.Make(2));
            await second.Input.TestWriteAsync(StampFactory.Make(3));
            await Task.Delay(300);
            await Manager.StopRecord();
            Assert.True(Manager.LoadRecord(fileA));
            Assert.Equal(new object[] { 2 }, Manager.GetSummeryFrames().Select(x => Manager.GetDataFrame(x).Data));
            Assert.True(Manager.LoadRecord(fileB));
            Assert.Equal(new object[] { 6 }, Manager.GetSummeryFrames().Select(x => Manager.GetDataFrame(x).Data));
            // Stopping leaves no recorder connection on the output port.
            Assert.Empty(first.Output.ConnectedPorts);
            first.Enable = false;
            second.Enable = false;
        }

        [Fact]
        public async Task J13_RecordingReplaysIntoTheOutputPort()
        {
            var (file, producer, info) = await Record(1, 2, 3);
            var sink = new Doubler();
            BasePort.Connect(producer.Output, sink.Input);
            sink.Enable = true;
            var played = new ConcurrentQueue<long>();
            var clock = Stopwatch.StartNew();
            var times = new ConcurrentQueue<long>();
            Manager.SetCurrentFrameChanged(x => { played.Enqueue(x.FrameId); times.Enqueue(clock.ElapsedMilliseconds); });

            Assert.True(Manager.LoadRecord(file));
            // With start 0 and end -1 all three frames play at speed 1. Playing disables the live
            // producer, so the recorded 2, 4, 6 reach the sink, which doubles them to 4, 8, 12.
            Manager.PlayPort(0, -1, 1, false, 20, info);
            Assert.True(Manager.IsPlaying());
            Assert.False(producer.Enable);
            Assert.Equal(new[] { 4, 8, 12 }, new[] { await Wait.Next(sink.Output), await Wait.Next(sink.Output), await Wait.Next(sink.Output) });
            await Wait.Until(() => !Manager.IsPlaying());
            Assert.Equal(new long[] { 0, 1, 2 }, played);
            var frames = Manager.GetSummeryFrames();
            Assert.Equal(3, frames.Count);
            Assert.Equal(2, Manager.GetDataFrame(frames[0]).Data);

            // Start and end 1 with looping replays frame 1 repeatedly, as the three callbacks
            // below show.
            Manager.PlayPort(1, 1, 2, true, 20, info);
            await Wait.Until(() => played.Count >= 6);
            Assert.Equal(new long[] { 1, 1, 1 }, played.Skip(3).Take(3));
            // At speed 0.1 the gaps between frames stretch about tenfold, so the time across the
            // last three callbacks must be 9–12 times the recorded span from frame 0 to frame 2.
            // Once playback is done, no further callbacks arrive.
            Manager.PlayPort(0, -1, 0.1f, false, 20, info);
            await Wait.Until(() => !Manager.IsPlaying());
            var count = played.Count;
            await Task.Delay(200);
            Assert.Equal(count, played.Count);
            var span = frames[2].TimeStamp - frames[0].TimeStamp;
            Assert.InRange(times.Last() - times.Reverse().ElementAt(2), span * 9, span * 12);
            Manager.StopPlay();

            producer.Enable = true;
            Assert.True(Manager.LoadRecord(file));
            // A start frame beyond the three recorded frames plays nothing.
            Manager.PlayPort(99, -1, 1, false, 20, info);
            Assert.False(Manager.IsPlaying());
            Assert.False(Manager.LoadRecord(file + ".missing"));
            // The callback is cleared because the manager outlives this test.
            Manager.SetCurrentFrameChanged(null);
            sink.Enable = false;
        }

        [Fact]
        public async Task J14_RecorderServesItsMethodsAndPushesFramesOverRpc()
        {
            var (file, _, info) = await Record(1, 2);
            Manager.RobotId = "robot-7";
            Manager.BroadcastAddress = IPAddress.Loopback;
            // The discovery socket is bound and already receiving before the service starts, so
            // the first broadcast on port 8289 is not missed.
            using (var discovery = new UdpClient(new IPEndPoint(IPAddress.Loopback, 8289)))
            {
                var datagram = discovery.ReceiveAsync();
                Manager.StartRpcService();
                try
                {
                    // The datagram carries the robot id in ASCII, and a second datagram shows the
                    // broadcast repeats.
                    Assert.True(datagram.Wait(5000));
                    Assert.Equal("robot-7", Encoding.ASCII.GetString(datagram.Result.Buffer));
                    Assert.True(discovery.ReceiveAsync().Wait(5000));

                    var client = new Hprose.RPC.Client("tcp4://127.0.0.1:8299");
                    Assert.Equal("x", client.Invoke<string>("RpcTest", "x"));
                    Assert.True(client.Invoke<bool>("LoadRecord", file));
                    var frames = client.Invoke<List<SummeryFrame>>("GetSummeryFrames");
                    Assert.Equal(new long[] { 0, 1 }, frames.Select(x => x.FrameId));
                    Assert.Equal(4, client.Invoke<DataFrame>("GetDataFrame", frames[1]).Data);
                    // Fetch of SummeryFrames returns a single byte array holding the
                    // binary-serialized frame list.
                    var summary = (byte[])client.Invoke<object[]>("Fetch", "SummeryFrames").Single();
                    Assert.Equal(2, summary.BinraryDeserializeObject<List<SummeryFrame>>().Count);

                    client.Invoke<object>("PlayPort", 0, -1, 1, false, 20, new[] { info });
                    var pushed = new List<object>();
                    // CurrentSummeryFrame is polled until two pushed frames have been collected
                    // across calls; they must arrive as frames 0 and 1, in order.
                    await Wait.Until(() =>
                    {
                        pushed.AddRange(client.Invoke<object[]>("Fetch", "CurrentSummeryFrame"));
                        return pushed.Count >= 2;
                    });
                    Assert.Equal(new long[] { 0, 1 }, pushed.Cast<SummeryFrame>().Select(x => x.FrameId));
                    client.Invoke<object>("StopPlay");
                    Assert.Equal(typeof(double), client.Invoke<Type>("GetTypeTest"));
                    // Calling an unknown method surfaces as an Exception on the client.
                    Assert.Throws<Exception>(() => client.Invoke<object>("NoSuchMethod"));
                }
                finally
                {
                    Manager.StopRpcService();
                }
                // After StopRpcService the TCP port refuses connections.
                Assert.ThrowsAny<SocketException>(() => new TcpClient("127.0.0.1", 8299));
            }
        }
    }
}
