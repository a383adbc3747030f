/*
 * Receiving end of a port link: a bounded channel buffers items that OutputPort<T>.WriteAsync
 * pushes in and a component reads out. When the buffer is full, the oldest item is dropped. One
 * WaitToReadAsync task is cached and handed to repeat callers until a read or ClearWaitToRead
 * resets it. The channel is not serialized and is rebuilt empty, with the stored capacity, after
 * deserialization.
 */
namespace Norvilin.Robobase
{
    using System;
    using System.Runtime.Serialization;
    using System.Threading;
    using System.Threading.Channels;
    using System.Threading.Tasks;
    using Newtonsoft.Json;

    /// <summary>
    /// InputPort
    /// </summary>
    /// <typeparam name="T">数据类型.</typeparam>
    [Serializable]
    public class InputPort<T> : BasePort, IWaitToRead
        where T : class, IStamp<T>
    {
        private const int defaultCacheLength = 10000;

        /// <summary>
        /// The _channel.
        /// </summary>
        [NonSerialized]
        private Channel<T> _channel;

        [NonSerialized]
        private Task<bool> _waitToReadTask;

        /// <summary>
        /// Serialized so OnDeserialized can rebuild the channel with the same capacity.
        /// </summary>
        private int _cacheLength;

        /// <summary>
        /// Initializes a new instance of the <see cref="InputPort{T}"/> class.
        /// </summary>
        /// <param name="Id">The id.</param>
        public InputPort(string Id)
            : base(Id)
        {
            this.Init(defaultCacheLength);
        }

        public InputPort()
        {
            this.Init(defaultCacheLength);
        }

        /// <summary>
        /// BoundedChannelOptions rejects a capacity below 1, so zero or a negative length throws
        /// here.
        /// </summary>
        public InputPort(int cacheLength)
        {
            this.Init(cacheLength);
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // Buffered items are not serialized, so a deserialized port starts with an empty
            // channel.
            this.Init(this._cacheLength);
        }

        private void Init(int cacheLength = defaultCacheLength)
        {
            // With DropOldest a write to a full channel still succeeds and evicts the oldest
            // unread item. With 10000 slots, the 10001st unread write removes the first.
            this._channel = Channel.CreateBounded<T>(new BoundedChannelOptions(cacheLength) { FullMode = BoundedChannelFullMode.DropOldest });
            this._cacheLength = cacheLength;
        }

        /// <summary>
        /// 用于测试异步写方法
        /// </summary>
        /// <param name="result">要写入的内容.</param>
        /// <param name="cancellationToken">取消令牌.</param>
        /// <returns>The <see cref="Task"/>.</returns>
        public Task TestWriteAsync(T result, CancellationToken cancellationToken = default)
        {
            return this.WriteAsync(result, cancellationToken);
        }

        public Task WriteAsync(T item, CancellationToken cancellationToken)
        {
            return this._channel.Writer.WriteAsync(item, cancellationToken).AsTask();
        }

        public Task<T> ReadAsync(CancellationToken cancellationToken)
        {
            // Clearing the cache makes the next WaitToReadAsync create a fresh wait task after
            // this read.
            var task = this._channel.Reader.ReadAsync(cancellationToken).AsTask();
            this._waitToReadTask = null;

            return task;
        }

        public Task<bool> WaitToReadAsync(CancellationToken cancellationToken)
        {
            // Repeat callers share one task, and only the token of the call that created it
            // applies; later tokens are ignored until the cache is cleared.
            if (this._waitToReadTask == null)
            {
                this._waitToReadTask = this._channel.Reader.WaitToReadAsync(cancellationToken).AsTask();
            }

            return this._waitToReadTask;
        }

        public void ClearWaitToRead()
        {
            this._waitToReadTask = null;
        }

        /// <summary>
        /// 读取数据，无数据时返回null
        /// </summary>
        /// <returns>结果值.</returns>
        public T Read()
        {
            // Non-blocking: returns null at once when the channel is empty, and clears the cached
            // wait task either way.
            this._waitToReadTask = null;
            if (this._channel.Reader.TryRead(out T result))
            {
                return result;
            }

            return null;
        }

        /// <summary>
        /// 清空通道中的数据（如果有）
        /// </summary>
        public override void CleanCache()
        {
            // Discards buffered items but keeps the cached wait task.
            this.ClearChannel(this._channel);
        }

        /// <summary>
        /// 通道中剩余数据数量
        /// </summary>
        /// <remarks>此方法的实现ChannelReader.Count在Microsoft官网文档 .net 4.6.2 中未被提及，但在Mono中可用</remarks>
        /// <returns>无数据为0.</returns>
        [Obsolete("此方法的实现ChannelReader.Count在Microsoft官网文档 .net 4.6.2 中未被提及，但在Mono中可用")]
        public int Available()
        {
            // Number of unread items currently buffered; 0 when empty.
            return this._channel.Reader.Count;
        }
    }
}
