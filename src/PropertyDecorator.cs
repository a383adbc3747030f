/*
 * Adapts a logic container to IProperty by forwarding each call to a container-, component- or
 * port-level method. The constructor used decides the level, and the stored component and port ids
 * identify the target. Most members block the caller on the container's task using
 * JoinableTaskFactory.Run from a factory owned by this instance. The reference-value members throw
 * instead of forwarding.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;

namespace Norvilin.Robobase
{
    public class PropertyDecorator : IProperty
    {
        private readonly ILogicContainerServer _logicContainer;
        private readonly string _componentId;
        private readonly string _portId;

        /// <summary>
        /// Set once by the constructor, so every call on one instance targets the same level.
        /// </summary>
        private readonly callType _callType;

        private enum callType{
            Contianer,
            Component,
            Port
        }
        
        /// <summary>
        /// Leaves _componentId and _portId null; only container-wide methods are called.
        /// </summary>
        public PropertyDecorator(ILogicContainer logicContainer)
        {
            _logicContainer = logicContainer;

            _callType = callType.Contianer;
        }

        /// <summary>
        /// _portId stays null; calls go to component-level methods with componentId.
        /// </summary>
        public PropertyDecorator(ILogicContainer logicContainer, string componentId)
        {
            _logicContainer = logicContainer;

            _componentId = componentId;

            _callType = callType.Component;
        }

        public PropertyDecorator(ILogicContainer logicContainer,string componentId,string portId)
        {
            _logicContainer = logicContainer;

            _componentId = componentId;
           
            _portId = portId;

            _callType = callType.Port;
        }



        /// <summary>
        /// Unlike the other members, SetProperty calls the container without jtf.Run and reads no
        /// result. The default branches cannot be reached through these constructors.
        /// </summary>
        public void SetProperty(string propertyName, object propertValue)
        {
            switch (_callType)
            {
                case callType.Contianer:                    
                    _logicContainer.SetProperty(propertyName,propertValue);
                    break;
                case callType.Component:
                    _logicContainer.SetComponentProperty(_componentId,propertyName,propertValue);
                    break;
                case callType.Port:
                    _logicContainer.SetPortProperty(_componentId,_portId,propertyName,propertValue);
                    break;
                default:
                    throw new NotImplementedException("类型未支持");
            }
        }

        public object GetProperty(string propertyName)
        {
            switch (_callType)
            {
                case callType.Contianer:                    
                    // jtf.Run blocks this thread until the container's task completes, then
                    // returns its result or rethrows its exception.
                    return jtf.Run<object>(()=>_logicContainer.GetProperty(propertyName));
                case callType.Component:
                    return jtf.Run<object>(()=>_logicContainer.GetComponentProperty(_componentId,propertyName));
                case callType.Port:
                    return jtf.Run<object>(()=>_logicContainer.GetPortProperty(_componentId,_portId,propertyName));
                default:
                    throw new NotImplementedException("类型未支持");
            }
        }

        public bool IsPropertyExist(string propertyName)
        {
            switch (_callType)
            {
                case callType.Contianer:                    
                    return jtf.Run<bool>(()=>_logicContainer.IsPropertyExist(propertyName));
                case callType.Component:
                    return jtf.Run<bool>(()=>_logicContainer.IsComponentPropertyExist(_componentId,propertyName));
                case callType.Port:
                    return jtf.Run<bool>(()=>_logicContainer.IsPortPropertyExist(_componentId,_portId,propertyName));
                default:
                    throw new NotImplementedException("类型未支持");
            }
        }

        public bool RemoveProperty(string propertyName)
        {
            switch (_callType)
            {
                case callType.Contianer:                    
                    return jtf.Run<bool>(()=>_logicContainer.RemoveProperty(propertyName));
                case callType.Component:
                    return jtf.Run<bool>(()=>_logicContainer.RemoveComponentProperty(_componentId,propertyName));
                case callType.Port:
                    return jtf.Run<bool>(()=>_logicContainer.RemovePortProperty(_componentId,_portId,propertyName));
                default:
                    throw new NotImplementedException("类型未支持");
            }
        }

        public bool RenameProperty(string oldName, string newName)
        {
            switch (_callType)
            {
                case callType.Contianer:                    
                    // The bool comes entirely from the container; no local state is consulted.
                    return jtf.Run<bool>(()=>_logicContainer.RenameProperty(oldName,newName));                   
                case callType.Component:
                    return jtf.Run<bool>(()=>_logicContainer.RenameComponentProperty(_componentId,oldName,newName));
                case callType.Port:
                    return jtf.Run<bool>(()=>_logicContainer.RenamePortProperty(_componentId,_portId,oldName,newName));
                default:
                    throw new NotImplementedException("类型未支持");
            }
        }

        public List<string> GetPropertyNames()
        {
            switch (_callType)
            {
                case callType.Contianer:                    
                    return jtf.Run<List<string>>(()=>_logicContainer.GetPropertyNames());
                case callType.Component:
                    return jtf.Run<List<string>>(()=>_logicContainer.GetComponentPropertyNames(_componentId));
                case callType.Port:
                    return jtf.Run<List<string>>(()=>_logicContainer.GetPortPropertyNames(_componentId,_portId));
                default:
                    throw new NotImplementedException("类型未支持");
            }
        }

        public string GetPropertyDescription(string propertyName)
        {
            switch (_callType)
            {
                case callType.Contianer:                    
                    return jtf.Run<string>(()=>_logicContainer.GetPropertyDescription(propertyName));
                case callType.Component:
                    return jtf.Run<string>(()=>_logicContainer.GetComponentPropertyDescription(_componentId,propertyName));
                case callType.Port:
                    return jtf.Run<string>(()=>_logicContainer.GetPortPropertyDescription(_componentId,_portId,propertyName));
                default:
                    throw new NotImplementedException("类型未支持");
            }
        }

        public void AddPropertyDescription(string propertyName, string description)
        {
            switch (_callType)
            {
                case callType.Contianer:                    
                    // The untyped jtf.Run waits for a task that has no result.
                    jtf.Run(()=>_logicContainer.AddPropertyDescription(propertyName,description));
                    break;
                case callType.Component:
                    jtf.Run(()=>_logicContainer.AddComponentPropertyDescription(_componentId,propertyName,description));
                    break;
                case callType.Port:
                    jtf.Run(()=>_logicContainer.AddPortPropertyDescription(_componentId,_portId,propertyName,description));
                    break;
                default:
                    throw new NotImplementedException("类型未支持");
            }
        }


        public ReadOnlyDictionary<string, object> SerializeProperties
        {
            get
            {
                switch (_callType)
                {
                    case callType.Contianer:                        
                        // The delegate reads .Result itself, so the wait happens inside it and
                        // jtf.Run receives a completed task; a failure there surfaces as an
                        // AggregateException. The returned dictionary is wrapped, not copied.
                        return jtf.Run<ReadOnlyDictionary<string, object>>(()=>
                            Task.FromResult(new ReadOnlyDictionary<string, object>(_logicContainer.GetProperties().Result)));
                    case callType.Component:
                        return jtf.Run<ReadOnlyDictionary<string, object>>(()=>
                            Task.FromResult(new ReadOnlyDictionary<string, object>(_logicContainer.GetComponentProperties(_componentId).Result)));
                    case callType.Port:
                        return jtf.Run<ReadOnlyDictionary<string, object>>(()=>
                            Task.FromResult(new ReadOnlyDictionary<string, object>(_logicContainer.GetPortProperties(_componentId,_portId).Result)));
                    default:
                        throw new NotImplementedException("类型未支持");
                }
            }
        }

        /// <summary>
        /// Callers holding an IProperty cannot rely on reference values through a decorator; this
        /// and AddReferenceValue throw.
        /// </summary>
        public void ClearReferenceProperty()
        {
            throw new System.NotImplementedException();
        }

        public void AddReferenceValue(string key, object value)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Initialised during construction, so its new JoinableTaskContext treats the constructing
        /// thread and its SynchronizationContext as the main thread.
        /// </summary>
        readonly JoinableTaskFactory jtf = new JoinableTaskFactory(new JoinableTaskContext());
    }
}
