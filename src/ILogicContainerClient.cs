/*
 * Callbacks a client implements to learn of component status changes, data arriving on a port, and
 * component log entries.
 */
using NLog;
using System;
using System.Threading.Tasks;

namespace Norvilin.Robobase
{
    public interface ILogicContainerClient
    {
        Task OnComponentStatusChangeAsync(string componentId, ComponentStatus status);
        Task OnPortDataArriveAsync(string componentId, string portId);
        Task OnComponentLogAsync(Type type, string componentId, LogLevel level, string message);
    }
}
