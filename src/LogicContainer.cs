/*
 * Holds a set of components in an internal container and manages their life cycle: adding and
 * removing them by id, enabling them all after a connection check, and disabling them again. The
 * whole container can be serialized to bytes or a file, and it can be replaced by deserialization,
 * which first disables the current components. Property calls at container, component and port
 * level are forwarded to the matching object. A separate user-data dictionary is loaded from a
 * file at construction and saved only on request. Component status and log events go to an
 * optional Client, and an optional monitor loop logs per-component and process CPU shares each
 * second; many mutating paths take one static lock shared by every instance.
 */
using Norvilin.Robobase.Protocol;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Norvilin.Robobase
{
    /// <summary>
    /// Task-returning methods here do their work before they return and hand back an already
    /// completed task. The exceptions are the test port helpers, which pass on the port's own
    /// asynchronous operation, and SetMonitor, which also starts a background loop.
    /// </summary>
    public class LogicContainer : ILogicContainer, ILogicContainerServer
    {
        /// <summary>
        /// Every use of this logger is null-checked, so a null logger only silences NLog output
        /// while Client forwarding still works.
        /// </summary>
        readonly ILogger nLogger;

        public LogicContainer(ILogger logger)
        {
            // Assigned first so that a failure inside LoadUserData, which logs through Log, can
            // already reach NLog; Client is still null at this point.
            nLogger = logger;
            // Runs after the field initializers, so the empty InternalContainer and the user-data
            // path already exist; a missing file leaves the user data empty.
            LoadUserData();
            StartMonitor();
        }

        /// <summary>
        /// When null, logs go only to NLog, status events are dropped, and InternalEnable skips
        /// subscribing to component events.
        /// </summary>
        public ILogicContainerClient Client { get; set; }

        /// <summary>
        /// Static, so all LogicContainer instances share this lock. Add(BaseComponent[]) and
        /// Load(string) re-enter it through their nested calls, which a C# lock allows on the same
        /// thread.
        /// </summary>
        static readonly object _lock = new object();

        /// <summary>
        /// Rejects a component whose Id equals one already held and returns false rather than
        /// replacing it.
        /// </summary>
        public Task<bool> Add(BaseComponent component)
        {
            lock (_lock)
            {
                if (_internalContainer.components.FirstOrDefault(item => { return item.Id.Equals(component.Id); }) != null)
                {
                    return Task.FromResult(false);
                }
                _internalContainer.components.Add(component);
                return Task.FromResult(true);
            }
            
        }

        /// <summary>
        /// Adds in array order and stops at the first duplicate id, returning false; components
        /// added before that point stay in the container. Example: [a, b, a] adds a and b, then
        /// returns false on the second a.
        /// </summary>
        public Task<bool> Add(BaseComponent[] components)
        {
            lock (_lock)
            {
                foreach (var component in components)
                {
                    if (!Add(component).Result)
                    {
                        return Task.FromResult(false);
                    }
                }
                return Task.FromResult(true);
            }
        }

        /// <summary>
        /// Looks up by Id only, so any component object with the same Id as a held one removes the
        /// held one.
        /// </summary>
        public Task<bool> Remove(BaseComponent component)
        {
            return Remove(component.Id);
        }

        public Task<bool> Remove(string id)
        {
            lock (_lock)
            {
                var component = _internalContainer.components.FirstOrDefault(item => { return item.Id.Equals(id); });
                if (component == null)
                {
                    return Task.FromResult(false);
                }
                // Set before the component leaves the list, so it ends with Enable false even
                // though InternalDisable will no longer reach it.
                component.Enable = false;
                _internalContainer.components.Remove(component);
                return Task.FromResult(true);
            }
        }
        /// <summary>
        /// Writes a freshly stamped value straight into an input port. The port must be an
        /// InputPort&lt;Stamp&lt;T&gt;&gt; for the same T, or the cast throws InvalidCastException;
        /// an unknown component or port makes the call throw on the null port.
        /// </summary>
        public async Task TestWriteAsync<T>(string componentId, string inputId, T data)
        {
            var port = (InputPort<Stamp<T>>)GetPortOfComponent(componentId, inputId);

             await port.TestWriteAsync(StampFactory.Make(data));
        }

        /// <summary>
        /// Same as TestWriteAsync, but the value is stamped with the given mark through
        /// StampFactory.MakeWithMark.
        /// </summary>
        public async Task TestWriteAsyncWithMark<T>(string componentId, string inputId, T data, int mark)
        {
            var port = (InputPort<Stamp<T>>)GetPortOfComponent(componentId, inputId);
            await port.TestWriteAsync(StampFactory.MakeWithMark(data, mark));
        }

        /// <summary>
        /// Returns the output port's own ValueTask, so the caller awaits the port read and can
        /// cancel it with the token; the cast rules of the write helpers apply here too.
        /// </summary>
        public ValueTask<Stamp<T>> TestReadAsync<T>(string componentId, string outputId, CancellationToken cts)
        {
            return ((OutputPort<Stamp<T>>)GetPortOfComponent(componentId, outputId)).TestReadAsync(cts);
        }

        public ValueTask<Stamp<T>> TestReadAsyncWithMark<T>(string componentId, string outputId, int mark, CancellationToken cts)
        {
            return ((OutputPort<Stamp<T>>)GetPortOfComponent(componentId, outputId)).TestReadWithMarkAsync(mark, cts);
        }

        /// <summary>
        /// Returns a new dictionary copied from the port's SerializeProperties, or a null result
        /// when the component or port is not found. The OrThrow-based property methods below throw
        /// in that case instead.
        /// </summary>
        public Task<Dictionary<string, object>> GetPortProperties(string componentId, string portId)
        {
            var comp = GetPortOfComponent(componentId, portId);
            return Task.FromResult(comp?.SerializeProperties.ToDictionary(x => x.Key, x => x.Value));
        }

        /// <summary>
        /// Linear search that returns the first component with a matching Id, or null; unlike Add
        /// and Remove it does not take the lock.
        /// </summary>
        public BaseComponent GetComponent(string componentId)
        {
            return _internalContainer.components.FirstOrDefault(item => { return item.Id.Equals(componentId); });
        }

        public BasePort GetPortOfComponent(string componentId, string portId)
        {
            var comp = GetComponent(componentId);
            return comp?.GetPort(portId);
        }

        /// <summary>
        /// ToList builds a new list, so callers can iterate or change it without touching the
        /// container's list, but the component objects themselves are shared.
        /// </summary>
        public List<BaseComponent> GetComponentsClones()
        {
            return _internalContainer.components.ToList();
        }


        public Task Log(Type type, string componentId, LogLevel level, string message)
        {

            if (Client != null)
            {
                try
                {
                    // The returned task is not awaited, so only exceptions thrown before the call
                    // returns are caught here and sent to NLog.
                    Client.OnComponentLogAsync(type, componentId, level, message);
                }
                catch (Exception e)
                {
                    if (nLogger != null)
                    {
                        nLogger.Error(e);
                    }
                }
            }
            // NLog gets every message, whether or not a client is attached.
            if (nLogger != null) nLogger.Log(level, $"{type} {componentId} {message}");
            return Task.CompletedTask;
        }


        /// <summary>
        /// Set only by InternalEnable and InternalDisable; it reports the outcome of the last
        /// enable or disable, not the live state of each component.
        /// </summary>
        bool _isEnabled = false;
        public Task<bool> IsEnabled()
        {
            return Task.FromResult(_isEnabled);
        }

        /// <summary>
        /// Read by InternalEnable to decide which components to skip, so a change takes effect only
        /// at the next enable.
        /// </summary>
        bool _isSimulation = false;
        public Task<bool> IsSimulation()
        {
            return Task.FromResult(_isSimulation);
        }
        public Task SetSimulation(bool value)
        {
            _isSimulation = value;
            return Task.CompletedTask;
        }
        /// <summary>
        /// Enables the components in list order, but only after CheckConnections passes; a failed
        /// check leaves all components untouched and returns false.
        /// </summary>
        bool InternalEnable()
        {

            if (!CheckConnections().Result)
            {
                _isEnabled = false;
                return false;
            }
            for (int i = 0; i < _internalContainer.components.Count; i++)
            {
                var component = _internalContainer.components[i];
                try
                {
                    // Outside simulation, components that need a simulator are skipped; in
                    // simulation, components that need hardware are skipped. Both kinds get all
                    // ports disconnected and stay disabled, which does not count as a failure.
                    if (component.IsRequireSimulator == true && _isSimulation == false)
                    {
                        component.DisconnectAllPorts();
                        continue;
                    }
                    if (component.IsRequireHardware == true && _isSimulation == true)
                    {
                        component.DisconnectAllPorts();
                        continue;
                    }
                    if (Client != null)
                    {
                        // Removing each handler before adding it keeps exactly one subscription
                        // per event when enable is called more than once.
                        component.StatusCallback -= OnComponentStatusChange;
                        component.OnPortStatusChange -= OnPortStatusChange;
                        component.StatusCallback += OnComponentStatusChange;
                        component.OnPortStatusChange += OnPortStatusChange;
                    }
                    // Logger and Container are assigned before Enable is set, so both are in place
                    // by the time the component is enabled.
                    IComponentLogger logger = new BridgeLogger(this, component);
                    component.Logger = logger;
                    component.Container = this;
                    component.Enable = true;
                    Log(component.GetType(), component.Id, LogLevel.Trace, "组件启动成功 " + component.GetType().Name + "/" + component.Id);


                }
                catch (Exception e)
                {
                    Log(component.GetType(), component.Id, LogLevel.Error, "组件启动失败 " + component.GetType().Name + "/" + component.Id + " " + e.Message);
                    // One failure rolls back the whole enable: every component that is currently
                    // enabled, including earlier ones from this pass, is switched off.
                    _internalContainer.components.Where(item => { return item.Enable; }).ToList().ForEach((x) => { x.Enable = false; });
                    _isEnabled = false;
                    return false;
                }
            }
            _isEnabled = true;

            return true;
        }
        /// <summary>
        /// Disables every component and keeps going past failures. It returns false if any
        /// component threw, yet _isEnabled is cleared either way.
        /// </summary>
        bool InternalDisable()
        {
            bool ret = true;
            for (int i = 0; i < _internalContainer.components.Count; i++)
            {
                var component = _internalContainer.components[i];
                Log(component.GetType(), component.Id, LogLevel.Trace, "组件开始停止 " + component.GetType().Name + "/" + component.Id);
                try
                {
                    // Handlers are removed only when a client exists, matching InternalEnable,
                    // which adds them only in that case.
                    if (Client != null)
                    {
                        component.StatusCallback -= OnComponentStatusChange;
                        component.OnPortStatusChange -= OnPortStatusChange;
                    }
                    component.Enable = false;
                    Log(component.GetType(), component.Id, LogLevel.Trace, "组件停止成功 " + component.GetType().Name + "/" + component.Id);
                }
                catch (Exception e)
                {
                    Log(component.GetType(), component.Id, LogLevel.Error, "组件停止失败 " + component.GetType().Name + "/" + component.Id + " " + e.Message);
                    ret = false;
                }
            }
            _isEnabled = false;
            return ret;
        }


        /// <summary>
        /// Runs enable or disable synchronously on the caller's thread without taking the lock.
        /// </summary>
        public Task<bool> SetEnable(bool enable)
        {
            if (enable)
            {
                return Task.FromResult(InternalEnable());
            }
            else
            {
                return Task.FromResult(InternalDisable());
            }

        }

        /// <summary>
        /// Serializes the whole internal container object, component list included, into one byte
        /// array.
        /// </summary>
        public Task<byte[]> Save()
        {
            return Task.FromResult(Serializer.BinrarySerializeObject(_internalContainer));
        }

        public Task<bool> Save(string fileName)
        {
            lock (_lock)
            {
                FileStream file = null;
                try
                {

                    // FileMode.Create replaces any existing file with an empty one before the
                    // bytes are written.
                    file = new FileStream(fileName, FileMode.Create);
                    var bytes = Save().Result;
                    file.Write(bytes, 0, bytes.Length);
                    file.Flush();
                    file.Close();
                    return Task.FromResult(true);
                }
                catch (Exception e)
                {
                    Log(this.GetType(), "Container", LogLevel.Error, "SaveFailed " + e.Message);
                    // Closed here as well, because the stream may already be open when Write or
                    // Flush throws.
                    if (file != null)
                        file.Close();
                    return Task.FromResult(false);
                }
            }
        }

        public Task<bool> Load(byte[] bytes)
        {
            lock (_lock)
            {
                // The current components are disabled before the container is swapped, and they
                // stay disabled even when deserialization fails and the old container is kept.
                SetEnable(false);
                try
                {
                    // Replaces the whole container. The new components get their logger, container
                    // link and event handlers only through a later SetEnable(true).
                    _internalContainer = Serializer.BinraryDeserializeObject<InternalContainer>(bytes);
                    return Task.FromResult(true);
                }
                catch (Exception e)
                {
                    Log(this.GetType(), "", LogLevel.Error, "LoadFailed " + e.Message);
                    return Task.FromResult(false);
                }
            }
        }

        public Task<bool> Load(string fileName)
        {
            lock (_lock)
            {
                SetEnable(false);

                // The file is read and deserialized once here to validate it, and then again by
                // Load(bytes). A file that fails validation returns false; the old container is
                // kept but is already disabled.
                if (IsValidate(fileName).Result == false) return Task.FromResult(false);
                try
                {
                    var bytes = File.ReadAllBytes(fileName);
                    return Load(bytes);
                }
                catch (Exception e)
                {
                    Log(this.GetType(), "", LogLevel.Error, "LoadFailed " + e.Message);
                    return Task.FromResult(false);
                }
            }
        }

        /// <summary>
        /// Reports whether the file can be read and deserialized as an InternalContainer, and
        /// discards the result; any read or format error is logged and gives false.
        /// </summary>
        public Task<bool> IsValidate(string fileName)
        {
            try
            {
                var bytes = File.ReadAllBytes(fileName);
                Serializer.BinraryDeserializeObject<InternalContainer>(bytes);
                return Task.FromResult(true);
            }
            catch (Exception e)
            {
                Log(this.GetType(), "", LogLevel.Error, "FileValidateFailed  " + e.Message);
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// Prints one console line per component that exposes a task loop, with its type and Task
        /// status; other components are skipped.
        /// </summary>
        public Task PrintAllComponentStatus()
        {
            foreach (var item in _internalContainer.components)
            {
                if (item.GetTaskLoop() != null)
                {
                    Console.WriteLine($"{item.GetType()} {item.GetTaskLoop().Status.ToString()}");
                }
            }
            return Task.CompletedTask;
        }


        public void OnComponentStatusChange(string componentId, ComponentStatus status)
        {
            if (Client != null)
            {
                // Forwarded without awaiting. This handler is subscribed only while a client is
                // set during enable.
                Client.OnComponentStatusChangeAsync(componentId, status);
            }
        }

        public void OnPortStatusChange(string componentId, string portId)
        {
            if (Client != null)
            {
                // A port status change is reported to the client as a data-arrival notice for that
                // component and port.
                Client.OnPortDataArriveAsync(componentId, portId);
            }

        }


        /// <summary>
        /// True when the key contains a brace-enclosed part anywhere, empty braces included.
        /// Example: "speed" gives false, while "a{speed}b" and "{}" give true.
        /// </summary>
        public Task<bool> IsContainerProperty(string keyString)
        {
            Regex regexComponent = new Regex(@"\{(.*?)\}");
            Match match = regexComponent.Match(keyString);
            if (match.Success)
            {
                return Task.FromResult(true);
            }
            else return Task.FromResult(false);
        }

        /// <summary>
        /// Returns the text inside the first brace pair, matched lazily, or null when there is
        /// none. Example: "x{speed}{y}" gives "speed", and "{}" gives an empty string.
        /// </summary>
        public Task<string> GetContainerPropertyName(string keyString)
        {
            Regex regexComponent = new Regex(@"\{(.*?)\}");
            Match match = regexComponent.Match(keyString);
            if (match.Success)
            {
                return Task.FromResult(match.Groups[1].Value);
            }
            else return Task.FromResult((string)null);
        }

        public Task<bool> Check()
        {
            return CheckConnections();
        }



        /// <summary>
        /// For each input port, sorts the owners of the connected ports into simulator-only,
        /// hardware-only and plain. It fails when one input could receive from two sources at once
        /// in either mode.
        /// </summary>
        public Task<bool> CheckConnections()
        {
            bool ret = true;
            foreach (var component in _internalContainer.components)
            {
                foreach (var inputPort in component.InputPorts)
                {
                    int simuCounter = 0;
                    int hardCounter = 0;
                    int counter = 0;
                    foreach (var connectPort in inputPort.ConnectedPorts)
                    {
                        var connectComponent = GetComponentByPort(connectPort);

                        // A connection whose owner cannot be found is logged and skipped; it
                        // neither counts toward the limits nor makes the result false.
                        if (connectComponent == null)
                        {
                            string msg = "can not find component of port belong : " + component.Id + "/" + inputPort.GetType()?.ToString() + "/" + inputPort.Id + " connected to " + connectPort.Id + "/" + connectPort.GetType()?.ToString();

                            Console.WriteLine(msg);
                            Log(inputPort.GetType(), inputPort.Id, LogLevel.Error, $"Can't find component of port {connectPort.GetType()}:{connectPort.Id}");
                            continue;
                        }
                        if (connectComponent.IsRequireSimulator)
                        {
                            simuCounter++;
                        }
                        else if (connectComponent.IsRequireHardware)
                        {
                            hardCounter++;
                        }
                        else counter++;
                    }
                    // Simulator and plain sources are both live in simulation, and hardware and
                    // plain sources in hardware mode, so each sum may be at most one. Example: one
                    // simulator plus one hardware source gives 1 and 1 and passes; one simulator
                    // plus one plain source gives 2 and fails.
                    if (simuCounter + counter > 1 || hardCounter + counter > 1 || counter > 1)
                    {
                        string msg = $"Component:{component.GetType()}/{component.Id} InputPort:{inputPort.GetType()}/{inputPort.Id} connected multiply components with same attribute";
                        Log(this.GetType(), "", LogLevel.Error, msg);
                        ret = false;

                    }

                }
            }
            // Checking continues after a failure, so every bad input is logged in one pass.
            return Task.FromResult(ret);
        }

        /// <summary>
        /// Matches by port Id only. Ports that share an Id across components resolve to whichever
        /// component comes first in the list.
        /// </summary>
        BaseComponent GetComponentByPort(BasePort port)
        {

            foreach (var comp in _internalContainer.components)
            {
                if (comp.GetPort(port.Id) != null)
                {
                    return comp;
                }
            }
            return null;
        }

        /// <summary>
        /// Kept apart from the internal container, so Save and Load never touch it; it persists
        /// only through SaveUserData and the constructor's LoadUserData.
        /// </summary>
        Dictionary<string, object> _userData = new Dictionary<string, object>();
        readonly string _userDataFileName = Kits.GetAppDataFullPath("userdata.bin");
        public Task<object> GetUserData(string propertyName)
        {
            lock (_lock)
            {
                if (_userData.TryGetValue(propertyName, out var value))
                {
                    return Task.FromResult(value);
                }
                else
                {
                    return Task.FromResult((object)null);
                }
            }
        }

        public Task SetUserData(string propertyName, object propertValue)
        {
            lock (_lock)
            {
                // Works as an upsert: it replaces an existing value or adds a new key; a null key
                // throws from the dictionary.
                if (_userData.TryGetValue(propertyName, out var value))
                {
                    _userData[propertyName] = propertValue;
                }
                else
                {
                    _userData.Add(propertyName, propertValue);
                }
            }
            return Task.CompletedTask;
        }

        public Task ClearUserData()
        {
            lock (_lock)
            {
                _userData.Clear();
            }
            return Task.CompletedTask;
        }

        public Task RemoveUserData(string propertyName)
        {
            lock (_lock)
            {
                _userData.Remove(propertyName);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Writes only the user-data dictionary and replaces the file; changes made through
        /// SetUserData, RemoveUserData or ClearUserData are lost on restart unless this is called.
        /// </summary>
        public Task<bool> SaveUserData()
        {
            lock (_lock)
            {
                FileStream file = null;
                try
                {

                    file = new FileStream(_userDataFileName, FileMode.Create);
                    var bytes = Serializer.BinrarySerializeObject(_userData);
                    file.Write(bytes, 0, bytes.Length);
                    file.Flush();
                    file.Close();
                    return Task.FromResult(true);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    Log(this.GetType(), "", LogLevel.Error, "SaveUserData Failed " + e.Message);
                    if (file != null)
                        file.Close();
                    return Task.FromResult(false);
                }
            }
        }

        bool LoadUserData()
        {
            lock (_lock)
            {
                try
                {

                    // A missing file is treated as a normal first run: it returns false without
                    // logging and keeps the empty dictionary.
                    if (File.Exists(_userDataFileName) == false)
                    {
                        return false;
                    }
                    var bytes = File.ReadAllBytes(_userDataFileName);
                    // On success the dictionary is replaced as a whole; on a read or format error
                    // the earlier contents stay and the failure is logged.
                    _userData = Serializer.BinraryDeserializeObject<Dictionary<string, object>>(bytes);
                    return true;
                }
                catch (Exception e)
                {
                    Log(this.GetType(), "", LogLevel.Error, "LoadUserData Failed " + e.Message);
                    return false;
                }
            }
        }


        #region 属性部分

        public Task<bool> IsPropertyExist(string propertyName)
        {
            return Task.FromResult(_internalContainer.IsPropertyExist(propertyName));
        }

        /// <summary>
        /// Component-level and port-level property calls find their target through the OrThrow
        /// helpers, so an unknown id logs an error and throws instead of returning false.
        /// </summary>
        public Task<bool> IsComponentPropertyExist(string componentId, string propertyName)
        {
            var comp = GetComponentOrThrow(componentId);
            return Task.FromResult(comp.IsPropertyExist(propertyName));
        }

        public Task<bool> IsPortPropertyExist(string componentId, string portId, string propertyName)
        {
            var comp = GetComponentOrThrow(componentId);
            var port = GetPortOrThrow(componentId, portId, comp);
            return Task.FromResult(port.IsPropertyExist(propertyName));
        }

        public Task<object> GetProperty(string propertyName)
        {
            return Task.FromResult(_internalContainer.GetProperty(propertyName));
        }

        /// <summary>
        /// Hands out _property as it is, without copying, unlike GetComponentProperties and
        /// GetPortProperties, which build a new dictionary.
        /// </summary>
        public Task<Dictionary<string, object>> GetProperties()
        {
            return Task.FromResult(_internalContainer._property);
        }

        public Task<object> GetComponentProperty(string componentId, string propertyName)
        {
            var comp = GetComponentOrThrow(componentId);
            return Task.FromResult(comp?.GetProperty(propertyName));
        }

        public Task<Dictionary<string, object>> GetComponentProperties(string componentId)
        {
            var comp = GetComponentOrThrow(componentId);
            return Task.FromResult(comp?.SerializeProperties.ToDictionary(x => x.Key, x => x.Value));
        }

        public Task<object> GetPortProperty(string componentId, string portId, string propertyName)
        {
            var comp = GetComponentOrThrow(componentId);
            var port = GetPortOrThrow(componentId, portId, comp);

            return Task.FromResult(port.GetProperty(propertyName));
        }

        /// <summary>
        /// Always reports true; the result does not reflect what InternalContainer.SetProperty did
        /// with the value.
        /// </summary>
        public Task<bool> SetProperty(string propertyName, object propertValue)
        {

            _internalContainer.SetProperty(propertyName, propertValue);
            return Task.FromResult(true);
        }

        public Task<bool> SetComponentProperty(string componentId, string propertyName, object value)
        {
            var comp = GetComponentOrThrow(componentId);
            comp.SetProperty(propertyName, value);
            return Task.FromResult(true);
        }

        public Task<bool> SetPortProperty(string componentId, string portId, string propertyName, object value)
        {
            var comp = GetComponentOrThrow(componentId);
            var port = GetPortOrThrow(componentId, portId, comp);
            port.SetProperty(propertyName, value);

            return Task.FromResult(true);
        }

        public Task<bool> RemoveProperty(string propertyName)
        {
            return Task.FromResult(_internalContainer.RemoveProperty(propertyName));
        }

        public Task<bool> RemoveComponentProperty(string componentId, string propertyName)
        {
            var comp = GetComponentOrThrow(componentId);
            return Task.FromResult(comp.RemoveProperty(propertyName));

        }
        public Task<bool> RemovePortProperty(string componentId, string portId, string propertyName)
        {
            var comp = GetComponentOrThrow(componentId);
            var port = GetPortOrThrow(componentId, portId, comp);

            return Task.FromResult(port.RemoveProperty(propertyName));
        }

        public Task<bool> RenameProperty(string oldName, string newName)
        {
            return Task.FromResult(_internalContainer.RenameProperty(oldName, newName));
        }

        public Task<bool> RenameComponentProperty(string componentId, string oldName, string newName)
        {
            var comp = GetComponentOrThrow(componentId);
            return Task.FromResult(comp.RenameProperty(oldName, newName));
        }
        public Task<bool> RenamePortProperty(string componentId, string portId, string oldName, string newName)
        {
            var comp = GetComponentOrThrow(componentId);
            var port = GetPortOrThrow(componentId, portId, comp);
            return Task.FromResult(port.RenameProperty(oldName, newName));
        }

        public Task<List<string>> GetPropertyNames()
        {
            return Task.FromResult(_internalContainer._property.Keys.ToList());
        }

        public Task<List<string>> GetComponentPropertyNames(string componentId)
        {
            var comp = GetComponentOrThrow(componentId);
            return Task.FromResult(comp.GetPropertyNames());
        }
        public Task<List<string>> GetPortPropertyNames(string componentId, string portId)
        {
            var comp = GetComponentOrThrow(componentId);
            var port = GetPortOrThrow(componentId, portId, comp);
            return Task.FromResult(port.GetPropertyNames());
        }

        public Task<string> GetPropertyDescription(string propertyName)
        {
            return Task.FromResult(_internalContainer.GetPropertyDescription(propertyName));
        }

        public Task<string> GetComponentPropertyDescription(string componentId, string propertyName)
        {
            var comp = GetComponentOrThrow(componentId);
            return Task.FromResult(comp.GetPropertyDescription(propertyName));
        }

        public Task<string> GetPortPropertyDescription(string componentId, string portId, string propertyName)
        {
            var comp = GetComponentOrThrow(componentId);
            var port = GetPortOrThrow(componentId, portId, comp);
            return Task.FromResult(port.GetPropertyDescription(propertyName));
        }

        public Task AddPropertyDescription(string propertyName, string description)
        {
            _internalContainer.AddPropertyDescription(propertyName, description);
            return Task.CompletedTask;
        }

        public Task AddComponentPropertyDescription(string componentId, string propertyName, string description)
        {
            var comp = GetComponentOrThrow(componentId);
            comp.AddPropertyDescription(propertyName, description);
            return Task.CompletedTask;
        }

        public Task AddPortPropertyDescription(string componentId, string portId, string propertyName, string description)
        {
            var comp = GetComponentOrThrow(componentId);
            var port = GetPortOrThrow(componentId, portId, comp);
            port.AddPropertyDescription(propertyName, description);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Logs against the owning component before throwing, so the error reaches NLog and the
        /// client even if the caller catches the exception.
        /// </summary>
        private BasePort GetPortOrThrow(string componentId, string portId, BaseComponent baseComponent)
        {
            var port = baseComponent.GetPort(portId);
            if (port == null)
            {
                Log(baseComponent.GetType(), baseComponent.Id, LogLevel.Error, "not found port:" + portId + "  of  Component :" + componentId);
                throw new Exception("not found port:" + portId + "  of  Component :" + componentId);
            }

            return port;
        }

        /// <summary>
        /// Logs with the container's type and the requested id before throwing, so a failed lookup
        /// is recorded even when the exception is caught.
        /// </summary>
        private BaseComponent GetComponentOrThrow(string componentId)
        {
            var comp = GetComponent(componentId);
            if (comp == null)
            {
                Log(this.GetType(), componentId, LogLevel.Error, "not found Component :" + componentId);
                throw new Exception("not found Component :" + componentId);
            }

            return comp;
        }

        #endregion 


        #region monitor

        bool _isMonitor;

        [System.Runtime.InteropServices.DllImport("libc.so.6", EntryPoint = "sysconf")]
        private static extern long sysconf(int name);
        void StartMonitor()
        {
            foreach (var comp in _internalContainer.components)
            {
                if (comp.Enable)
                {

                }
            }
          
        }

        /// <summary>
        /// Returns -1 for an unknown component; otherwise the component's CpuCost, which the
        /// monitor loop treats as a fraction and prints as a percentage.
        /// </summary>
        public Task<float> GetCpuCost(string componentId)
        {
            var comp =  GetComponent(componentId);
            if (comp == null)
            {
                return Task.FromResult(-1f);
            }
            return Task.FromResult(comp.CpuCost);
         

        }

        /// <summary>
        /// Source for the current monitor loop; it is replaced on each enable and cancelled on
        /// disable.
        /// </summary>
        CancellationTokenSource ctsMonitor;

        /// <summary>
        /// Switches per-component monitoring on or off for all components, and starts or stops the
        /// container's one-second reporting loop.
        /// </summary>
        public Task<bool> SetMonitor(bool enable)
        {
            foreach (var com in _internalContainer.components)
            {
                com.MonitorEnable = enable;
            }

            if (enable) {
                // Any running loop is cancelled first, so repeated enables leave only one loop.
                if(ctsMonitor != null)
                {
                    ctsMonitor.Cancel();
                }
                ctsMonitor = new CancellationTokenSource();
                // The loop keeps its own source, so later replacing ctsMonitor does not change
                // which token it watches.
                var cts = ctsMonitor;
                _ = Task.Run(async () => {
                    while (!cts.IsCancellationRequested)
                    {
                        UpdateProcessCpuCost();

                        var costs = new List<(string, float)>();
                        float sum = 0;
                        // The foreach is the body of the lock, so only the collection of costs is
                        // guarded, not the logging or the delay.
                        lock (_lock)
                        foreach (var com in _internalContainer.components)
                        {
                            if (com.CpuCost > 0)
                            {
                                costs.Add((com.GetType().Name, com.CpuCost));
                                sum += com.CpuCost;
                            }
                              

                        }
                        // Sorted ascending by share, then formatted as Name:percent with two
                        // decimals. Example: a CpuCost of 0.1234 prints as 12.34%.
                        costs.Sort((a, b) => { return a.Item2.CompareTo(b.Item2); });
                        var str = string.Join(" ", costs.Select(x => { return $"{x.Item1}:{x.Item2 * 100:0.00}%"; }));

                        Log(GetType(), "",LogLevel.Trace, "CPU Cost:" + str);
                        
                        // Compares the process-wide share with the sum of component shares; the
                        // diff is the absolute gap between the two.
                        Log(GetType(), "", LogLevel.Trace, $"procssCputCost:{ProcessCpuCost * 100:0.00}% totalCpuCost:{sum * 100:0.00}% diff:{Math.Abs(ProcessCpuCost - sum) * 100:0.00}%" );

                        // The delay takes no token, so a cancellation is noticed only when the
                        // current one-second wait ends.
                        await Task.Delay(TimeSpan.FromSeconds(1));
                    }
                });
            }
            else
            {
                ctsMonitor?.Cancel();
            }

            

            
            return Task.FromResult(true);
        }


        /// <summary>
        /// Baseline from the previous reading: process CPU total in microseconds and the real time
        /// of that reading in milliseconds, both starting at zero.
        /// </summary>
        long _processCpuCostMicroSeconds = 0;
        long _processCpuCostUpdateTime = 0;
        public float ProcessCpuCost = 0;
        void UpdateProcessCpuCost()
        {
            var cost = Universe.CpuUsage.CpuUsage.GetByProcess();
            if(cost != null)
            {
                var curUs = cost.Value.TotalMicroSeconds;
                var diffUs = curUs - _processCpuCostMicroSeconds;
                var curTs = Time.GetRealTimeInMilliSeconds();
                var diffTs = curTs - _processCpuCostUpdateTime;
                // Readings less than a millisecond apart are skipped, which keeps diffTs above
                // zero in the division below and leaves the baseline unchanged.
                if (diffTs < 1)
                {
                    return;
                }
                _processCpuCostUpdateTime = curTs;
                _processCpuCostMicroSeconds = curUs;
                // CPU microseconds for the interval divided by 1000 give milliseconds, and
                // dividing by elapsed milliseconds gives a fraction. Example: 500000 µs over 1000
                // ms gives 500/1000 = 0.5, logged as 50.00%.
                ProcessCpuCost = (diffUs / 1000f)/diffTs;
            }
        }


        #endregion


        /// <summary>
        /// Holds the component list and the container-level properties. Load replaces it as a
        /// whole, so code holding the old reference sees the discarded container.
        /// </summary>
        InternalContainer _internalContainer = new InternalContainer();
    }
}
