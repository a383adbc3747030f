/*
 * Sends log calls from one component to its container, tagging each message with the component's
 * runtime type, its Id and the NLog level. Each object overload calls ToString on its argument and
 * reuses the string overload, so a null argument throws before anything is logged. The container
 * and component are captured once in the constructor and never replaced.
 */
using NLog;

namespace Norvilin.Robobase
{
    /// <summary>
    /// Container的桥接热日志
    /// </summary>
    public class BridgeLogger : IComponentLogger
    {
        private BaseComponent _component;
        private ILogicContainer _container;

        public BridgeLogger(ILogicContainer container, BaseComponent component)
        {
            _container = container;
            _component = component;
        }

        public void Warn(string message)
        {
            // Id is read on every call, so if the component's Id changes, later entries show the
            // new value.
            _container.Log(_component.GetType(), _component.Id, LogLevel.Warn, message);
        }

        public void Warn(object obj)
        {
            Warn(obj.ToString());
        }

        public void Error(string message)
        {
            _container.Log(_component.GetType(), _component.Id, LogLevel.Error, message);
        }

        public void Error(object obj)
        {
            Error(obj.ToString());
        }

        public void Trace(string message)
        {
            _container.Log(_component.GetType(), _component.Id, LogLevel.Trace, message);
        }

        public void Trace(object obj)
        {
            Trace(obj.ToString());
        }

        public void Debug(string message)
        {
            _container.Log(_component.GetType(), _component.Id, LogLevel.Debug, message);
        }

        public void Debug(object obj)
        {
            Debug(obj.ToString());
        }

        public void Info(string message)
        {
            _container.Log(_component.GetType(), _component.Id, LogLevel.Info, message);
        }

        public void Info(object obj)
        {
            Info(obj.ToString());
        }
    }
}
