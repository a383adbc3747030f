/*
 * Composite component that owns child components, its own input and output port lists and a
 * property bag. Logger, Debug and Simulation are pushed to the current children when set, and to
 * each new child in Add. Setting Enable to true enables the children in add order. A child whose
 * simulator or hardware need does not match the simulation mode loses its port links and stays
 * off. Before each child is enabled, its "{name}" property placeholders are resolved from the
 * group's properties, and the first failure turns off every enabled child. Disabling tries every
 * child and logs each error.
 */
namespace Norvilin.Robobase
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using Newtonsoft.Json;

    /// <inheritdoc />
    [Serializable]
    [JsonObject(memberSerialization: MemberSerialization.OptOut)]
    public class GroupComponent : IComponent, IProperty
    {
        /// <summary>
        /// Public so Json.NET writes these lists with the group; the read-only wrappers below are
        /// JsonIgnore'd.
        /// </summary>
        public List<BasePort> _inputPorts;

        public List<BasePort> _outputPorts;

        public List<IComponent> _components;

        /// <summary>
        /// Written only by InternalEnable and InternalDisable, so Enable reports the result of the
        /// last switch, not the value assigned.
        /// </summary>
        private bool _isEnabled;

        [JsonProperty]
        private Property _property;

        /// <inheritdoc/>
        [NonSerialized]
        [JsonIgnore]
        public IComponentLogger Logger;

        /// <summary>
        /// Excluded from both serializers, so a deserialized group starts outside simulation until
        /// Simulation is set.
        /// </summary>
        [NonSerialized]
        [JsonIgnore]
        private bool _simulation;

        [NonSerialized]
        private bool _debug;

        /// <inheritdoc />
        public string Id { get; set; }

        /// <inheritdoc/>
        public string SerializeId { get; set; }

        /// <inheritdoc />
        [JsonIgnore]
        public bool Enable
        {
            get => this._isEnabled;
            // The setter drops SetEnable's boolean; read Enable afterwards to learn whether
            // enabling worked.
            set => this.SetEnable(value);
        }

        /// <inheritdoc />
        [JsonIgnore]
        public ReadOnlyCollection<BasePort> InputPorts => this._inputPorts.AsReadOnly();

        /// <inheritdoc />
        [JsonIgnore]
        public ReadOnlyCollection<BasePort> OutputPorts => this._outputPorts.AsReadOnly();

        /// <inheritdoc />
        [JsonIgnore]
        public ReadOnlyCollection<IComponent> Components => this._components.AsReadOnly();

        /// <inheritdoc />
        public bool Simulation
        {
            get => this._simulation;
            set
            {
                // Reaches only the children already added; a child added later picks up the
                // current value in Add.
                this._simulation = value;
                foreach (IComponent component in this._components)
                {
                    component.Simulation = value;
                }
            }
        }

        /// <inheritdoc />
        public bool Debug
        {
            get => this._debug;
            set
            {
                this._debug = value;
                foreach (IComponent component in this._components)
                {
                    component.Debug = value;
                }
            }
        }

        /// <inheritdoc />
        public bool IsRequireSimulator { get; set; }

        /// <inheritdoc />
        public bool IsRequireHardware { get; set; }

        /// <summary>
        /// 清除所有和端口连接的关系
        /// </summary>
        public void DisconnectAllPorts()
        {
            // Each port removes its links on both ends; the group's own port lists stay as they
            // are.
            foreach (var port in this._inputPorts.ToArray())
            {
                port.RemoveAllConnected();
            }

            foreach (var port in this._outputPorts.ToArray())
            {
                port.RemoveAllConnected();
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GroupComponent"/> class.
        /// </summary>
        public GroupComponent()
            : this(TestKit.Logger)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GroupComponent"/> class.
        /// </summary>
        /// <param name="logger">日志实例.</param>
        public GroupComponent(IComponentLogger logger)
            : this(logger, Guid.NewGuid().ToString())
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GroupComponent"/> class.
        /// </summary>
        /// <param name="logger">logger.</param>
        /// <param name="id">id.</param>
        public GroupComponent(IComponentLogger logger, string id)
        {
            // Logger must be in place before Add, which hands it to each child. The parameterless
            // constructor passes TestKit.Logger and a new GUID Id.
            this.Logger = logger;
            this.Id = id;
            this._components = new List<IComponent>();
            this._inputPorts = new List<BasePort>();
            this._outputPorts = new List<BasePort>();
            this._property = new Property();
        }

        /// <summary>
        /// 获取InputPort
        /// </summary>
        /// <param name="Id">Id.</param>
        /// <returns>InputPort实例.</returns>
        public BasePort GetInputPort(string Id)
        {
            // Matching ignores case, but AddInputPort compares Ids exactly. If two Ids differ only
            // in case, the port added first is returned; if none matches, null.
            return this._inputPorts.FirstOrDefault(inputPort => inputPort.Id.Equals(Id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// 获取OutputPort
        /// </summary>
        /// <param name="Id">OutputPort Id.</param>
        /// <returns>OutputPort实例.</returns>
        public BasePort GetOutputPort(string Id)
        {
            return this._outputPorts.FirstOrDefault(outputPort => outputPort.Id.Equals(Id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// 获取输入或输出Port
        /// </summary>
        /// <param name="Id">Id.</param>
        /// <returns>输入或输出端口.</returns>
        public BasePort GetPort(string Id)
        {
            // Input ports are searched first, so an Id present in both lists returns the input
            // port.
            var port = this.GetInputPort(Id);
            if (port != null)
            {
                return port;
            }

            port = this.GetOutputPort(Id);
            if (port != null)
            {
                return port;
            }

            return null;
        }

        /// <summary>
        /// 新增InputPort
        /// </summary>
        /// <param name="port">InputPort实例.</param>
        public void AddInputPort(BasePort port)
        {
            // A port whose Id is already listed is ignored without notice; the comparison is
            // case-sensitive.
            if (!this._inputPorts.Exists(x => x.Id == port.Id))
            {
                this._inputPorts.Add(port);
            }
        }

        /// <summary>
        /// 移除InputPort
        /// </summary>
        /// <param name="port">InputPort实例.</param>
        public void RemoveInputPort(BasePort port)
        {
            // Matches the same instance and leaves the port's links to other ports in place.
            this._inputPorts.Remove(port);
        }

        /// <summary>
        /// 新增OutputPort
        /// </summary>
        /// <param name="port">OutputPort实例.</param>
        public void AddOutputPort(BasePort port)
        {
            if (!this._outputPorts.Exists(x => x.Id == port.Id))
            {
                this._outputPorts.Add(port);
            }
        }

        /// <summary>
        /// 移除OutputPort
        /// </summary>
        /// <param name="port">OutputPort实例.</param>
        public void RemoveOutputPort(BasePort port)
        {
            this._outputPorts.Remove(port);
        }

        /// <summary>
        /// 添加组件
        /// </summary>
        /// <param name="component">组件实例.</param>
        public void Add(IComponent component)
        {
            // A child with a duplicate Id is ignored. A new child gets the group's logger, Debug
            // and Simulation values at the moment it is added.
            if (!this._components.Exists(x => x.Id == component.Id))
            {
                component.SetLogger(this.Logger);
                component.Debug = this._debug;
                component.Simulation = this._simulation;
                this._components.Add(component);
            }
        }

        /// <summary>
        /// 移除组件
        /// </summary>
        /// <param name="component">组件实例.</param>
        public void Remove(IComponent component)
        {
            // Removal leaves the child's logger, flags, enabled state and port links unchanged.
            this._components.Remove(component);
        }

        /// <summary>
        /// 使能组件
        /// </summary>
        /// <param name="enable">是否使能.</param>
        /// <returns>返回是否使能成功.</returns>
        private bool SetEnable(bool enable)
        {
            if (enable)
            {
                return this.InternalEnable();
            }

            return this.InternalDisable();
        }

        private bool InternalEnable()
        {
            for (var i = 0; i < this._components.Count; i++)
            {
                var component = this._components[i];
                // A child that needs a simulator outside simulation, or hardware inside it, is
                // skipped and its ports unlinked; it does not make the group fail.
                if (component.IsRequireSimulator && !this._simulation)
                {
                    component.DisconnectAllPorts();
                    continue;
                }

                if (component.IsRequireHardware && this._simulation)
                {
                    component.DisconnectAllPorts();
                    continue;
                }

                try
                {
                    // Placeholders are resolved before Enable is set, so the child already has the
                    // group's values when it starts.
                    this.UpdateReferenceProperty(component);
                    component.Enable = true;
                }
                catch (Exception e)
                {
                    this.Logger.Error(e);
                    // On the first failure, every child whose Enable is true is switched off,
                    // including those enabled earlier in this loop, and the later children are
                    // never tried.
                    this._components.Where(item => item.Enable).ToList().ForEach(x =>
                    {
                        x.Enable = false;
                    });
                    this._isEnabled = false;
                    return false;
                }
            }

            this._isEnabled = true;
            return true;
        }

        private void UpdateReferenceProperty(IProperty component)
        {
            // Old reference values are dropped first, so values from an earlier enable do not
            // linger.
            component.ClearReferenceProperty();
            foreach (var item in component.SerializeProperties)
            {
                if (item.Value is string value)
                {
                    // Example: a child property holding "{speed}" gives Substring(1, 7 - 2) =
                    // "speed". If the group has "speed" = 5, the child gets reference key
                    // "{speed}" with value 5. A name the group lacks is skipped, and non-string
                    // values are ignored.
                    if (!string.IsNullOrEmpty(value) && value.StartsWith("{") && value.EndsWith("}"))
                    {
                        var propertyName = value.Substring(1, value.Length - 2);
                        if (this.IsPropertyExist(propertyName))
                        {
                            component.AddReferenceValue(value, this.GetProperty(propertyName));
                        }
                    }
                }
            }
        }

        private bool InternalDisable()
        {
            var success = true;
            // Every child is asked to disable even after one throws; each error is logged and the
            // result becomes false.
            for (var i = 0; i < this._components.Count; i++)
            {
                var component = this._components[i];
                try
                {
                    component.Enable = false;
                }
                catch (Exception e)
                {
                    this.Logger.Error(e);
                    success = false;
                }
            }

            // Clears the group's own reference values, not the children's.
            this.ClearReferenceProperty();
            this._isEnabled = false;
            return success;
        }

        /// <inheritdoc />
        public void Pause()
        {
            // Groups have no pause state; Pause and Resume always throw NotSupportedException.
            throw new NotSupportedException();
        }

        /// <inheritdoc />
        public void Resume()
        {
            throw new NotSupportedException();
        }

        /// <inheritdoc />
        public void SetLogger(IComponentLogger logger)
        {
            // Replaces the logger on the group and on each current child.
            this.Logger = logger;
            foreach (IComponent component in this._components)
            {
                component.SetLogger(this.Logger);
            }
        }

        /// <inheritdoc/>
        public void SetProperty(string propertyName, object propertValue)
        {
            this._property.SetProperty(propertyName, propertValue);
        }

        /// <inheritdoc/>
        public object GetProperty(string propertyName)
        {
            return this._property.GetProperty(propertyName);
        }

        /// <inheritdoc/>
        public bool IsPropertyExist(string propertyName)
        {
            return this._property.IsPropertyExist(propertyName);
        }

        /// <inheritdoc/>
        public bool RemoveProperty(string propertyName)
        {
            return this._property.RemoveProperty(propertyName);
        }

        /// <inheritdoc/>
        public bool RenameProperty(string oldName, string newName)
        {
            return this._property.RenameProperty(oldName, newName);
        }

        /// <inheritdoc/>
        public List<string> GetPropertyNames()
        {
            return this._property.GetPropertyNames();
        }

        /// <inheritdoc/>
        public string GetPropertyDescription(string propertyName)
        {
            return this._property.GetPropertyDescription(propertyName);
        }

        /// <inheritdoc/>
        public void AddPropertyDescription(string propertyName, string description)
        {
            this._property.AddPropertyDescription(propertyName, description);
        }

        /// <inheritdoc />
        public ReadOnlyDictionary<string, object> SerializeProperties => this._property.SerializeProperties;

        /// <inheritdoc />
        public void ClearReferenceProperty()
        {
            this._property.ClearReferenceProperty();
        }

        /// <inheritdoc />
        public void AddReferenceValue(string key, object value)
        {
            this._property.AddReferenceValue(key, value);
        }

        /// <inheritdoc />
        public List<IComponent> GetChildren(Type filterType = null)
        {
            // Looks only at direct children and compares the exact runtime type, so subclasses of
            // filterType are left out. A null filter returns all children. The result is a new
            // list.
            var children = new List<IComponent>();
            foreach (var item in this._components)
            {
                if (filterType == null)
                {
                    children.Add(item);
                    continue;
                }

                if (item.GetType() == filterType)
                {
                    children.Add(item);
                }
            }

            return children;
        }

        /// <summary>
        /// Returns a <see cref="string"/> that represents the current <see cref="object"/>.
        /// </summary>
        /// <returns>A <see cref="string"/> that represents the current <see cref="object"/>.</returns>
        public override string ToString()
        {
            // Lines end in "\r", and each nested group's lines gain one more tab. Example: group G
            // with child A and nested group H holding B gives "GroupComponent:G
            // \r\tX:A\r\tGroupComponent:H \r\t\tY:B\r".
            var result = this.GetType().Name + ":" + this.Id + " \r";
            foreach (var item in this._components)
            {
                var group = item as GroupComponent;
                if (group != null)
                {
                    var groupSplits = group.ToString().TrimEnd('\r').Split('\r').Select(x => "\t" + x);
                    result += string.Join("\r", groupSplits.ToList()) + "\r";
                }
                else
                {
                    result += "\t" + item.GetType().Name + ":" + item.Id + "\r";
                }
            }

            return result;
        }

        public override bool Equals(object obj)
        {
            // Object identity is kept, so Remove, Exists and Contains on groups match the same
            // instance.
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
