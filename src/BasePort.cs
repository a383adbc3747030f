/*
 * Holds the state and link logic shared by ports that carry data between components: an Id, a
 * name, a property bag and a list of linked peer ports. Links are kept on both ends.
 * OutputPort<T>.Connect adds each port to the other's list, and RemoveConnected drops the link on
 * both sides by calling back into the peer. The static Connect and Disconnect take untyped objects
 * and use reflection to check for an OutputPort<> and an InputPort<> with the same Stamp payload
 * type before they link or unlink them. Every property method forwards to the one Property
 * instance created in the constructor.
 */
namespace Norvilin.Robobase
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading.Channels;
    using Norvilin.Robobase.Component;
    using Newtonsoft.Json;

    [Serializable]
    public class BasePort : IProperty
    {
        /// <summary>
        /// Copied into the PortInfo built by GetPortInfo.
        /// </summary>
        public string Name;

        /// <summary>
        /// 转换数据的质量
        /// </summary>
        public char dataStatus;

        /// <summary>
        /// 序列化的Id
        /// </summary>
        public string SerializeId;

        /// <summary>
        /// Marked for Json.NET so this private bag is written and read with the port; every
        /// property method below forwards to it.
        /// </summary>
        [JsonProperty]
        private Property _property;

        /// <summary>
        /// 端口Id.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// 连接的端口
        /// </summary>
        protected List<BasePort> _connectedPorts = new List<BasePort>();

        /// <summary>
        /// 端口注释.
        /// </summary>
        public Comment Comment = new Comment();

        /// <summary>
        /// BasePort的基础构造函数
        /// </summary>
        /// <param name="id">id.</param>
        protected BasePort(string id)
        {
            // Uses the caller's Id as given; nothing here checks that it is unique.
            this.Id = id;
            this._property = new Property();
        }

        protected BasePort()
        {
            // Without an explicit Id each port gets a fresh GUID string, so ports built this way
            // do not share Ids.
            this.Id = System.Guid.NewGuid().ToString();
            this._property = new Property();
        }

        /// <summary>
        /// Gets 获取相联络的端口.
        /// </summary>
        public List<BasePort> ConnectedPorts
        {
            get
            {
                // Returns the live list, not a copy, so a caller that edits it skips the duplicate
                // check in AddToConnected.
                return this._connectedPorts;
            }
        }

        /// <summary>
        /// 判断是否相联
        /// </summary>
        /// <param name="inputPort">input口</param>
        /// <returns>是否相联</returns>
        public bool IsConnected(BasePort inputPort)
        {
            // BasePort, InputPort<T> and OutputPort<T> do not override Equals, so Contains matches
            // the same instance, not an equal Id.
            return this._connectedPorts.Contains(inputPort);
        }

        /// <summary>
        /// 相联
        /// </summary>
        /// <param name="basePort">base端口</param>
        /// <returns>是否相联</returns>
        public bool AddToConnected(BasePort basePort)
        {
            // Adds only to this port's list; the reverse entry is the caller's job, as
            // OutputPort<T>.Connect does by calling this on both ports.
            if (this.IsConnected(basePort))
            {
                return false;
            }

            this._connectedPorts.Add(basePort);
            return true;
        }

        /// <summary>
        /// 不相联
        /// </summary>
        /// <param name="basePort">base端口</param>
        /// <returns>是否解除成功</returns>
        public bool RemoveConnected(BasePort basePort)
        {
            if (!this.IsConnected(basePort))
            {
                return false;
            }

            // Removing here before the reciprocal call ends the recursion: the peer removes this
            // port and calls back, and the callback finds the link gone and returns false.
            this._connectedPorts.Remove(basePort);
            basePort.RemoveConnected(this);
            return true;
        }

        public void RemoveAllConnected()
        {
            // Iterates a snapshot because each peer's RemoveConnected calls back into this port
            // and removes that peer from _connectedPorts during the loop.
            foreach (var port in this._connectedPorts.ToArray())
            {
                port.RemoveConnected(this);
            }

            // Drops any entries the callbacks left, such as one-sided links whose peer did not
            // list this port.
            this._connectedPorts.Clear();
        }

        /// <summary>
        /// 清空通道中的数据（如果有）
        /// </summary>
        public virtual void CleanCache()
        {
        }

        protected void ClearChannel<T>(Channel<T> channel)
        {
            // Reads and discards items until TryRead finds the reader empty; anything written
            // after the loop ends stays in the channel.
            while (channel.Reader.TryRead(out var x))
            {
            }
        }

        /// <summary>
        /// 设置属性.
        /// </summary>
        /// <param name="propertyName">属性名.</param>
        /// <param name="propertValue">属性值.</param>
        public void SetProperty(string propertyName, object propertValue)
        {
            this._property.SetProperty(propertyName, propertValue);
        }

        /// <summary>
        /// 获取属性的对象.
        /// </summary>
        /// <param name="propertyName">属性名.</param>
        /// <returns>属性值.</returns>
        public object GetProperty(string propertyName)
        {
            return this._property.GetProperty(propertyName);
        }

        /// <summary>
        /// 查询属性名是否存在.
        /// </summary>
        /// <param name="propertyName">属性名.</param>
        /// <returns>属性是否存在.</returns>
        public bool IsPropertyExist(string propertyName)
        {
            return this._property.IsPropertyExist(propertyName);
        }

        /// <summary>
        /// 删除属性.
        /// </summary>
        /// <param name="propertyName">属性名.</param>
        /// <returns>是否删除成功.</returns>
        public bool RemoveProperty(string propertyName)
        {
            return this._property.RemoveProperty(propertyName);
        }

        /// <summary>
        /// 更改属性名.
        /// </summary>
        /// <param name="oldName">旧名称.</param>
        /// <param name="newName">新名称.</param>
        /// <returns>是否修改成功.</returns>
        public bool RenameProperty(string oldName, string newName)
        {
            return this._property.RenameProperty(oldName, newName);
        }

        /// <summary>
        /// 获取属性名列表.
        /// </summary>
        /// <returns>属性名列表.</returns>
        public List<string> GetPropertyNames()
        {
            return this._property.GetPropertyNames();
        }

        /// <summary>
        /// 获取属性的描述信息.
        /// </summary>
        /// <param name="propertyName">属性名.</param>
        /// <returns>描述信息.</returns>
        public string GetPropertyDescription(string propertyName)
        {
            return this._property.GetPropertyDescription(propertyName);
        }

        public void AddPropertyDescription(string propertyName, string description)
        {
            this._property.AddPropertyDescription(propertyName, description);
        }

        /// <summary>
        /// Gets 获取Property属性列表的字典.
        /// </summary>
        [JsonIgnore]
        public System.Collections.ObjectModel.ReadOnlyDictionary<string, object> SerializeProperties
        {
            get
            {
                return this._property.SerializeProperties;
            }
        }

        public void ClearReferenceProperty()
        {
            this._property.ClearReferenceProperty();
        }

        public void AddReferenceValue(string key, object value)
        {
            this._property.AddReferenceValue(key, value);
        }

        /// <summary>
        /// 获取port描述.
        /// </summary>
        /// <returns>port描述.</returns>
        public PortInfo GetPortInfo()
        {
            // The data type is null for a port whose type argument is not a Stamp<>, so PortInfo
            // then carries only the name.
            PortInfo port = new PortInfo { Name = this.Name };
            var type = this.GetDataType();
            port.SetDataType(type);
            return port;
        }

        /// <summary>
        /// 获取Port对象的Stamp类型参数.
        /// </summary>
        /// <returns>Stamp类型参数类型，没有类型参数时返回null.</returns>
        public Type GetDataType()
        {
            // Example: for InputPort<Stamp<bool>> the first type argument is Stamp<bool>, and its
            // own argument bool is returned. A non-generic port, or one whose argument is not a
            // Stamp<>, gives null.
            var type = this.GetType();
            if (type.IsGenericType)
            {
                var stampType = type.GetGenericArguments()[0];
                if (stampType.IsGenericType && stampType.GetGenericTypeDefinition() == typeof(Stamp<>))
                {
                    return stampType.GetGenericArguments()[0];
                }
            }

            return null;
        }

        public static bool IsInputPort(object obj)
        {
            // A null object is never a port.
            if (obj == null)
            {
                return false;
            }

            var type = obj.GetType();
            if (type.IsGenericType)
            {
                // Only a runtime type that is exactly InputPort<> matches; a non-generic subclass
                // fails the IsGenericType check.
                if (type.GetGenericTypeDefinition() == typeof(InputPort<>))
                {
                    return true;
                }
            }

            return false;
        }

        public static bool IsOutputPort(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            var type = obj.GetType();
            if (type.IsGenericType)
            {
                // Only a runtime type that is exactly OutputPort<> matches, by the same rule as
                // IsInputPort.
                if (type.GetGenericTypeDefinition() == typeof(OutputPort<>))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 连接输出端口至输入端口
        /// </summary>
        /// <param name="output">输出端口</param>
        /// <param name="input">输入端口</param>
        /// <returns>连接成功与否</returns>
        public static bool Connect(object output, object input)
        {
            // A port cannot be linked to itself.
            if (input == output)
            {
                return false;
            }

            if (!IsInputPort(input))
            {
                return false;
            }

            if (!IsOutputPort(output))
            {
                return false;
            }

            // 使用反射验证类型是否相同
            // input：InputPort<Stamp<bool>>()
            // output：OutputPort<Stamp<bool>>()
            Type dataTypeInput = input.GetType().GetGenericArguments()[0].GetGenericArguments()[0];
            // Example: InputPort<Stamp<bool>> gives bool and OutputPort<Stamp<int>> gives int, so
            // the types differ and false is returned. The payload argument is assumed to be
            // generic, like Stamp<bool>.
            Type dataTypeOutput = output.GetType().GetGenericArguments()[0].GetGenericArguments()[0];

            if (dataTypeInput != dataTypeOutput)
            {
                return false;
            }

            // The arguments are typed as object, so the output's OutputPort<T>.Connect is found
            // and called by reflection. Its result, false when the ports are already linked, is
            // passed back.
            return (bool)output.GetType().GetMethod("Connect").Invoke(output, new object[] { input });
        }

        /// <summary>
        /// 断开输出端口与输入端口
        /// </summary>
        /// <param name="output">输出端口</param>
        /// <param name="input">输入端口</param>
        /// <returns>是否成功断开</returns>
        public static bool Disconnect(object output, object input)
        {
            if (input == output)
            {
                return false;
            }

            if (!IsInputPort(input))
            {
                return false;
            }

            if (!IsOutputPort(output))
            {
                return false;
            }

            // 使用反射验证类型是否相同
            // input：InputPort<Stamp<bool>>()
            // output：OutputPort<Stamp<bool>>()
            Type dataTypeInput = input.GetType().GetGenericArguments()[0].GetGenericArguments()[0];
            // The same payload type check as Connect; ports of different payload types are never
            // linked, so false is returned.
            Type dataTypeOutput = output.GetType().GetGenericArguments()[0].GetGenericArguments()[0];

            if (dataTypeInput != dataTypeOutput)
            {
                return false;
            }

            // RemoveConnected also takes the output out of the input's list. It returns false when
            // the output did not list the input.
            return ((BasePort)output).RemoveConnected((BasePort)input);
        }
    }
}
