/*
 * Gives a millisecond clock counted from the Unix epoch that can switch to simulated time, which
 * runs at SimulateSpeed times real time from the moment the speed was last set. The delay helpers
 * divide requested waits by that speed and poll once a second while it is zero. WaitAsync passes
 * waits to TimerSchedule, a lazily created singleton whose background thread scans pending timers
 * sorted by fire time. It completes each timer's task with true when its token is cancelled, or
 * with false once its real-time deadline passes.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.Threading; using System.Threading.Tasks;
namespace Norvilin.Robobase { public class Time { private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc); public static double SimulateSpeed { get => _simulateSpeed; set { _lastSimulatedTime=GetSimulateTimeInMilliSeconds(); _lastRealTime=GetRealTimeInMilliSeconds(); _simulateSpeed=value; } }
/// <summary>
/// The speed starts at zero and the base at zero, so simulated time reads 0 until SimulateSpeed is
/// first set.
/// </summary>
private static double _simulateSpeed; private static double _lastSimulatedTime; private static double _lastRealTime=GetRealTimeInMilliSeconds();
public static bool UseSimulateTime=false;
public static long GetRealTimeInMilliSeconds() => (long)(DateTime.UtcNow-Epoch).TotalMilliseconds;
public static long GetTimeInMilliSeconds() { if(UseSimulateTime) return GetSimulateTimeInMilliSeconds(); return GetRealTimeInMilliSeconds(); }
/// <summary>
/// With base 5000, last real 1000, now 1300 and speed 2, this gives 5000 + 300 * 2 = 5600.
/// </summary>
public static long GetSimulateTimeInMilliSeconds() => (long)(_lastSimulatedTime+(GetRealTimeInMilliSeconds()-_lastRealTime)*_simulateSpeed);
/// <summary>
/// Busy-spins on the calling thread, restarting the caller's stopwatch, for sub-millisecond
/// accuracy.
/// </summary>
public static void HighPrecisionRealTimeDelay(Stopwatch stopwatch, TimeSpan delay) { stopwatch.Restart(); while(stopwatch.Elapsed.Ticks<delay.Ticks) Thread.SpinWait(1); }
/// <summary>
/// Speed 0.5 turns a 100 ms request into 200 ms of real waiting.
/// </summary>
public static async Task Delay(TimeSpan delay) { if(UseSimulateTime) { while(_simulateSpeed==0) { await Task.Delay(1000); } await Task.Delay(TimeSpan.FromTicks((long)(delay.Ticks/_simulateSpeed))); } else await Task.Delay(delay); }
/// <summary>
/// Uses the same speed scaling as Delay, but after any polling it spins synchronously and blocks
/// the caller.
/// </summary>
public static async Task HighPrecisionDelay(Stopwatch stopwatch, TimeSpan delay) { TimeSpan d; if(UseSimulateTime) { while(_simulateSpeed==0) { await Task.Delay(1000); } d=TimeSpan.FromTicks((long)(delay.Ticks/_simulateSpeed)); } else d=delay; HighPrecisionRealTimeDelay(stopwatch,d); }
/// <summary>
/// Deadlines are real time even when UseSimulateTime is on.
/// </summary>
public static Task<bool> WaitAsync(TimeSpan time, CancellationToken token) { return TimerSchedule.GetInstance().Add(time,token).Task; }
public class TimerSchedule:IDisposable {
private static TimerSchedule _instance; private readonly Thread _loopThread; private bool _running=true; private readonly SortedSet<TimerItem> _timerList; private static long _sequence;
public void Dispose() { _running=false; if (_loopThread!=null&&_loopThread.IsAlive) _loopThread.Abort(); }
private TimerSchedule() { _timerList=new SortedSet<TimerItem>(new TimerCompareByFireTime()); _loopThread=new Thread(Loop) { IsBackground=true }; _loopThread.Start(); }
/// <summary>
/// At most one item is removed per pass and the foreach then breaks, because changing the SortedSet
/// invalidates the enumerator. Every item is checked for cancellation, so the scan does not stop at
/// the first item that is not yet due. An idle pass waits about 1 ms.
/// </summary>
private void Loop() { var handled = false; while (_running) { lock(_timerList) { foreach(var item in _timerList) { if(item.CancellationToken.IsCancellationRequested) { item.TaskCompletionSource.SetResult(true); _timerList.Remove(item); handled=true; break; } if(GetRealTimeInMilliSeconds()>=item.FireTime) { item.TaskCompletionSource.SetResult(false); _timerList.Remove(item); handled=true; break; } } } if(!handled) SpinWait.SpinUntil(()=>false,1); handled=false; } }
/// <summary>
/// The schedule and its thread are created on the first call.
/// </summary>
private static readonly object LockObj = new object(); public static TimerSchedule GetInstance() { if(_instance==null) { lock(LockObj) { if(_instance==null) _instance=new TimerSchedule(); } } return _instance; }
/// <summary>
/// Continuations run asynchronously so awaiting code does not run on the loop thread while it holds
/// the lock.
/// </summary>
public TaskCompletionSource<bool> Add(TimeSpan time, CancellationToken token) { var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously); var timerItem = new TimerItem { TaskCompletionSource = tcs, FireTime = GetRealTimeInMilliSeconds()+(long)time.TotalMilliseconds, CancellationToken = token, Sequence = Interlocked.Increment(ref _sequence) }; lock(_timerList) _timerList.Add(timerItem); return tcs; }

public class TimerItem { public TaskCompletionSource<bool> TaskCompletionSource; public long FireTime; public CancellationToken CancellationToken; internal long Sequence; }
/// <summary>
/// Sequence breaks ties, so two timers with the same FireTime are not treated as duplicates and
/// dropped by the SortedSet.
/// </summary>
public class TimerCompareByFireTime:IComparer<TimerItem> { public int Compare(TimerItem x, TimerItem y) { var result = x.FireTime.CompareTo(y.FireTime); return result!=0 ? result : x.Sequence.CompareTo(y.Sequence); } }
}
} }
