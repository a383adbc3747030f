/*
 * Extends the server contract with further operations: adding and removing components, test reads
 * and writes on named ports, user data, direct access to component and port objects, and status,
 * port and log notifications. Some server members are declared again here with identical
 * signatures, and one implementing method satisfies both declarations.
 */
using System.Collections.Generic;
using NLog;
using System.Threading.Tasks;
using System.Threading;
using System;

namespace Norvilin.Robobase
{
    public interface ILogicContainer : ILogicContainerServer
    {
        /// <summary>
        /// Target of the ILogicContainerClient callbacks for status changes, port data arrival and
        /// component logs.
        /// </summary>
        ILogicContainerClient Client { get; set; }

        Task<bool> IsEnabled();
        Task<bool> IsSimulation();
        Task SetSimulation(bool value);

        Task<bool> Add(BaseComponent component);
        /// <summary>
        /// The array overload adds several components in one call and returns a single bool result.
        /// </summary>
        Task<bool> Add(BaseComponent[] components);
        Task<bool> Remove(BaseComponent component);
        Task<bool> Remove(string id);

        Task<bool> SetEnable(bool enable);

        Task<byte[]> Save();
        Task<bool> Save(string fileName);
        Task<bool> Load(byte[] bytes);
        Task<bool> Load(string fileName);
        Task<bool> IsValidate(string fileName);

        /// <summary>
        /// Test hooks address a port by component id and port id; the WithMark variants add an
        /// integer mark, and the reads take a cancellation token and return values wrapped in
        /// Stamp.
        /// </summary>
        Task TestWriteAsync<T>(string componentId, string inputId, T data);
        Task TestWriteAsyncWithMark<T>(string componentId, string inputId, T data, int mark);
        ValueTask<Stamp<T>> TestReadAsync<T>(string componentId, string outputId, CancellationToken cts);
        ValueTask<Stamp<T>> TestReadAsyncWithMark<T>(string componentId, string outputId, int mark, CancellationToken cts);

        Task<Dictionary<string, object>> GetProperties();

        Task<object> GetUserData(string propertyName);
        Task SetUserData(string propertyName, object propertValue);
        Task ClearUserData();
        Task RemoveUserData(string propertyName);
        Task<bool> SaveUserData();
        Task<Dictionary<string, object>> GetPortProperties(string componentId, string portId);

        BaseComponent GetComponent(string componentId);
        BasePort GetPortOfComponent(string componentId, string portId);


        List<BaseComponent> GetComponentsClones();
        void OnComponentStatusChange(string componentId, ComponentStatus status);
        void OnPortStatusChange(string componentId, string portId);

        Task<bool> IsContainerProperty(string keyString);
        Task<string> GetContainerPropertyName(string keyString);
        Task<bool> Check();
        Task<bool> CheckConnections();

        Task Log(Type type, string componentId, LogLevel level, string message);
    }
}
