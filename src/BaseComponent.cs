/*
 * Runs a component's ExecuteAsync over and over on a long-running task while the component is
 * enabled, and also defines a plain serializable text-and-memo record. Enabling checks the
 * constraints, builds fresh cancellation sources, clears port caches, calls OnEnable, registers
 * with ComponentManager and starts the loop. Disabling unregisters, cancels, calls OnDisable, then
 * clears caches and reference properties. Ports are found by reflection in the constructor and
 * registered in groups by their Stamp payload type. Pause cancels the running pass through a
 * linked token and holds the loop until Resume, and named properties live in a Property object.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Channels;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Norvilin.Robobase.Component;
using Norvilin.Robobase.ComponentException;
using Microsoft.VisualStudio.Threading;
using Newtonsoft.Json;
using NLog;
using Universe.CpuUsage;

namespace Norvilin.Robobase
{
    [Serializable]
    public class Comment
    {
        public string Text { get; set; }

        public string Memo { get; set; }
    }

    [Serializable]
    public abstract class BaseComponent : IComponent, IProperty, IDisposable
    {
        /// <summary>
        /// InvalidateConstraints checks these each time the component is enabled, and any failing
        /// entry makes enabling throw ConstraintException.
        /// </summary>
        public List<Constraint> Constraints;
        [NonSerialized] [JsonIgnore] public ILogicContainer Container;
        [JsonIgnore] protected List<BasePort> _inputPorts;
        [JsonIgnore] protected List<BasePort> _outputPorts;
        [NonSerialized] [JsonIgnore] private bool _enable;
        [NonSerialized] [JsonIgnore] private bool _enableMonitor;

        /// <summary>
        /// LoopAsync reads this field between passes, so replacing it (on Resume or re-enable)
        /// changes which source stops the loop.
        /// </summary>
        [NonSerialized] [JsonIgnore] protected CancellationTokenSource _enableTokenSource;

        /// <summary>
        /// Linked to the enable and pause sources, so cancelling either one cancels the token
        /// handed to ExecuteAsync.
        /// </summary>
        [NonSerialized] [JsonIgnore] protected CancellationTokenSource _globalTokenSource;
        [NonSerialized] [JsonIgnore] public IComponentLogger Logger;
        [JsonIgnore] private bool _pause;

        /// <summary>
        /// Pause cancels it so that a running ExecuteAsync observes cancellation, and Resume
        /// replaces it.
        /// </summary>
        [NonSerialized] [JsonIgnore] private CancellationTokenSource _pauseTokenSource;

        [JsonProperty] private Property _property;

        [NonSerialized] [JsonIgnore] private ComponentStatus _status;

        [NonSerialized] [JsonIgnore] private Task _taskLoop;
        /// <summary>
        /// Each enable increments it and the loop it starts captures the value. An older loop still
        /// finishing its last pass sees a different value and exits at its next check instead of
        /// running alongside the new one.
        /// </summary>
        [NonSerialized] [JsonIgnore] private int _loopGeneration;

        /// <summary>
        /// Called with (component Id, port Id) when a registered output port raises its write
        /// callback.
        /// </summary>
        [NonSerialized] [JsonIgnore] public Action<string, string> OnPortStatusChange;

        /// <summary>
        /// Invoked with (Id, status) on every Status assignment, including repeated identical
        /// values.
        /// </summary>
        [NonSerialized] [JsonIgnore] public Action<string, ComponentStatus> StatusCallback;
        /// <summary>
        /// The fraction of one CPU used by the loop thread, as computed by UpdateMonitor; it stays
        /// -1 until the first sample.
        /// </summary>
        [NonSerialized] [JsonIgnore] public float CpuCost = -1.0f;
        
        /// <summary>
        /// Thread CPU time and wall-clock time at the last monitor sample. The -1 before any sample
        /// makes the first one-second check pass at once.
        /// </summary>
        private long cpuCostMicroSeconds = -1;
        private long monitorUpdateTime = -1;

        /// <summary>
        /// Gives the component a new GUID string as its Id.
        /// </summary>
        protected BaseComponent(IComponentLogger logger) : this(logger, Guid.NewGuid().ToString())
        {
        }

        /// <summary>
        /// Falls back to a ComponentLogger built over TestKit.Nlogger.
        /// </summary>
        protected BaseComponent() : this(new ComponentLogger(TestKit.Nlogger))
        {
        }

        protected BaseComponent(IComponentLogger logger, string id)
        {
            Id = id;
            Logger = logger;
            _inputPorts = new List<BasePort>();
            _outputPorts = new List<BasePort>();
            Constraints = new List<Constraint>();
            _property = new Property();
            UI = new UIAttribute();
            // InitBase must come after the port lists exist, because auto-registration adds to
            // them. It runs before any derived constructor body, so only port fields set by field
            // initializers are seen, and a port field still null at that point makes registration
            // throw when its Name is set.
            InitBase();
        }

        public void SetLogger(IComponentLogger logger)
        {
            Logger = logger;
        }

        private void InitBase()
        {
            Status = ComponentStatus.Disable;
            AutoRegisterInputPorts();
            AutoRegisterOutputPorts();
        }

        public ulong ExecuteCount { get; private set; }
        public UIAttribute UI { get; set; }
        public bool MonitorEnable
        {
            get => _enableMonitor;
            set { _enableMonitor = value; }
        }
        public ComponentStatus Status
        {
            get => _status;
            private set
            {
                _status = value;
                // Fires even when the value does not change: while paused, PauseBlockAsync
                // reassigns Pause every 100 ms, so the callback fires at that rate.
                StatusCallback?.Invoke(Id, value);
            }
        }
        public string Id { get; set; }

        public string SerializeId { get; set; }
        public bool Simulation { get; set; }
        public bool Debug { get; set; }
        public bool IsRequireSimulator { get; set; }
        public bool IsRequireHardware { get; set; }

        [JsonIgnore] public ReadOnlyCollection<BasePort> InputPorts => _inputPorts.AsReadOnly();

        [JsonIgnore] public ReadOnlyCollection<BasePort> OutputPorts => _outputPorts.AsReadOnly();

        [JsonIgnore]
        public virtual bool Enable
        {
            get => _enable;
            set
            {
                // Setting the current value again does nothing, so InternalDisable only runs on an
                // enabled component whose token sources exist.
                if (_enable == value)
                    return;
                if (value)
                    InternalEnable();
                else
                    InternalDisable();
            }
        }

        private void InternalDisable()
        {
            ComponentManager.Instance.UnRegisterComponent(this);

            // The pause flag is cleared before cancelling so that a loop held in PauseBlockAsync
            // can leave and then see the cancelled enable source.
            _pause = false;
            _enableTokenSource.Cancel();
            try
            {
                // OnDisable failures go through HandleExecption, which rethrows most of them. The
                // finally block still clears caches and marks the component disabled before the
                // exception leaves.
                OnDisable();
            }
            catch (Exception e)
            {
                HandleExecption(e);
            }
            finally
            {
                CleanChannelCache();
                ClearReferenceProperty();
                _enable = false;
                Status = ComponentStatus.Disable;
            }
        }

        private void InternalEnable()
        {
            // All failing constraints are reported together, e.g. failures on A and B give
            // "Invalidate Constraints 2: A B". Nothing is started in that case.
            var invalidConstraints = InvalidateConstraints();
            if (invalidConstraints.Count > 0)
            {
                var message = $"Invalidate Constraints {invalidConstraints.Count}:";
                foreach (var constraint in invalidConstraints)
                {
                    message += " " + constraint.PropertyName;
                }
                Logger?.Error(message);

                throw new ConstraintException(message);
            }

            // Fresh sources are needed because the ones from a previous enable stay cancelled.
            InitCancellationTokenSource();

            CleanChannelCache();
            try
            {
                // OnEnable runs before registration, and a duplicate Id makes registration fail.
                // If either step throws, HandleExecption logs and rethrows it, _enable stays false
                // and no loop starts.
                OnEnable();
                if (ComponentManager.Instance.RegisterComponent(this) == false)
                {
                    throw new RegisterComponentManagerException("Component id " + Id +
                                                                " is duplicate, Register to ComponentManager failed.");
                }
                _enable = true;
                var generation = ++_loopGeneration;
                // StartNew with an async lambda yields a Task<Task>, and Unwrap gives a task that
                // completes when LoopAsync itself ends. If the global token is already cancelled
                // when it is scheduled, the loop does not run.
                _taskLoop = Task.Factory.StartNew(() => LoopAsync(generation), _globalTokenSource.Token,
                    TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
            }
            catch (Exception e)
            {
                HandleExecption(e);
            }
        }

        public BasePort GetInputPort(string Id)
        {
            // The lookup ignores case and returns the first match, or null.
            return _inputPorts.FirstOrDefault(inputPort =>
                inputPort.Id.Equals(Id, StringComparison.OrdinalIgnoreCase));
        }

        public BasePort GetOutputPort(string Id)
        {
            return _outputPorts.FirstOrDefault(outputPort => outputPort.Id.Equals(Id, StringComparison.OrdinalIgnoreCase));
        }

        public void Pause()
        {
            // Cancelling the pause source cancels the linked global token so the current
            // ExecuteAsync can stop early, and the loop then waits in PauseBlockAsync. Before the
            // first enable there is no source, so only the flag is set.
            _pause = true;
            _pauseTokenSource?.Cancel();
        }

        public void Resume()
        {
            // New sources are created before the flag is cleared, so the first ExecuteAsync after
            // the pause gets an uncancelled token.
            InitCancellationTokenSource();
            _pause = false;
        }

        public BasePort GetPort(string Id)
        {
            // Inputs are searched before outputs, so a name used by both resolves to the input
            // port.
            var port = GetInputPort(Id);
            if (port != null) return port;
            port = GetOutputPort(Id);
            if (port != null) return port;
            return null;
        }

        public void Dispose()
        {
            // Disposing only disables, and an already disabled component is left unchanged.
            Enable = false;
        }

        public Task GetTaskLoop()
        {
            // Null until the first enable that gets past registration.
            return _taskLoop;
        }
        /// <summary>
        /// Each port is added once: passing the same object again is skipped, while a different
        /// object whose Id is already registered (compared case-sensitively) throws
        /// ArgumentException, as does an empty Id. Ports that come earlier in the same call stay
        /// registered when a later one throws.
        /// </summary>
        protected void RegisterInputPort<T>(params InputPort<Stamp<T>>[] inputPorts)
        {
            foreach (var inputPort in inputPorts.ToArray())
            {
                if (string.IsNullOrEmpty(inputPort.Id))
                {
                    throw new ArgumentException("如果接口Id属性未被设置,不能动态添加到组件");
                }

                var bIsExist = false;
                foreach (var port in _inputPorts)
                {
                    if (port.Id.Equals(inputPort.Id))
                    {
                        bIsExist = true;
                        if (port != inputPort)
                        {
                            throw new ArgumentException("注册失败，已经有同名端口");
                        }
                    }
                }

                if (bIsExist == false)
                {
                    _inputPorts.Add(inputPort);
                }
            }
        }

        /// <summary>
        /// Follows the same rules as RegisterInputPort, and each newly added output port also has
        /// its write callback routed through OnOutputPortHaveData to OnPortStatusChange.
        /// </summary>
        protected void RegisterOutputPort<T>(params OutputPort<Stamp<T>>[] outputPorts)
        {
            foreach (var outputPort in outputPorts)
            {
                if (string.IsNullOrEmpty(outputPort.Id))
                {
                    throw new ArgumentException("如果接口Id属性未被设置,不能动态添加到组件");
                }

                var bIsExist = false;
                foreach (var port in _outputPorts)
                {
                    if (port.Id.Equals(outputPort.Id))
                    {
                        bIsExist = true;
                        if (port != outputPort)
                        {
                            throw new ArgumentException("注册失败，已经有同名端口");
                        }
                    }
                }

                if (bIsExist == false)
                {
                    outputPort.WriteAsyncCallback += OnOutputPortHaveData;
                    _outputPorts.Add(outputPort);
                }
            }
        }

        public virtual void AddInputPort<T>(params InputPort<Stamp<T>>[] inputPorts)
        {
            RegisterInputPort(inputPorts);
        }

        public virtual void AddOutputPort<T>(params OutputPort<Stamp<T>>[] outputPorts)
        {
            RegisterOutputPort(outputPorts);
        }

        /// <summary>
        /// Polls every 100 ms until the loop reaches ReadyExecute, ExecuteBegin or ExecuteEnd. With
        /// the default 1000 ms it checks 11 times (at 1000, 900 … 0 ms left) before returning
        /// false, and a paused or disabled component keeps it waiting until then.
        /// </summary>
        [Obsolete("此方法不能严格保证已经进入ExecuteAsync并处于InPort异步读取阻塞await，仅表示Enable后初始化过程完成")]
        public async Task<bool> WaitEnable(int timeOutMillisecond = 1000)
        {
            var timeout = timeOutMillisecond;
            while (true)
            {
                if (Status == ComponentStatus.ReadyExecute)
                {
                    return true;
                }
                else if (Status == ComponentStatus.ExecuteBegin)
                {
                    return true;
                }
                else if (Status == ComponentStatus.ExecuteEnd)
                {
                    return true;
                }

                if (timeout <= 0)
                {
                    return false;
                }

                await Task.Delay(TimeSpan.FromMilliseconds(100));
                timeout -= 100;
            }
        }

        private void ExecuteBegin()
        {
            Status = ComponentStatus.ExecuteBegin;
        }

        private void ExecuteEnd()
        {
            // The counter restarts at 0 after UInt64.MaxValue. Status changes after the increment,
            // so anything reacting to ExecuteEnd already sees the new count.
            if (ExecuteCount >= UInt64.MaxValue)
            {
                ExecuteCount = 0;
            }
            else
            {
                ExecuteCount += 1;
            }

            Status = ComponentStatus.ExecuteEnd;
        }

        public async Task ExecuteCountMoreEqualThanAsync(UInt64 count)
        {
            // Polls every 100 ms with no timeout and returns at once if the count has already been
            // reached; only ExecuteEnd advances the count.
            while (ExecuteCount < count)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(100));
            }
        }

        private async Task PauseBlockAsync()
        {
            while (_pause)
            {
                Status = ComponentStatus.Pause;
                await Task.Delay(TimeSpan.FromMilliseconds(100));
            }
        }

        public async Task UntilExecuteFinishAsync()
        {
            // Returns once Status is anything but ExecuteBegin, which includes idle, paused or
            // disabled; it checks every 100 ms.
            while (Status == ComponentStatus.ExecuteBegin)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(100));
            }
        }

        private async Task LoopAsync(int generation)
        {
            Status = ComponentStatus.ReadyExecute;
            // These conditions are checked only between passes: the loop ends after the current
            // pass once the enable source is cancelled or a newer enable has changed the
            // generation.
            while (!_enableTokenSource.IsCancellationRequested && generation == _loopGeneration)
            {
                ExecuteBegin();
                try
                {
                    try
                    {
                        // With monitoring on, the pass runs synchronously on this thread, with its
                        // continuations pumped here, so the per-thread CPU time covers the whole
                        // pass.
                        if (_enableMonitor)
                            ExecuteIncludeAsyncTaskInCurrentThread(ExecuteAsync, _globalTokenSource.Token);

                        else
                            await ExecuteAsync(_globalTokenSource.Token);
                    }
                    catch (Exception e)
                    {
                        // Execution failures are logged and swallowed so the loop keeps going, and
                        // cancellations are dropped silently.
                        HandleExecuteExecption(e);
                    }
                }
                finally
                {
                    // The pause wait sits in finally, so a paused component holds here whether the
                    // pass ended normally, by cancellation or by error, and the count only
                    // increments after Resume.
                    await PauseBlockAsync();
                    ExecuteEnd();
                }

                if (_enableMonitor)
                    UpdateMonitor();
            }
        }

        /// <summary>
        /// Installs a single-thread synchronization context, then starts the task so that awaits
        /// which capture the context post back to it. It pumps that context on the calling thread
        /// until a continuation on the default scheduler marks it complete, and GetResult then
        /// rethrows any failure. The caller's context is restored even on failure.
        /// </summary>
        public static void ExecuteIncludeAsyncTaskInCurrentThread(Func<CancellationToken, Task> func,CancellationToken token)
        {
            var prevContext = SynchronizationContext.Current;
            try
            {
                var syncCtx = new SingleThreadSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(syncCtx);

                var t = func(token);
                t.ContinueWith( x => syncCtx.Complete(),TaskScheduler.Default);
                
                syncCtx.RunOnCurrentThread();

                t.GetAwaiter().GetResult();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(prevContext);
            }
        }

        private void UpdateMonitor()
        {
            // Samples at most once a second. If no thread CPU reading is available the sample time
            // is not moved, so the next pass tries again.
            if (Time.GetRealTimeInMilliSeconds() - monitorUpdateTime < 1000)
            {
                return;
            }
            var cpuUsage = CpuUsage.GetByThread();
            if (cpuUsage.HasValue == true)
            {
                var nowCostMicroSeconds = cpuUsage.Value.TotalMicroSeconds;
                var costMicroSeconds = nowCostMicroSeconds - cpuCostMicroSeconds;
                var currentTime = Time.GetRealTimeInMilliSeconds();
                var realMilliseconds = currentTime - monitorUpdateTime;
                monitorUpdateTime = currentTime;
                cpuCostMicroSeconds = nowCostMicroSeconds;
                // Microseconds of thread CPU become milliseconds and are divided by the elapsed
                // wall time: 250000 µs over 1000 ms gives 0.25, which ToStatusString shows as
                // 25.00%.
                CpuCost = (float)costMicroSeconds / 1000 / (float)realMilliseconds;
            }
            
        }
        private void InitCancellationTokenSource()
        {
            _enableTokenSource = new CancellationTokenSource();
            _pauseTokenSource = new CancellationTokenSource();
            _globalTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_enableTokenSource.Token,
                _pauseTokenSource.Token);
        }

        private void HandleExecuteExecption(Exception e)
        {
            // Never throws: every part of an AggregateException is marked handled, and any failure
            // other than cancellation is logged with the component type. A TestExecption outside
            // an aggregate is dropped without logging.
            if (e is AggregateException)
            {
                ((AggregateException) e).Handle(sube =>
                {
                    if (sube is TaskCanceledException) return true;
                    if (sube is OperationCanceledException) return true;

                    Logger?.Error($"throw execption from :{GetType()}");
                    Logger?.Error(e);
                    return true;
                });
            }
            else
            {
                if (e is TaskCanceledException) return;
                if (e is OperationCanceledException) return;
                if (e is TestExecption) return;
                Logger?.Error($"throw execption from :{GetType()}");
                Logger?.Error(e);
            }
        }

        private void HandleExecption(Exception e)
        {
            // Unlike HandleExecuteExecption, this propagates failures. Any non-cancellation part
            // of an AggregateException makes Handle throw a new AggregateException of those parts,
            // and any other exception except cancellations and TestExecption is logged and then
            // rethrown.
            if (e is AggregateException)
            {
                ((AggregateException) e).Handle(sube =>
                {
                    if (sube is TaskCanceledException) return true;
                    if (sube is OperationCanceledException) return true;

                    Logger?.Error($"throw execption from :{GetType()}");
                    Logger?.Error(e);
                    return false;
                });
            }
            else
            {
                if (e is TaskCanceledException) return;
                if (e is OperationCanceledException) return;
                if (e is TestExecption) return;

                Logger?.Error($"throw execption from :{GetType()}");
                Logger?.Error(e);

                throw e;
            }
        }

        public List<Constraint> InvalidateConstraints()
        {
            // Returns every failing constraint in list order; an empty list means the component
            // may be enabled.
            var invalidConstraints = new List<Constraint>();
            foreach (var constraint in Constraints)
            {
                var result = CheckConstraint(constraint);
                if (result == false)
                {
                    invalidConstraints.Add(constraint);
                }
            }

            return invalidConstraints;
        }

        private bool CheckConstraint(Constraint constraint)
        {
            // Component constraints check this component's own property: a missing required one
            // fails, a missing optional one passes, and a present one must be assignable to
            // PropertyType.
            if (constraint.Type == ConstraintType.Component)
            {
                var property = GetProperty(constraint.PropertyName);
                if (constraint.Required && property == null)
                {
                    return false;
                }

                if (property == null) return true;
                if (!constraint.PropertyType.IsAssignableFrom(property.GetType()))
                {
                    return false;
                }

                return true;
            }

            else
            {
                List<BasePort> checkPorts = null;
                if (constraint.Type == ConstraintType.InputPort)
                {
                    checkPorts = _inputPorts;
                }
                else if (constraint.Type == ConstraintType.OutputPort)
                {
                    checkPorts = _outputPorts;
                }
                else
                {
                    // Types other than component, input port and output port are not checked.
                    return true;
                }

                foreach (var port in checkPorts)
                {
                    var property = port.GetProperty(constraint.PropertyName);
                    // With AllPort every port must satisfy the rule, and the check fails on the
                    // first wrong type or missing required value. Otherwise the first port holding
                    // a value of a fitting type passes the constraint at once.
                    if (constraint.AllPort)
                    {
                        if (constraint.Required && property == null)
                        {
                            return false;
                        }

                        if (property == null) continue;
                        if (!constraint.PropertyType.IsAssignableFrom(property.GetType()))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        if (property == null) continue;
                        if (constraint.PropertyType.IsAssignableFrom(property.GetType()))
                        {
                            return true;
                        }
                    }
                }

                // Reached when the loop runs out. For AllPort every port passed, so the result is
                // true; otherwise no port matched, which fails only a required constraint. With no
                // ports at all, an AllPort constraint passes and a required any-port one fails.
                return constraint.AllPort || !constraint.Required;
            }
        }

        private void CleanChannelCache()
        {
            // Every registered input port must also implement IWaitToRead, or the cast throws;
            // output ports only have their cache cleared.
            foreach (var port in _inputPorts)
            {
                port.CleanCache();
                ((IWaitToRead) port).ClearWaitToRead();
            }

            foreach (var port in _outputPorts)
            {
                port.CleanCache();
            }
        }

        protected virtual void OnEnable()
        {
        }

        protected virtual void OnDisable()
        {
        }

        public virtual async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // The default pass only waits one second and does not use the token.
            await Task.Delay(1000);
        }

        public string ToStatusStringShort()
        {
            var sb = new StringBuilder();
            // Kits helpers pad the Id to a width of 10 and join it to the type name at a width of
            // 20. The enable flag and execute count follow, and each group ends in two spaces.
            sb.Append(Kits.ConcatenateAndAlignStrings(GetType().Name, Kits.TruncateAndPadString(Id, 10), 20));
            sb.Append(new string(' ', 2));
            sb.Append($@"Enable:{_enable}");
            sb.Append(new string(' ', 2));
            sb.Append(($@"ExecuteCount:{ExecuteCount}"));
            sb.Append(new string(' ', 2));
            return sb.ToString();
        }

        public string ToStatusString()
        {
            var sb = new StringBuilder();
            sb.Append(new string(' ', 4));
            sb.Append(GetType().Name + "\r\n");
            sb.Append(new string(' ', 8));
            // CpuCost is a fraction, so it is scaled by 100; before the first monitor sample it
            // shows -100.00%.
            sb.Append($@"CPUCost:{(100*CpuCost):F2}%" + "\r\n");
            
            sb.Append(new string(' ', 8));
            sb.Append("ID:" + Id + "\r\n");
            sb.Append(new string(' ', 8));
            sb.Append($@"Enable:{_enable}" + "\r\n");
            sb.Append(new string(' ', 8));
            sb.Append($@"ExecuteCount:{ExecuteCount}" + "\r\n");
            foreach (var port in _inputPorts)
            {
                sb.Append(new string(' ', 8));
                sb.Append($@"InputPort:{port.Id} {port.dataStatus} " + "\r\n");
            }

            foreach (var port in _outputPorts)
            {
                sb.Append(new string(' ', 8));
                sb.Append($@"OutputPort:{port.Id} {port.dataStatus} " + "\r\n");
            }

            return sb.ToString();
        }

        private static string TruncateAndPadString(string input, int maxLength)
        {
            int suffixLength = 4; //after "..."
            if (input == null)
                return null;

            if (input.Length <= maxLength)
                return input.PadRight(maxLength);

            int prefixLength = maxLength - suffixLength - 3; // "3" is ellisps

            // 确保前缀长度不为负
            if (prefixLength < 0)
                return input.Substring(0, maxLength);

            string prefix = input.Substring(0, prefixLength);
            string suffix = input.Substring(input.Length - suffixLength, suffixLength);

            return prefix + "..." + suffix;
        }

        private static string ConcatenateAndAlignStrings(string str1, string str2, int totalLength)
        {
            // 计算需要添加的空格数量
            int spacesNeeded = totalLength - (str1.Length + str2.Length);

            // 如果不需要添加空格，直接拼接
            if (spacesNeeded < 0)
                return str1 + str2;

            // 生成需要的空格
            string spaces = new string(' ', spacesNeeded);

            // 拼接两个字符串和空格
            return str1 + spaces + str2;
        }

        private void OnOutputPortHaveData(string portId)
        {
            OnPortStatusChange?.Invoke(Id, portId);
        }

        public void DisconnectAllPorts()
        {
            // Cuts every connection of every input and output port, and the ports stay registered.
            foreach (var port in _inputPorts.ToArray())
            {
                port.RemoveAllConnected();
            }

            foreach (var port in _outputPorts.ToArray())
            {
                port.RemoveAllConnected();
            }
        }

        public void AutoRegisterInputPorts()
        {
            // Finds instance fields, public or not, typed InputPort<Stamp<X>> and groups them by
            // X, because RegisterInputPort<T> needs one typed array per payload type. For example,
            // two InputPort<Stamp<int>> fields and one InputPort<Stamp<string>> field give two
            // calls. Private fields declared in base classes are not returned by GetFields on the
            // runtime type.
            var groups = GetType()
                .GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Where(field =>
                    field.FieldType.IsGenericType &&
                    field.FieldType.GetGenericTypeDefinition() == typeof(InputPort<>) &&
                    field.FieldType.GetGenericArguments()[0].IsGenericType &&
                    field.FieldType.GetGenericArguments()[0].GetGenericTypeDefinition() == typeof(Stamp<>)
                ).GroupBy(field => { return field.FieldType.GetGenericArguments()[0].GetGenericArguments()[0]; }
                ).ToList();

            foreach (var group in groups)
            {
                var genericType = group.Key;
                // The lookup needs NonPublic because RegisterInputPort is protected. The array's
                // element type comes from its parameter, so SetValue accepts the ports and the
                // Invoke call binds.
                var method = GetType().GetMethod("RegisterInputPort", BindingFlags.Instance | BindingFlags.NonPublic)
                    .MakeGenericMethod(genericType);
                var arrayInputPort = Array.CreateInstance(method.GetParameters()[0].ParameterType.GetElementType(),
                    group.Count());

                var index = 0;
                foreach (var field in group)
                {
                    var port = (BasePort) field.GetValue(this);
                    arrayInputPort.SetValue(port, index++);
                    // Each port is named after the field that holds it.
                    port.Name = field.Name;
                }

                method.Invoke(this, new object[] {arrayInputPort});
            }
        }

        public void AutoRegisterOutputPorts()
        {
            // Works like AutoRegisterInputPorts, but for OutputPort<Stamp<X>> fields, and it
            // leaves out a field named OutputEvent.
            var groups = GetType()
                .GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Where(field =>
                    field.FieldType.IsGenericType &&
                    field.FieldType.GetGenericTypeDefinition() == typeof(OutputPort<>) && field.Name != "OutputEvent" &&
                    field.FieldType.GetGenericArguments()[0].IsGenericType &&
                    field.FieldType.GetGenericArguments()[0].GetGenericTypeDefinition() == typeof(Stamp<>)
                ).GroupBy(field => { return field.FieldType.GetGenericArguments()[0].GetGenericArguments()[0]; }
                ).ToList();

            foreach (var group in groups)
            {
                var genericType = group.Key;
                var method = GetType().GetMethod("RegisterOutputPort", BindingFlags.Instance | BindingFlags.NonPublic)
                    .MakeGenericMethod(genericType);
                var arrayOutputPorts = Array.CreateInstance(method.GetParameters()[0].ParameterType.GetElementType(),
                    group.Count());

                var index = 0;
                foreach (var field in group)
                {
                    var port = (BasePort) field.GetValue(this);
                    arrayOutputPorts.SetValue(port, index++);
                    port.Name = field.Name;
                }

                method.Invoke(this, new object[] {arrayOutputPorts});
            }
        }

        public Description GetDescription()
        {
            return GetDescription(GetType());
        }

        public static Description GetDescription(Type type)
        {
            // Returns the first Description attribute declared directly on the type, ignoring
            // inherited ones, or null.
            foreach (Description customAttribute in
                type.GetCustomAttributes(typeof(Description), false))
            {
                return customAttribute;
            }

            return null;
        }

        public Description GetPortDescription(BasePort port)
        {
            return GetPortDescription(this, port);
        }

        public static Description GetPortDescription(BaseComponent baseComponent, BasePort port)
        {
            // Searches the component's public fields for one holding this exact port object, by
            // reference, and returns that field's first Description, or null.
            foreach (var field in baseComponent.GetType()
                .GetFields())
            {
                if (field.GetValue(baseComponent) == port)
                {
                    foreach (Description customAttribute in
                        field.GetCustomAttributes(typeof(Description), false))
                    {
                        return customAttribute;
                    }
                }
            }

            return null;
        }
        #region Property implementation

        public void SetProperty(string propertyName, object propertValue)
        {
            // These members all forward to the Property store, which is serialized through the
            // _property field.
            _property.SetProperty(propertyName, propertValue);
        }

        public object GetProperty(string propertyName)
        {
            return _property.GetProperty(propertyName);
        }

        public bool IsPropertyExist(string propertyName)
        {
            return _property.IsPropertyExist(propertyName);
        }

        public bool RemoveProperty(string propertyName)
        {
            return _property.RemoveProperty(propertyName);
        }

        public bool RenameProperty(string oldName, string newName)
        {
            return _property.RenameProperty(oldName, newName);
        }

        public List<string> GetPropertyNames()
        {
            return _property.GetPropertyNames();
        }

        public string GetPropertyDescription(string propertyName)
        {
            return _property.GetPropertyDescription(propertyName);
        }

        public void AddPropertyDescription(string propertyName, string description)
        {
            _property.AddPropertyDescription(propertyName, description);
        }

        [JsonIgnore]
        public ReadOnlyDictionary<string, object> SerializeProperties
        {
            get { return _property.SerializeProperties; }
        }

        public void ClearReferenceProperty()
        {
            // InternalDisable calls this on every disable, after OnDisable.
            _property.ClearReferenceProperty();
        }

        public void AddReferenceValue(string key, object value)
        {
            _property.AddReferenceValue(key, value);
        }

        #endregion

        public PortInfo GetPortInfo(BasePort port)
        {
            // Adds this component's Id to the info the port reports about itself.
            var res = port.GetPortInfo();
            res.ComponentId = Id;
            return res;
        }
    }
}
