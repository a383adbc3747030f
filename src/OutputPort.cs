/*
 * Sending end of a port link. WriteAsync forwards each item to every linked InputPort<T> in turn,
 * then to a private 100-item test channel, then calls WriteAsyncCallback with the port Id. An
 * optional counter and stopwatch measure writes per second between StartFrequencyTracking and
 * StopFrequencyTracking. The Test* methods read the test channel, caching one wait task as
 * InputPort<T> does. Connect is the only place here that records a link on both ports.
 */
namespace Norvilin.Robobase
{
    using System;
    using System.Diagnostics;
    using System.Runtime.Serialization;
    using System.Threading;
    using System.Threading.Channels;
    using System.Threading.Tasks;

    /// <summary>
    /// 输出端口.
    /// </summary>
    /// <typeparam name="T">数据类型.</typeparam>
    [Serializable]
    public class OutputPort<T> : BasePort
        where T : class, IStamp<T>
    {
        /// <summary>
        /// The test channel keeps only the latest 100 unread items.
        /// </summary>
        private const int TestChannelLength = 100;

        /// <summary>
        /// The _frequency count.
        /// </summary>
        private ulong _frequencyCount;

        /// <summary>
        /// The _frequency stopwatch.
        /// </summary>
        [NonSerialized]
        private Stopwatch _frequencyStopwatch;

        /// <summary>
        /// The frequency tracking.
        /// </summary>
        private bool _frequencyTracking;

        [NonSerialized]
        private Channel<T> _testChannel;

        /// <summary>
        /// 写入完成后的回调.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Action<string> WriteAsyncCallback;

        /// <summary>
        /// Cached so repeat TestWaitToReadAsync calls share one task until a test read clears it.
        /// </summary>
        [NonSerialized]
        private Task<bool> _testWaitToReadTask;

        /// <summary>
        /// Initializes a new instance of the <see cref="OutputPort{T}"/> class.
        /// </summary>
        /// <param name="id">The id.</param>
        public OutputPort(string id)
            : base(id)
        {
            this.Init();
        }

        public OutputPort()
        {
            this.Init();
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // The channel and stopwatch are rebuilt; the stopwatch starts stopped even if the
            // serialized tracking flag is true.
            this.Init();
        }

        private void Init()
        {
            this._testChannel = Channel.CreateBounded<T>(new BoundedChannelOptions(TestChannelLength) { FullMode = BoundedChannelFullMode.DropOldest });
            this._frequencyStopwatch = new Stopwatch();
        }

        /// <summary>
        /// 开始测量频率.
        /// </summary>
        public void StartFrequencyTracking()
        {
            // Resets the count and restarts the clock, so each measurement covers only writes made
            // after this call.
            this._frequencyCount = 0UL;
            this._frequencyStopwatch.Restart();
            this._frequencyTracking = true;
        }

        /// <summary>
        /// 停止并获取测量结果.
        /// </summary>
        /// <returns>频率.</returns>
        public double StopFrequencyTracking()
        {
            this._frequencyStopwatch.Stop();
            this._frequencyTracking = false;
            // Example: 500 counted writes over 2.5 seconds gives 200. If Start was never called,
            // the elapsed time is 0 and double division yields NaN or infinity.
            return this._frequencyCount / this._frequencyStopwatch.Elapsed.TotalSeconds;
        }

        public async Task WriteAsync(T result, CancellationToken cancellationToken)
        {
            // An already cancelled write is dropped entirely: it is not counted, forwarded or
            // reported.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            if (this._frequencyTracking)
            {
                // Counted before forwarding, so a write that later fails or is cancelled is still
                // counted.
                this._frequencyCount++;
            }

            foreach (BasePort port in this._connectedPorts)
            {
                // Each linked port is cast to InputPort<T> and written in list order. A
                // cancellation or exception stops the loop, so later ports, the test channel and
                // the callback are skipped.
                await ((InputPort<T>)port).WriteAsync(result, cancellationToken);
            }

            // The test channel is written even when no port is linked.
            await this._testChannel.Writer.WriteAsync(result, cancellationToken);
            // Runs only after every linked port and the test channel took the item.
            this.WriteAsyncCallback?.Invoke(this.Id);
        }

        public ValueTask<T> TestReadAsync(CancellationToken cancellationToken = default)
        {
            this._testWaitToReadTask = null;
            return this._testChannel.Reader.ReadAsync(cancellationToken);
        }

        public Task<bool> TestWaitToReadAsync(CancellationToken cancellationToken = default)
        {
            if (this._testWaitToReadTask == null)
            {
                this._testWaitToReadTask = this._testChannel.Reader.WaitToReadAsync(cancellationToken).AsTask();
            }

            return this._testWaitToReadTask;
        }

        public async ValueTask<T> TestReadWithMarkAsync(int mark, CancellationToken cancellationToken = default)
        {
            while (true)
            {
                // Items read here are consumed whether or not they match.
                T x = await this._testChannel.Reader.ReadAsync(cancellationToken);
                this._testWaitToReadTask = null;
                // Looks for a public instance field named Mark; if T has none, every item is
                // discarded and the loop waits until cancelled.
                var field = typeof(T).GetField("Mark");
                if (field == null)
                {
                    continue;
                }

                object value = field.GetValue(x);
                // Unboxing requires Mark to be an int. Example: with items marked 1, 2, 3 and mark
                // 2, items 1 and 2 are consumed, item 2 is returned and item 3 stays.
                if (mark == (int)value)
                {
                    return x;
                }
            }
        }

        public T TestRead()
        {
            this._testWaitToReadTask = null;
            // Non-blocking: returns null when the test channel is empty.
            if (this._testChannel.Reader.TryRead(out T result))
            {
                return result;
            }

            return null;
        }

        /// <summary>
        /// 连接端口.
        /// </summary>
        /// <param name="basePort">输入端口.</param>
        /// <returns>True if connection is realed, otherwise false.</returns>
        public bool Connect(InputPort<T> basePort)
        {
            // Returns false if either side already lists the other, so a half-made link is never
            // doubled.
            if (this.IsConnected(basePort))
            {
                return false;
            }

            if (basePort.IsConnected(this))
            {
                return false;
            }

            this.AddToConnected(basePort);
            // AddToConnected fills only the caller's list, so both calls are needed for a two-way
            // link.
            basePort.AddToConnected(this);
            return true;
        }

        /// <summary>
        /// 清空通道中的数据（如果有）
        /// </summary>
        public override void CleanCache()
        {
            // Clears only the test channel; linked InputPorts keep their buffered items.
            this.ClearChannel(this._testChannel);
        }

        /// <summary>
        /// 通道中剩余数据数量
        /// </summary>
        /// <remarks>此方法的实现ChannelReader.Count在Microsoft官网文档 .net 4.6.2 中未被提及，但在Mono中可用</remarks>
        /// <returns>无数据为0.</returns>
        [Obsolete("此方法的实现ChannelReader.Count在Microsoft官网文档 .net 4.6.2 中未被提及，但在Mono中可用")]
        public int Available()
        {
            // Number of unread items in the test channel, at most 100.
            return this._testChannel.Reader.Count;
        }
    }
}
