/*
 * Declares the contract of a logic container server: enabling it, switching simulation mode,
 * saving and loading configurations, checks, monitoring, CPU cost, and reading and editing
 * properties. Property calls come in three forms, addressing the container itself, one component
 * by id, or one port by component id and port id. Every member returns a Task, so all results are
 * awaited.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Norvilin.Robobase
{
    public interface ILogicContainerServer
    {
        Task<bool> IsEnabled();
        Task<bool> IsSimulation();
        Task SetSimulation(bool value);

        Task<bool> SetEnable(bool enable);

        /// <summary>
        /// Configurations can be saved to or loaded from either a byte array or a named file;
        /// IsValidate also takes a file name.
        /// </summary>
        Task<byte[]> Save();
        Task<bool> Save(string fileName);
        Task<bool> Load(byte[] bytes);
        Task<bool> Load(string fileName);
        Task<bool> IsValidate(string fileName);

        Task<bool> IsPropertyExist(string propertyName);
        Task<bool> IsComponentPropertyExist(string componentId, string propertyName);
        Task<bool> IsPortPropertyExist(string componentId, string portId, string propertyName);

        Task<bool> RemoveProperty(string propertyName);
        Task<bool> RemoveComponentProperty(string componentId, string propertyName);
        Task<bool> RemovePortProperty(string componentId, string portId, string propertyName);

        Task<bool> RenameProperty(string oldName, string newName);
        Task<bool> RenameComponentProperty(string componentId, string oldName, string newName);
        Task<bool> RenamePortProperty(string componentId, string portId, string oldName, string newName);
        
        /// <summary>
        /// Values pass as object, so callers cast them to the stored type themselves.
        /// </summary>
        Task<object> GetProperty(string propertyName);
        Task<bool> SetProperty(string propertyName, object propertValue);
        Task<object> GetComponentProperty(string componentId, string propertyName);
        Task<object> GetPortProperty(string componentId, string portId, string propertyName);
        Task<bool> SetComponentProperty(string componentId, string propertyName, object value);
        Task<bool> SetPortProperty(string componentId, string portId, string propertyName, object value);

        Task<List<string>> GetPropertyNames();
        Task<List<string>> GetComponentPropertyNames(string componentId);
        Task<List<string>> GetPortPropertyNames(string componentId, string portId);

        Task<string> GetPropertyDescription(string propertyName);
        Task<string> GetComponentPropertyDescription(string componentId, string propertyName);
        Task<string> GetPortPropertyDescription(string componentId, string portId, string propertyName);

        Task AddPropertyDescription(string propertyName, string description);
        Task AddComponentPropertyDescription(string componentId, string propertyName, string description);
        Task AddPortPropertyDescription(string componentId, string portId, string propertyName, string description);
        /// <summary>
        /// Returns no value, so whatever it prints is not handed back to the caller.
        /// </summary>
        Task PrintAllComponentStatus();
        Task<bool> IsContainerProperty(string keyString);
        Task<string> GetContainerPropertyName(string keyString);
        Task<bool> Check();
        Task<bool> CheckConnections();
        /// <summary>
        /// Return all properties of one level as a name-to-value dictionary.
        /// </summary>
        Task<Dictionary<string, object>> GetProperties();
        Task<Dictionary<string, object>>  GetComponentProperties(string componentId);
        Task<Dictionary<string, object>> GetPortProperties(string componentId, string portId);
        Task<float> GetCpuCost(string componentId);
        Task<bool> SetMonitor(bool enable);
    }
}
