/*
 * xUnit tests that drive Doubler, switch and group components directly, without a container, and
 * check their ports, properties, constraints and registry entries. Values go in through an input
 * port's TestWriteAsync and come out through TestReadAsync or the Wait helpers, which read what
 * the last component in a chain produced. Enabling starts a component's loop and registers it with
 * ComponentManager.Instance, which the whole test process shares. For that reason, each test
 * disables what it enabled before it ends.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Norvilin.Robobase.Component;
using Norvilin.Robobase.ComponentException;
using Xunit;

namespace Norvilin.Robobase.Tests
{
    public class ComponentTests
    {
        /// <summary>
        /// Walks one chain a → b through its whole lifecycle; each Doubler doubles, so an input x
        /// leaves b as 4x, for example 1 → 2 → 4.
        /// </summary>
        [Fact]
        public async Task J1_DataflowRunsPausesResumesSurvivesAnExceptionAndStops()
        {
            var a = new Doubler();
            var b = new Doubler();
            Assert.Equal("Input", a.InputPorts.Single().Name);
            Assert.Equal("Output", a.OutputPorts.Single().Name);
            // Connect returns true only for a new output-to-input link; repeating the same pair
            // gives false, and so does passing the ports the other way round.
            Assert.True(BasePort.Connect(a.Output, b.Input));
            Assert.False(BasePort.Connect(a.Output, b.Input));
            Assert.False(BasePort.Connect(b.Input, a.Output));
            a.Enable = b.Enable = true;

            // The mark 7 must come through both components unchanged while the data goes 1 → 2 →
            // 4.
            await a.Input.TestWriteAsync(StampFactory.MakeWithMark(1, 7));
            var stamp = await b.Output.TestReadAsync(Wait.Seconds(5));
            Assert.Equal(4, stamp.Data);
            Assert.Equal(7, stamp.Mark);

            // Pause is only requested, and the status changes on the component's own loop, so the
            // test waits for it; after Resume, the next value, 2, still comes out as 8.
            a.Pause();
            await Wait.Until(() => a.Status == ComponentStatus.Pause);
            a.Resume();
            await a.Input.TestWriteAsync(StampFactory.Make(2));
            Assert.Equal(8, await Wait.Next(b.Output));

            // With Throws set to 2, the test expects 3 and 4 to give no output: the next value at
            // b is 20, which is 5 doubled twice, and a is still enabled afterwards.
            a.Throws = 2;
            await a.Input.TestWriteAsync(StampFactory.Make(3));
            await a.Input.TestWriteAsync(StampFactory.Make(4));
            await a.Input.TestWriteAsync(StampFactory.Make(5));
            Assert.Equal(20, await Wait.Next(b.Output));
            Assert.True(a.Enable);

            a.Pause();
            await Wait.Until(() => a.Status == ComponentStatus.Pause);
            // Disabling a paused component must clear the Pause status; after re-enabling, values
            // flow again in order, 1 → 4 and 2 → 8.
            a.Enable = false;
            await Task.Delay(300);
            Assert.NotEqual(ComponentStatus.Pause, a.Status);
            a.Enable = true;
            await a.Input.TestWriteAsync(StampFactory.Make(1));
            await a.Input.TestWriteAsync(StampFactory.Make(2));
            Assert.Equal(new[] { 4, 8 }, new[] { await Wait.Next(b.Output), await Wait.Next(b.Output) });

            // The loop task runs for as long as the component is enabled, so it has not finished
            // after 100 ms; pause, disable and enable must end it within five seconds, and a new
            // loop still turns 3 into 12.
            var loop = a.GetTaskLoop();
            Assert.False(loop.Wait(100));
            a.Pause();
            await Wait.Until(() => a.Status == ComponentStatus.Pause);
            a.Enable = false;
            a.Enable = true;
            Assert.True(loop.Wait(5000));
            await a.Input.TestWriteAsync(StampFactory.Make(3));
            Assert.Equal(12, await Wait.Next(b.Output));

            // Disconnect returns true for an existing link; while the link is gone, 5 written to a
            // reaches nothing at b, and the link is then restored.
            Assert.True(BasePort.Disconnect(a.Output, b.Input));
            await a.Input.TestWriteAsync(StampFactory.Make(5));
            await Wait.Nothing(b.Output);
            Assert.True(BasePort.Connect(a.Output, b.Input));

            // The Disable status is already set when the setter returns, and a disabled component
            // passes nothing on.
            a.Enable = false;
            Assert.Equal(ComponentStatus.Disable, a.Status);
            await a.Input.TestWriteAsync(StampFactory.Make(6));
            await Wait.Nothing(b.Output);
            b.Enable = false;
        }

        /// <summary>
        /// Two constraints, one on the component and one on its input port; each counts as broken
        /// while its property is missing or has the wrong type.
        /// </summary>
        [Fact]
        public void J2_EnableIsRefusedWhileARequiredOrTypedPropertyIsMissingOrWrong()
        {
            var component = new Doubler();
            component.Constraints.Add(new Constraint { Type = ConstraintType.Component, PropertyName = "Speed", PropertyType = typeof(double) });
            component.Constraints.Add(new Constraint { Type = ConstraintType.InputPort, PropertyName = "Unit", PropertyType = typeof(string) });

            // Both properties are missing, so two constraints are broken and Enable throws.
            Assert.Equal(2, component.InvalidateConstraints().Count);
            Assert.Throws<ConstraintException>(() => component.Enable = true);
            // Speed now exists but holds a string where a double is required, so only Speed stays
            // broken; Enable is still refused and the component stays disabled.
            component.SetProperty("Speed", "fast");
            component.Input.SetProperty("Unit", "m");
            Assert.Equal("Speed", component.InvalidateConstraints().Single().PropertyName);
            Assert.Throws<ConstraintException>(() => component.Enable = true);
            Assert.False(component.Enable);

            // A double satisfies Speed, and the optional Limit constraint on the output port is
            // given an int, so Enable succeeds.
            component.SetProperty("Speed", 1.5);
            component.Constraints.Add(new Constraint { Type = ConstraintType.OutputPort, PropertyName = "Limit", PropertyType = typeof(int), Required = false });
            component.Output.SetProperty("Limit", 3);
            component.Enable = true;
            Assert.True(component.Enable);
            component.Enable = false;
        }

        [Fact]
        public void J3_ComponentsDescribeThemselvesTheirPortsAndStatus()
        {
            var component = new Doubler { Id = "Doubler-" + System.Guid.NewGuid() };
            component.SetProperty("Speed", 2);
            component.AddPropertyDescription("Speed", "how fast");
            // RenameProperty moves the value to the new name but leaves the description under the
            // old name, where GetPropertyDescription still finds it.
            Assert.True(component.RenameProperty("Speed", "Rate"));
            Assert.Equal(2, component.GetProperty("Rate"));
            Assert.Null(component.GetProperty("Speed"));
            Assert.Equal("how fast", component.GetPropertyDescription("Speed"));
            Assert.Equal(new[] { "Rate" }, component.GetPropertyNames());
            // Renaming onto a name that already exists fails and keeps Rate's value;
            // RemoveProperty returns true only while the property exists.
            component.SetProperty("Other", 1);
            Assert.False(component.RenameProperty("Rate", "Other"));
            Assert.Equal(2, component.GetProperty("Rate"));
            Assert.True(component.RemoveProperty("Other"));
            Assert.True(component.RemoveProperty("Rate"));
            Assert.False(component.RemoveProperty("Rate"));
            Assert.False(component.IsPropertyExist("Rate"));

            // The test expects a Chinese name on Doubler's description, a short description on the
            // input port and null for the output port.
            Assert.Equal("加倍", component.GetDescription().NameInChinese);
            Assert.Equal("a number", component.GetPortDescription(component.Input).ShortDescription);
            Assert.Null(component.GetPortDescription(component.Output));
            // Port info ties the port to its component's Id, to its name and to its data type,
            // here int.
            var info = component.GetPortInfo(component.Output);
            Assert.Equal(component.Id, info.ComponentId);
            Assert.Equal("Output", info.Name);
            Assert.Equal(typeof(int), info.GetDataType());
            // Port lookup by Id ignores case, as does Kits.FindComponent with the lower-cased
            // component Id; an unknown component Id gives a null port.
            Assert.Same(component.Input, component.GetPort(component.Input.Id.ToUpper()));

            var components = new List<BaseComponent> { new Doubler(), component };
            Assert.Same(component, Kits.FindComponent(components, component.Id.ToLower()));
            Assert.Same(component.Output, Kits.GetPort(components, component.Id, component.Output.Id));
            Assert.Null(Kits.GetPort(components, "nobody", component.Output.Id));

            // Kits.SetEnable switches every listed component. The second line of ShortStatus must
            // show Enable:True, and ToStatusString puts each input port on its own line, indented
            // by eight spaces.
            Kits.SetEnable(components, true, TestKit.Logger);
            Assert.Contains("Enable:True", Kits.ShortStatus(components).Split('\n')[1]);
            Assert.StartsWith("Doubler", component.ToStatusStringShort());
            Assert.Contains("ID:" + component.Id, component.ToStatusString());
            Assert.Contains("\n        InputPort:" + component.Input.Id, component.ToStatusString());
            Kits.SetEnable(components, false, TestKit.Logger);
            Assert.Contains("Enable:False", component.ToStatusStringShort());
        }

        [Fact]
        public async Task J4_SwitchesRouteByDebugAndSimulation()
        {
            var debug = new DebugSwitch<int>();
            var input = new SimulationInputSwitch<int>();
            var output = new SimulationOutputSwitch<int> { Simulation = true };
            debug.Enable = input.Enable = output.Enable = true;

            // With Debug off, the switch drops its input: 1 never arrives, not even after Debug is
            // turned on, because the next value read is 2.
            await debug.Input.TestWriteAsync(StampFactory.Make(1));
            await Wait.Nothing(debug.Output);
            debug.Debug = true;
            await debug.Input.TestWriteAsync(StampFactory.Make(2));
            Assert.Equal(2, await Wait.Next(debug.Output));

            // The input switch sends values to OutputNative while Simulation is off and to
            // OutputSimulation once it is on, keeping their order (4, then 5) and leaving nothing
            // on OutputNative.
            await input.Input.TestWriteAsync(StampFactory.Make(3));
            Assert.Equal(3, await Wait.Next(input.OutputNative));
            input.Simulation = true;
            await input.Input.TestWriteAsync(StampFactory.Make(4));
            await input.Input.TestWriteAsync(StampFactory.Make(5));
            Assert.Equal(4, await Wait.Next(input.OutputSimulation));
            Assert.Equal(5, await Wait.Next(input.OutputSimulation));
            Assert.Null(input.OutputNative.TestRead());

            // In simulation mode, the output switch forwards only InputSimulation: 7 comes out,
            // and 6 from InputNative is dropped.
            await output.InputNative.TestWriteAsync(StampFactory.Make(6));
            await output.InputSimulation.TestWriteAsync(StampFactory.Make(7));
            Assert.Equal(7, await Wait.Next(output.Output));
            await Wait.Nothing(output.Output);

            debug.Enable = input.Enable = output.Enable = false;
        }

        [Fact]
        public void J10_GroupsEnableChildrenAndResolveGroupProperties()
        {
            var group = new GroupComponent(TestKit.Logger, "outer");
            group.SetProperty("Speed", 3);
            var child = new Doubler { Id = "child-" + System.Guid.NewGuid() };
            // Both children hold the placeholder {Speed}; the group replaces it with its own Speed
            // (3) when enabled and puts it back when disabled.
            child.SetProperty("A", "{Speed}");
            child.SetProperty("B", "{Speed}");
            // A component that requires a simulator stays disabled when its group is enabled with
            // Simulation off, even inside a nested group.
            var simulatorOnly = new Doubler { IsRequireSimulator = true };
            var inner = new GroupComponent(TestKit.Logger, "inner");
            inner.Add(simulatorOnly);
            var sibling = new Doubler { Id = "sibling" };
            group.Add(child);
            group.Add(inner);
            group.Add(sibling);

            group.Enable = true;
            Assert.True(group.Enable);
            Assert.Equal(3, child.GetProperty("A"));
            Assert.Equal(3, child.GetProperty("B"));
            Assert.True(child.Enable);
            Assert.False(simulatorOnly.Enable);
            group.Enable = false;
            Assert.False(child.Enable);
            Assert.Equal("{Speed}", child.GetProperty("A"));

            // Simulation and Debug set on the outer group reach children at every depth.
            group.Simulation = true;
            group.Debug = true;
            Assert.True(simulatorOnly.Simulation);
            Assert.True(child.Debug);
            // GetChildren looks only at direct children; simulatorOnly sits inside inner, so the
            // Doubler filter gives child and sibling in the order added, and the unfiltered count
            // is 3.
            Assert.Equal(new IComponent[] { child, sibling }, group.GetChildren(typeof(Doubler)));
            Assert.Equal(3, group.GetChildren().Count);
            // Each component gets a line ended by \r, indented one tab per level of nesting, and a
            // group's line has a space after its name.
            Assert.Equal("GroupComponent:outer \r\tDoubler:" + child.Id + "\r\tGroupComponent:inner \r\t\tDoubler:" + simulatorOnly.Id + "\r\tDoubler:sibling\r", group.ToString());
        }

        [Fact]
        public void J11_EnabledComponentsAreRegisteredWithTheirPortsAndIdsStayUnique()
        {
            var component = new Doubler();
            // Enabling registers the component and its port infos in ComponentManager.Instance.
            component.Enable = true;
            var info = ComponentManager.Instance.GetComponentsInfo().Single(x => x.Id == component.Id);
            Assert.Equal(typeof(Doubler), info.ComponentType);
            Assert.Equal("Input", info.InputPorts.Single().Name);
            Assert.Equal(typeof(int), info.OutputPorts.Single().GetDataType());
            Assert.Contains("Name:Output Type:Int32", info.ToString());

            // A second component with the same Id cannot register: Enable throws
            // RegisterComponentManagerException and twin stays disabled.
            var twin = new Doubler { Id = component.Id };
            Assert.Throws<RegisterComponentManagerException>(() => twin.Enable = true);
            Assert.True(ComponentManager.Instance.IsComponentIdDuplicate(component.Id));
            Assert.False(twin.Enable);
            // Disabling unregisters the first component, after which twin can take the Id.
            component.Enable = false;
            Assert.DoesNotContain(ComponentManager.Instance.GetComponentsInfo(), x => x.Id == component.Id);
            twin.Enable = true;
            Assert.True(ComponentManager.Instance.IsComponentIdDuplicate(twin.Id));
            twin.Enable = false;
        }
    }
}
