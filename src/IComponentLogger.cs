/*
 * Logging abstraction given to components, offering Warn, Error, Trace, Debug and Info, each
 * accepting either a message string or an arbitrary object.
 */
namespace Norvilin.Robobase
{
    /// <summary>
    /// 组件日志接口，完成组件级别的日志抽象
    /// </summary>
    public interface IComponentLogger
    {
        void Warn(string message);
        void Warn(object obj);
        void Error(string message);
        void Error(object obj);
        void Trace(string message);
        void Trace(object obj);
        void Debug(string message);
        void Debug(object obj);
        void Info(string message);
        void Info(object obj);
    }
}
