/*
 * xUnit tests of LogicContainer: adding and removing components, checking and enabling them as one
 * unit, saving and loading them, reaching properties through PropertyDecorator, keeping user data
 * and measuring CPU cost. Most tests start from Chain, two connected Doublers in a container whose
 * Client collects entries in Calls, so tests can look for port, status and log entries. Values go
 * in and out through the container's TestWriteAsync and TestReadAsync by component and port Id,
 * and each input leaves the chain multiplied by four.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Norvilin.Robobase.Tests
{
    /// <summary>
    /// Spins on the clock for 20 ms and then waits 5 ms, so about four fifths of each run keeps a
    /// thread busy and the CPU monitor has cost to measure; the wait observes the token, so a stop
    /// during it ends the run.
    /// </summary>
    [Serializable]
    public class Burner : BaseComponent
    {
        public override Task ExecuteAsync(CancellationToken token)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 20)
            {
            }
            return Task.Delay(5, token);
        }
    }

    public class ContainerTests
    {
        /// <summary>
        /// Links first's output to second's input before both are added; Result blocks until Add
        /// has finished.
        /// </summary>
        private static (LogicContainer, Client, Doubler, Doubler) Chain()
        {
            var client = new Client();
            var container = new LogicContainer(TestKit.Nlogger) { Client = client };
            var first = new Doubler();
            var second = new Doubler();
            BasePort.Connect(first.Output, second.Input);
            Assert.True(container.Add(new BaseComponent[] { first, second }).Result);
            return (container, client, first, second);
        }

        [Fact]
        public async Task J5_ContainerHoldsRunsAndReportsComponents()
        {
            var (container, client, first, second) = Chain();
            // Adding a component the container already holds returns false.
            Assert.False(await container.Add(first));
            var simulatorOnly = new Doubler { IsRequireSimulator = true };
            // A simulator-only feeder is not enabled with the container, and its link to first is
            // removed, which leaves its ConnectedPorts empty.
            BasePort.Connect(simulatorOnly.Output, first.Input);
            await container.Add(simulatorOnly);

            Assert.True(await container.SetEnable(true));
            Assert.True(await container.IsEnabled());
            Assert.False(simulatorOnly.Enable);
            Assert.Empty(simulatorOnly.Output.ConnectedPorts);
            // Through both Doublers, 1 becomes 4; with mark 9, 2 becomes 8, and the read waits for
            // an output that carries that mark.
            await container.TestWriteAsync(first.Id, first.Input.Id, 1);
            Assert.Equal(4, (await container.TestReadAsync<int>(second.Id, second.Output.Id, Wait.Seconds(5))).Data);
            await container.TestWriteAsyncWithMark(first.Id, first.Input.Id, 2, 9);
            Assert.Equal(8, (await container.TestReadAsyncWithMark<int>(second.Id, second.Output.Id, 9, Wait.Seconds(5))).Data);
            // Once running, the container reports to Client: port and status entries for its
            // components and a log line on a successful start. It also gives each component a
            // BridgeLogger and sets itself as the component's Container.
            await container.PrintAllComponentStatus();
            Assert.Contains($"port {second.Id} {second.Output.Id}", client.Calls);
            Assert.Contains($"status {first.Id} {ComponentStatus.ExecuteBegin}", client.Calls);
            Assert.Contains(client.Calls, x => x.StartsWith("log 组件启动成功"));
            Assert.IsType<BridgeLogger>(first.Logger);
            Assert.Same(container, first.Container);

            // Removing by Id disables the component and drops it; removing it again gives false.
            Assert.True(await container.Remove(first.Id));
            Assert.False(first.Enable);
            Assert.False(await container.Remove(first));
            Assert.True(await container.SetEnable(false));
            Assert.Null(container.GetComponent(first.Id));

            // feeder and a Doubler outside the container both feed second's input, and
            // CheckConnections still passes. Once twin, a second contained feeder of that input,
            // is added, Check fails and SetEnable refuses the whole container, so second stays
            // disabled.
            var feeder = new Doubler();
            BasePort.Connect(feeder.Output, second.Input);
            BasePort.Connect(new Doubler().Output, second.Input);
            await container.Add(feeder);
            Assert.True(await container.CheckConnections());
            var twin = new Doubler();
            BasePort.Connect(twin.Output, second.Input);
            await container.Add(twin);
            Assert.False(await container.Check());
            Assert.False(await container.SetEnable(true));
            Assert.False(second.Enable);
        }

        [Fact]
        public async Task J6_SavedContainerLoadsConnectedAndRunsAgain()
        {
            var (container, _, first, second) = Chain();
            // Saving writes the file but keeps the same component objects in the container.
            var file = Path.GetTempFileName();
            Assert.True(await container.Save(file));
            Assert.True(await container.IsValidate(file));
            Assert.Same(first, container.GetComponent(first.Id));
            // A file that is not a saved container fails both IsValidate and Load.
            File.WriteAllText(file + ".bad", "not a container");
            Assert.False(await container.IsValidate(file + ".bad"));
            Assert.False(await container.Load(file + ".bad"));

            var client = new Client();
            var loaded = new LogicContainer(TestKit.Nlogger) { Client = client };
            // Load builds new objects with the saved Ids and rebuilds their link, so copy's output
            // leads only to copy2's input, and 5 gives 20.
            Assert.True(await loaded.Load(file));
            var copy = (Doubler)loaded.GetComponent(first.Id);
            var copy2 = (Doubler)loaded.GetComponent(second.Id);
            Assert.NotSame(first, copy);
            Assert.Same(copy2.Input, copy.Output.ConnectedPorts.Single());
            Assert.True(await loaded.SetEnable(true));
            await loaded.TestWriteAsync(copy.Id, copy.Input.Id, 5);
            Assert.Equal(20, (await loaded.TestReadAsync<int>(copy2.Id, copy2.Output.Id, Wait.Seconds(5))).Data);
            // The port entry may reach the new Client after the value does, so the test waits for
            // it.
            await Wait.Until(() => client.Calls.Contains($"port {copy2.Id} {copy2.Output.Id}"));
            await loaded.SetEnable(false);

            // The no-argument Save returns a value that Load accepts; loading it leaves two
            // components, not four, so Load replaces what the container held.
            Assert.True(await loaded.Load(await container.Save()));
            Assert.Equal(2, loaded.GetComponentsClones().Count);
        }

        [Fact]
        public async Task J7_PropertiesThroughTheContainerAndDecorators()
        {
            var (container, _, first, _) = Chain();
            // The three decorators reach the container's own properties, first's properties and
            // first.Input's properties through one interface.
            var ofContainer = new PropertyDecorator(container);
            var ofComponent = new PropertyDecorator(container, first.Id);
            var ofPort = new PropertyDecorator(container, first.Id, first.Input.Id);

            ofContainer.SetProperty("Speed", 2.5);
            ofContainer.AddPropertyDescription("Speed", "m/s");
            // Values and descriptions set through the decorator read back from the container;
            // renaming keeps the value, and renaming onto an existing name fails.
            Assert.Equal(2.5, await container.GetProperty("Speed"));
            Assert.Equal("m/s", await container.GetPropertyDescription("Speed"));
            Assert.True(ofContainer.RenameProperty("Speed", "Rate"));
            Assert.Equal(new[] { "Rate" }, ofContainer.GetPropertyNames());
            Assert.Equal(2.5, ofContainer.SerializeProperties["Rate"]);
            ofContainer.SetProperty("Other", 1);
            Assert.False(ofContainer.RenameProperty("Rate", "Other"));
            Assert.Equal(2.5, await container.GetProperty("Rate"));
            Assert.True(ofContainer.RemoveProperty("Other"));
            Assert.True(ofContainer.RemoveProperty("Rate"));
            Assert.False(ofContainer.IsPropertyExist("Rate"));

            // A component property written as {Rate} stays as that text while the container is not
            // enabled.
            ofComponent.SetProperty("Gain", "{Rate}");
            ofComponent.AddPropertyDescription("Gain", "g");
            Assert.Equal("{Rate}", first.GetProperty("Gain"));
            Assert.Equal("g", await container.GetComponentPropertyDescription(first.Id, "Gain"));
            Assert.True(ofComponent.RenameProperty("Gain", "K"));
            Assert.Equal("{Rate}", (await container.GetComponentProperties(first.Id))["K"]);
            // These two calls judge only the braced form: Rate was removed from the container
            // above, yet {Rate} still counts and maps to Rate, while a plain Rate gives false and
            // null.
            Assert.True(await container.IsContainerProperty((string)ofComponent.GetProperty("K")));
            Assert.Equal("Rate", await container.GetContainerPropertyName("{Rate}"));
            Assert.False(await container.IsContainerProperty("Rate"));
            Assert.Null(await container.GetContainerPropertyName("Rate"));

            // Port properties work the same way and end up on first.Input itself.
            ofPort.SetProperty("Unit", "m");
            ofPort.AddPropertyDescription("Unit", "metre");
            Assert.Equal("m", first.Input.GetProperty("Unit"));
            Assert.True(await container.IsPortPropertyExist(first.Id, first.Input.Id, "Unit"));
            Assert.Equal("metre", ofPort.GetPropertyDescription("Unit"));
            Assert.Equal(new[] { "Unit" }, await container.GetPortPropertyNames(first.Id, first.Input.Id));
            Assert.True(ofPort.RenameProperty("Unit", "U"));
            Assert.True(ofPort.RemoveProperty("U"));
            Assert.Empty(ofPort.SerializeProperties);

            // An unknown component Id makes the decorator throw. ThrowsAny accepts any exception
            // type, whereas ThrowsAsync<Exception> requires exactly Exception from SetPortProperty
            // with an unknown port.
            Assert.ThrowsAny<Exception>(() => new PropertyDecorator(container, "nobody").GetProperty("K"));
            await Assert.ThrowsAsync<Exception>(() => container.SetPortProperty(first.Id, "no port", "U", 1));
        }

        [Fact]
        public async Task J8_UserDataPersists()
        {
            var container = new LogicContainer(TestKit.Nlogger);
            // A later SetUserData overwrites the earlier value, and RemoveUserData drops Temp
            // before the save.
            await container.SetUserData("Owner", "ann");
            await container.SetUserData("Owner", "bob");
            await container.SetUserData("Temp", 1);
            await container.RemoveUserData("Temp");
            Assert.True(await container.SaveUserData());
            // A new container reads what the first one saved, so the store outlives a container;
            // the test then clears and saves it so no data is left for later runs.
            var reloaded = new LogicContainer(TestKit.Nlogger);
            Assert.Equal("bob", await reloaded.GetUserData("Owner"));
            Assert.Null(await reloaded.GetUserData("Temp"));
            await reloaded.ClearUserData();
            await reloaded.SaveUserData();

            var file = Path.GetTempFileName();
            // The temp file is deleted so that FileUserData starts with no file at all.
            File.Delete(file);
            var data = new FileUserData(file, TestKit.Nlogger);
            data.SetUserData("Size", 3);
            data.SetUserData("Name", "x");
            data.RemoveUserData("Name");
            Assert.True(data.SaveUserData());
            var again = new FileUserData(file, TestKit.Nlogger);
            Assert.Equal(3, again.GetUserData("Size"));
            Assert.False(again.IsExist("Name"));
            again.ClearUserData();
            Assert.Null(again.GetUserData("Size"));

            // A file that cannot be read as user data gives null values rather than an exception.
            File.WriteAllText(file, "garbage");
            Assert.Null(new FileUserData(file, TestKit.Nlogger).GetUserData("Size"));

            // Instance throws until Initialize has run, so this check holds only if nothing
            // earlier in the test process has initialized the manager.
            Assert.Throws<InvalidOperationException>(() => UserDataManager.Instance);
            UserDataManager.Initialize(file + ".managed");
            UserDataManager.Instance.UserData.SetUserData("k", "v");
            Assert.True(UserDataManager.Instance.UserData.SaveUserData());
            Assert.Equal("v", new FileUserData(file + ".managed", TestKit.Nlogger).GetUserData("k"));
        }

        [Fact]
        public async Task J9_MonitorMeasuresCpuCostPerComponent()
        {
            var client = new Client();
            var container = new LogicContainer(TestKit.Nlogger) { Client = client };
            var burner = new Burner();
            await container.Add(burner);
            await container.SetEnable(true);
            // An unknown Id gives a cost of -1.
            Assert.Equal(-1f, await container.GetCpuCost("no-such-id"));

            // With monitoring on, the container measures burner and the whole process, logs both
            // through Client and adds CPUCost to the status string.
            await container.SetMonitor(true);
            await Wait.Until(() => container.GetCpuCost(burner.Id).Result > 0.1, 10);
            await Wait.Until(() => container.ProcessCpuCost > 0.1, 10);
            Assert.Contains(client.Calls, x => x.StartsWith("log CPU Cost:Burner:"));
            Assert.Contains(client.Calls, x => x.StartsWith("log procssCputCost:"));
            Assert.Contains("CPUCost:", burner.ToStatusString());

            // After monitoring is switched off, the first pause lets any report already under way
            // arrive; the count of CPU Cost log lines must then stay the same over the next 1.5 s.
            await container.SetMonitor(false);
            await Task.Delay(1500);
            var count = client.Calls.Count(x => x.StartsWith("log CPU Cost:"));
            await Task.Delay(1500);
            Assert.Equal(count, client.Calls.Count(x => x.StartsWith("log CPU Cost:")));
            await container.SetEnable(false);
        }
    }
}
