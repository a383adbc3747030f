/*
 * Tests for the tool layer. A data render component broadcasts its info and each stamp over UDP,
 * either whole or split into chunks. The binary and JSON serializers are round-tripped, and the
 * chunk splitter and assembler are checked. Plugin info is saved, zipped, unzipped and loaded, its
 * native dll is loaded, and trees are printed. Counted lets a test see whether a rejected
 * deserialization still built an object, and Receive bounds every UDP wait in J15.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Norvilin.Robobase.ComponentException;
using Norvilin.Robobase.Geometry;
using Norvilin.Robobase.Plugin;
using Norvilin.Robobase.Protocol;
using Norvilin.Robobase.Serialization;
using Norvilin.Robobase.Tools.DataRender;
using Xunit;

namespace Norvilin.Robobase.Tests
{
    [Serializable]
    public class Counted
    {
        /// <summary>
        /// Made is static and only Done increments it, so it counts deserialized instances for the
        /// whole process. J16 expects it to still be zero after its type-mismatch attempt.
        /// </summary>
        public static int Made;

        [System.Runtime.Serialization.OnDeserialized]
        private void Done(System.Runtime.Serialization.StreamingContext context) => Made++;
    }

    public class ToolTests
    {
        /// <summary>
        /// Races the receive against a 5000 ms delay. If the delay wins, Assert.Same fails, so a
        /// lost datagram fails the test instead of hanging it. Once the assert passes, the receive
        /// has completed and Result does not block.
        /// </summary>
        private static async Task<byte[]> Receive(UdpClient client)
        {
            var datagram = client.ReceiveAsync();
            Assert.Same(datagram, await Task.WhenAny(datagram, Task.Delay(5000)));
            return datagram.Result.Buffer;
        }

        [Fact]
        public async Task J15_DataRenderSendsItsInfoAndEachStampOverUdp()
        {
            // Loopback keeps the broadcasts on this machine, where the receivers below are bound.
            DataRenderConfig.BroadcastAddress = IPAddress.Loopback;
            var render = new DataRender<string>(TestKit.Logger);
            // Enabling is expected to throw while the Info property has not been set.
            Assert.Throws<ConstraintException>(() => render.Enable = true);
            // Interlocked.Increment on the shared NextDataPort hands out a fresh data port on
            // every call.
            var info = new DataRenderInfo("robot") { DataPort = Interlocked.Increment(ref DataRenderConfig.NextDataPort), Name = "text" };
            render.SetProperty("Info", info);
            // Both receivers are bound before Enable, so the info datagram sent on enabling can be
            // caught.
            using (var infoReceiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, DataRenderConfig.InfoPort)))
            using (var dataReceiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, info.DataPort)))
            {
                render.Enable = true;
                Assert.Equal(info, (await Receive(infoReceiver)).BinraryDeserializeObject<DataRenderInfo>());
                // DataType is expected to be filled in on the shared info object once the render
                // is enabled. For DataRender<string> it becomes Stamp<string>.
                Assert.Equal(typeof(Stamp<string>), info.DataType);
                var stamp = StampFactory.Make("hello");
                await render.Input.TestWriteAsync(stamp);
                Assert.Equal(stamp, (await Receive(dataReceiver)).BinraryDeserializeObject<Stamp<string>>());
                render.Enable = false;

                // With Split on, the render sends a stamp as ObjectChunk datagrams. Here 3000
                // random bytes give 4000 base64 characters, and the test expects more than one
                // chunk.
                render.SetProperty("Split", true);
                render.Enable = true;
                var large = StampFactory.Make(Convert.ToBase64String(TestKit.GenerateRandomBytes(3000)));
                await render.Input.TestWriteAsync(large);
                var chunks = new List<ObjectChunk> { (await Receive(dataReceiver)).BinraryDeserializeObject<ObjectChunk>() };
                // The first chunk's TotalCount says how many datagrams make up the whole object.
                while (chunks.Count < chunks[0].TotalCount)
                {
                    chunks.Add((await Receive(dataReceiver)).BinraryDeserializeObject<ObjectChunk>());
                }
                Assert.True(chunks.Count > 1);
                Assert.Equal(large, ObjectSpliter.Assemble(ref chunks).Single());
                render.Enable = false;
            }

            // The Doubler gets a component constraint on a Speed property of type double. The
            // container holding it is expected to refuse enabling on each of five tries.
            var refuser = new Doubler();
            refuser.Constraints.Add(new Constraint { Type = ConstraintType.Component, PropertyName = "Speed", PropertyType = typeof(double) });
            var other = new DataRender<string>(TestKit.Logger);
            other.SetProperty("Info", info);
            var refusing = new LogicContainer(TestKit.Nlogger);
            await refusing.Add(new BaseComponent[] { other, refuser });
            // Starts four sleeping tasks per processor, 32 on 8 cores, each sleeping 200 ms.
            // SetEnable therefore runs while the thread pool is busy. After the tasks drain and
            // another 300 ms pass, the other render must still be disabled.
            var busy = Enumerable.Range(0, 4 * Environment.ProcessorCount).Select(_ => Task.Factory.StartNew(() => Thread.Sleep(200), TaskCreationOptions.PreferFairness)).ToArray();
            Thread.Sleep(20);
            for (var i = 0; i < 5; i++)
            {
                Assert.False(await refusing.SetEnable(true));
            }
            await Task.WhenAll(busy);
            await Task.Delay(300);
            Assert.False(other.Enable);

            var container = new LogicContainer(TestKit.Nlogger);
            await container.Add(render);
            var file = Path.GetTempFileName();
            // A save and load round trip must restore the render's Info property under the same
            // Id.
            Assert.True(await container.Save(file));
            Assert.True(await container.Load(file));
            Assert.Equal(info, container.GetComponent(render.Id).GetProperty("Info"));
        }

        [Fact]
        public void J16_SerializersRoundTripSplitAndAssemble()
        {
            var pose = new Pose2D(1, 2, 0.5);
            var bytes = Serializer.BinrarySerializeObject(pose);
            Assert.Equal(pose, bytes.BinraryDeserializeObject<Pose2D>());
            Assert.Equal(pose, Serializer.BinraryDeserializeObject(bytes, typeof(Pose2D)));
            // Bytes of a Pose2D asked for as Pose3D must throw. The Counted case below must throw
            // as well, without running its deserialization callback.
            Assert.Throws<InvalidOperationException>(() => Serializer.BinraryDeserializeObject(bytes, typeof(Pose3D)));
            Assert.Throws<InvalidOperationException>(() => Serializer.BinraryDeserializeObject(Serializer.BinrarySerializeObject(new Counted()), typeof(Pose2D)));
            Assert.Equal(0, Counted.Made);

            var text = Convert.ToBase64String(TestKit.GenerateRandomBytes(3000));
            var chunks = ObjectSpliter.Split(text);
            Assert.True(chunks.Length > 1);
            Assert.All(chunks, x => Assert.Equal(typeof(string), x.DataType));
            // Reversing the chunks and skipping one leaves every chunk except the last, in reverse
            // order. Assemble yields nothing and keeps them all waiting. Once the last chunk is
            // added, the whole text comes back and the list is emptied, whatever the order.
            var waiting = chunks.Reverse().Skip(1).ToList();
            Assert.Empty(ObjectSpliter.Assemble(ref waiting));
            Assert.Equal(chunks.Length - 1, waiting.Count);
            waiting.Add(chunks.Last());
            Assert.Equal(text, ObjectSpliter.Assemble(ref waiting).Single());
            Assert.Empty(waiting);
            var expired = ObjectSpliter.Split(text).ToList();
            // A Timeout of zero marks the chunks as expired, and Assemble drops them without
            // producing anything.
            expired.ForEach(x => x.Timeout = 0);
            Assert.Empty(ObjectSpliter.Assemble(ref expired));
            Assert.Empty(expired);

            var comment = new Comment { Text = "t", Memo = "m" };
            // The same Comment appears twice in the list. After the round trip both entries are
            // one instance, so reference identity survives.
            var json = ObjectSerializer.Serialize(new List<object> { comment, comment });
            var back = (List<object>)ObjectSerializer.Deserialize(json);
            Assert.Equal("m", ((Comment)back[0]).Memo);
            Assert.Same(back[0], back[1]);
            Assert.Equal("t", ObjectSerializer.Deserialize<Comment>(ObjectSerializer.Serialize(comment)).Text);
        }

        [Fact]
        public void J17_PluginInfoSavesLoadsZipsAndLoadsItsNativeDll()
        {
            var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var dir = Path.Combine(root, "Demo");
            Directory.CreateDirectory(Path.Combine(dir, PluginInfo.NativeDirName));
            // An existing managed assembly is copied in under the native dll name, so
            // LoadNativeAssembly has a real file to load. Its name is checked further down.
            File.Copy(typeof(Universe.CpuUsage.CpuUsage).Assembly.Location, Path.Combine(dir, PluginInfo.NativeDirName, PluginInfo.GetNativeDllFileName("Demo")));
            var info = new PluginInfo { PluginName = "Demo", Version = "1.0" };
            info.NativeDepends.Add("libdemo.so");
            var file = Path.Combine(dir, "plugin.info");
            Assert.True(PluginInfo.Save(info, file));
            Assert.True(PluginInfo.Compress(dir));
            Directory.Delete(dir, true);
            // Compress is expected to leave Demo.zip beside the plugin directory. After the
            // directory is deleted, UnCompress restores it, and a second extraction of the same
            // archive is expected to return false.
            Assert.True(PluginInfo.UnCompress(Path.Combine(root, "Demo.zip")));
            Assert.False(PluginInfo.UnCompress(Path.Combine(root, "Demo.zip")));

            var loaded = PluginInfo.Load(file);
            Assert.Equal("1.0", loaded.Version);
            Assert.Equal("libdemo.so", loaded.NativeDepends.Single());
            // PluginPath comes out as the directory that holds the loaded info file.
            Assert.Equal(dir, loaded.PluginPath);
            Assert.Equal("Universe.CpuUsage", loaded.LoadNativeAssembly().GetName().Name);
            Assert.Null(PluginInfo.Load(Path.Combine(root, "missing.info")));
            Assert.Equal("DemoUnity.dll", PluginInfo.GetUnityDllFileName("Demo"));

            var tree = new TreeNode<string>("root");
            var a = new TreeNode<string>("a");
            a.AddChild(new TreeNode<string>("a1"));
            tree.AddChild(a);
            tree.AddChild(new TreeNode<string>("b"));
            var nl = Environment.NewLine;
            // Each level is indented four spaces. Children get ├── or └──, and │ continues the
            // line of a parent that has later siblings.
            Assert.Equal($"root{nl}    ├── a{nl}    │   └── a1{nl}    └── b{nl}", tree.ToString());
            Assert.Equal("Norvilin.Robobase" + nl, new TreeNode<Assembly>(typeof(PluginInfo).Assembly).ToString());
        }
    }
}
