namespace Norvilin.Robobase
{
    using NLog;

    /// <summary>
    /// 默认使用的日志类
    /// </summary>
    public class ComponentLogger : IComponentLogger
    {
        private ILogger _logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="ComponentLogger"/> class.
        /// </summary>
        /// <param name="logger">日志接口.</param>
        public ComponentLogger(ILogger logger)
        {
            this._logger = logger;
        }

        /// <summary>
        /// 警告消息.
        /// </summary>
        /// <param name="message">警告消息.</param>
        public void Warn(string message)
        {
            this._logger.Warn(message);
        }

        /// <summary>
        /// 警告对象.
        /// </summary>
        /// <param name="obj">警告对象.</param>
        public void Warn(object obj)
        {
            this._logger.Warn(obj);
        }

        /// <summary>
        /// 错误消息.
        /// </summary>
        /// <param name="message">错误消息.</param>
        public void Error(string message)
        {
            this._logger.Error(message);
        }

        /// <summary>
        /// 错误对象.
        /// </summary>
        /// <param name="obj">错误对象.</param>
        public void Error(object obj)
        {
            this._logger.Error(obj);
        }

        /// <summary>
        /// 追踪消息.
        /// </summary>
        /// <param name="message">追踪消息.</param>
        public void Trace(string message)
        {
            this._logger.Trace(message);
        }

        /// <summary>
        /// 追踪对象.
        /// </summary>
        /// <param name="obj">追踪对象.</param>
        public void Trace(object obj)
        {
            this._logger.Trace(obj);
        }

        /// <summary>
        /// 调试消息.
        /// </summary>
        /// <param name="message">调试消息.</param>
        public void Debug(string message)
        {
            this._logger.Debug(message);
        }

        /// <summary>
        /// 调试对象.
        /// </summary>
        /// <param name="obj">调试对象.</param>
        public void Debug(object obj)
        {
            this._logger.Debug(obj);
        }

        /// <summary>
        /// 信息消息.
        /// </summary>
        /// <param name="message">信息消息.</param>
        public void Info(string message)
        {
            this._logger.Info(message);
        }

        /// <summary>
        /// 信息对象.
        /// </summary>
        /// <param name="obj">信息对象.</param>
        public void Info(object obj)
        {
            this._logger.Info(obj);
        }
    }
}
