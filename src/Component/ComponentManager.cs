/*
 * Records chosen component output ports into a binary file, indexes such a file and replays its
 * frames back into component ports at their recorded pace. Recording hangs a stamped input port on
 * each chosen output port, and a background loop writes each item it reads as a length-prefixed
 * serialized DataFrame. LoadRecord scans a file into summary frames with file offsets, and
 * PlayPort depends on that index and on the path it stores. PlayPort disables the owning
 * components and starts a task that seeks to the start frame and writes paced data into their
 * output ports. A TCP RPC service exposes loading, browsing and playback, a UDP loop broadcasts
 * RobotId, and while the service is started, the index and the current frame are pushed to
 * subscribers.
 */
using Norvilin.Robobase.Protocol;
using Hprose.RPC;
using Hprose.RPC.Plugins;
using Hprose.RPC.Plugins.Push;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using static Norvilin.Robobase.Protocol.Serializer;

namespace Norvilin.Robobase.Component
{
  public class ComponentManager : IRecorderRpc
  {
    public string RobotId { get; set; }
    public IPAddress BroadcastAddress { get; set; } = IPAddress.Broadcast;
    /// <summary>
    /// Lazy singleton read through Instance; with the private constructor this is the only instance
    /// this class creates.
    /// </summary>
    private static readonly Lazy<ComponentManager> instance = new Lazy<ComponentManager>(() => new ComponentManager());
    private CancellationTokenSource _playCts;
    /// <summary>
    /// Milliseconds between writer flushes; checked only right after a frame is written, so an idle
    /// recording flushes nothing until the next frame or the stop.
    /// </summary>
    private const long FlushTimeout = 300;
    private const int BroadcastPort = 8289;
    /// <summary>
    /// The RPC listener and the loopback client in StartRpcService both use this port.
    /// </summary>
    private const int RpcPort = 8299;

    private Hprose.RPC.Service _rpcService;
    private Task _broadcastTask;

    private List<BaseComponent> _components = new List<BaseComponent>();
    /// <summary>
    /// Components disabled by PlayPort, keyed by id, so a later PlayPort can still find one after
    /// it is unregistered.
    /// </summary>
    private readonly Dictionary<string, BaseComponent> _playedComponents = new Dictionary<string, BaseComponent>();
    /// <summary>
    /// Maps each requested port to (source output port, recording input port); RecordPort fills it
    /// and RecordTaskAsync copies and then clears it.
    /// </summary>
    private readonly Dictionary<PortInfo, (BasePort, BasePort)> _recordPorts = new Dictionary<PortInfo, (BasePort, BasePort)>();
    /// <summary>
    /// Rebuilt by every PlayPort; playback looks ports up by the deserialized frame.PortInfo, so a
    /// frame is played only if PortInfo equality matches it to the info passed in.
    /// </summary>
    private readonly Dictionary<PortInfo, BasePort> _playPorts = new Dictionary<PortInfo, BasePort>();

    private CancellationTokenSource _recordCts = new CancellationTokenSource();
    private Task _recordTask;
    private Task _playTask;
    private UdpClient _broadcastClient = new UdpClient();
    /// <summary>
    /// Replaced by a new listener in StartRpcService before it is started.
    /// </summary>
    private TcpListener _tcpServer = new TcpListener(IPAddress.Any, RpcPort);

    private string _currentOpenFilePath;
    /// <summary>
    /// Opened by LoadRecord and shared with GetDataFrame, which moves its position; playback opens
    /// its own stream.
    /// </summary>
    private FileStream _fileStream;
    private BinaryReader _reader;

    /// <summary>
    /// One entry per record, in file order, each carrying the record's FileOffset.
    /// </summary>
    private List<SummeryFrame> _summeryFrames;

    /// <summary>
    /// Called on the playback task after each frame is written.
    /// </summary>
    private Action<SummeryFrame> _currentFrameChanged;

    private Client _client;
    private Prosumer _prosumer;

    /// <summary>
    /// Cleared only by the playback task that still owns _playCts, so an older cancelled task
    /// cannot clear it.
    /// </summary>
    private bool _isPlaying;

    private bool _isRpcServiceStarted;

    public void SetCurrentFrameChanged(Action<SummeryFrame> action)
    {
      _currentFrameChanged = action;
    }

    private ComponentManager()
    {
    }


    public void StartRpcService()
    {
      _broadcastClient.EnableBroadcast = true;
      _broadcastTask = Task.Run(async () =>
      {
        // RobotId must be set before this call; a null id faults the broadcast task before
        // anything is sent.
        var buff = System.Text.Encoding.ASCII.GetBytes(RobotId);
        do
        {
          try
          {
            await _broadcastClient.SendAsync(buff, buff.Length, new IPEndPoint(BroadcastAddress, BroadcastPort));
          }
          catch (Exception ex)
          {
            // Send errors are logged and the loop carries on.
            TestKit.Logger.Error(ex);
          }
          await Task.Delay(TimeSpan.FromSeconds(2));
        }
        while (_isRpcServiceStarted);
      });

      _tcpServer = new TcpListener(IPAddress.Any, RpcPort);
      _tcpServer.Start();

      // The Broker wrapper provides the push side used by _prosumer; each AddMethod binds the
      // named public method on this instance.
      _rpcService = new Broker(new Service()).Service;
      _rpcService.Bind(_tcpServer);
      _rpcService.AddMethod("RpcTest", this);
      _rpcService.AddMethod("LoadRecord", this);
      _rpcService.AddMethod("GetSummeryFrames", this);
      _rpcService.AddMethod("GetDataFrame", this);
      _rpcService.AddMethod("PlayPort", this);
      _rpcService.AddMethod("StopPlay", this);
      _rpcService.AddMethod("GetTypeTest", this);

      // Loopback client to this process's own RPC port; pushes to "SummeryFrames" and
      // "CurrentSummeryFrame" go through it.
      _client = new Client($"tcp4://127.0.0.1:{RpcPort}");
      _prosumer = new Prosumer(_client, "Service");
      TestKit.Logger.Trace("RpcService started");
      _isRpcServiceStarted = true;
    }

    public void StopRpcService()
    {
      _isRpcServiceStarted = false;
      _tcpServer.Stop();
    }

    public string RpcTest(string str)
    {
      return str;
    }

    public static ComponentManager Instance => instance.Value;

    public bool RegisterComponent(BaseComponent component)
    {
      // Ids must be unique among registered components; a duplicate is logged and rejected with
      // false.
      if (IsComponentIdDuplicate(component.Id))
      {
        TestKit.Logger.Error($"Component id {component.Id} is duplicate, Register to ComponentManager failed.");
        return false;
      }
      _components.Add(component);
      return true;
    }

    public void UnRegisterComponent(BaseComponent componentNeedRemove)
    {
      _components.Remove(componentNeedRemove);
    }

    public bool IsComponentIdDuplicate(string componentId)
    {
      foreach (var component in _components)
      {
        if (component.Id == componentId)
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Builds a fresh description of every registered component and its ports, each PortInfo taking
    /// its data type from the live port.
    /// </summary>
    public List<ComponentInfo> GetComponentsInfo()
    {
      var allComponentInfo = new List<ComponentInfo>();
      foreach (var component in _components)
      {
        var componentInfo = new ComponentInfo();
        componentInfo.Id = component.Id;
        componentInfo.ComponentType = component.GetType();
        foreach (var inputPort in component.InputPorts)
        {
          var portInfo = new PortInfo();
          portInfo.ComponentId = component.Id;
          portInfo.Name = inputPort.Name;
          portInfo.SetDataType(inputPort.GetDataType());
          componentInfo.InputPorts.Add(portInfo);
        }

        foreach (var outputPort in component.OutputPorts)
        {
          var portInfo = new PortInfo();
          portInfo.ComponentId = component.Id;
          portInfo.Name = outputPort.Name;
          portInfo.SetDataType(outputPort.GetDataType());
          componentInfo.OutputPorts.Add(portInfo);
        }
        allComponentInfo.Add(componentInfo);
      }
      return allComponentInfo;
    }

    /// <summary>
    /// An info whose ComponentId matches no component is skipped silently; a missing port name is
    /// logged. Adding an info that is already pending in _recordPorts throws.
    /// </summary>
    public void RecordPort(string fileName, params PortInfo[] infos)
    {
      foreach (var info in infos)
      {
        foreach (var component in _components)
        {
          if (component.Id == info.ComponentId)
          {
            var port = component.OutputPorts.FirstOrDefault(outputPort => outputPort.Name == info.Name);
            if (port == null)
            {
              TestKit.Logger.Error($"RecordPort=>Component {component.Id} has no port named {info.Name}");
              continue;
            }
            // For an output port of double this builds InputPort<Stamp<double>>, which is
            // connected as a listener on the source port.
            var type = typeof(Stamp<>).MakeGenericType(new Type[] { port.GetDataType() });
            dynamic newRecordPort = Activator.CreateInstance(typeof(InputPort<>).MakeGenericType(new Type[] { type }));
            BasePort.Connect(port, newRecordPort);
            _recordPorts.Add(info, (port, (BasePort)newRecordPort));
          }
        }
      }
      // When nothing matched, no task starts and any recording already running continues.
      if (_recordPorts.Count == 0)
      {
        return;
      }
      if (_recordCts != null)
      {
        // The previous recording task holds its own token, so cancelling here ends it while the
        // new one starts.
        _recordCts.Cancel();
      }
      _recordCts = new CancellationTokenSource();
      // RecordTaskAsync copies and clears _recordPorts before its first await, so the map is empty
      // again when this call returns.
      _recordTask = RecordTaskAsync(fileName);
    }

    public async Task StopRecord()
    {
      // Requires an earlier RecordPort that started a task; awaiting lets the file close and the
      // ports disconnect.
      _recordCts.Cancel();
      await _recordTask;
    }

    /// <summary>
    /// File layout: for each frame, an Int32 byte count followed by the serialized DataFrame; frame
    /// ids run from 0 upward.
    /// </summary>
    private async Task RecordTaskAsync(string filePath)
    {
      var recordCts = _recordCts;
      var recordPorts = new Dictionary<PortInfo, (BasePort, BasePort)>(_recordPorts);
      var waitToReadTasks = new Dictionary<Task, PortInfo>();
      _recordPorts.Clear();
      var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write);
      var writer = new BinaryWriter(fileStream);
      var lastTime = Time.GetRealTimeInMilliSeconds();
      long frameId = 0;
      do
      {
        try
        {
          waitToReadTasks.Clear();
          foreach (var port in recordPorts)
          {
            // Fresh wait tasks are made for every port on every pass, and WhenAny picks whichever
            // port has data first.
            var task = ((dynamic)port.Value.Item2).WaitToReadAsync(recordCts.Token);
            waitToReadTasks.Add(task, port.Key);
          }
          var readyTask = await Task.WhenAny(waitToReadTasks.Keys.ToArray());
          var portInfo = waitToReadTasks[readyTask];
          recordPorts.TryGetValue(portInfo, out var tuple);
          dynamic readPort = tuple.Item2;
          dynamic data = await readPort.ReadAsync(recordCts.Token);

          var writeFrame = new DataFrame();
          writeFrame.FrameId = frameId;
          writeFrame.PortInfo = portInfo;
          // The stored time is when the frame is written, not the time inside the stamp, and
          // playback paces by it.
          writeFrame.TimeStamp = Time.GetRealTimeInMilliSeconds();
          writeFrame.Data = data.Data;

          var writeBuff = BinrarySerializeObject(writeFrame);
          writer.Write(writeBuff.Length);
          writer.Write(writeBuff);

          // Example: last flush at 1000 ms, frame written at 1350 ms; 350 > 300, so it flushes and
          // lastTime becomes about 1350.
          if (Time.GetRealTimeInMilliSeconds() - lastTime > FlushTimeout)
          {
            writer.Flush();
            lastTime = Time.GetRealTimeInMilliSeconds();
          }
          frameId++;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
          TestKit.Logger.Error(ex);
        }
      }
      while (!recordCts.IsCancellationRequested);
      // Final flush and close happen only after cancellation; the recording ports are then
      // disconnected from their sources.
      writer.Flush();
      fileStream.Close();
      foreach (var port in recordPorts.Values)
      {
        BasePort.Disconnect(port.Item1, port.Item2);
      }
      var fileInfo = new FileInfo(filePath);

      TestKit.Logger.Trace($"Record to {filePath} writeframe:{frameId} length:{fileInfo.Length}");
    }

    private async Task PlayTaskAsync(string filePath, int startFrameId = 0, int endFrameId = -1, float speed = 1, bool repeat = false, int repeatInterval = 20)
    {
      // Cancels any earlier playback before the first await, so only one playback task keeps
      // writing.
      if (_playCts != null)
      {
        _playCts.Cancel();
      }
      _playCts = new CancellationTokenSource();
      var playCts = _playCts;

      _isPlaying = true;
      long offsetTime = 0;

      if (speed == 0)
      {
        TestKit.Logger.Error("play speed can not be 0");
        _isPlaying = false;
        return;
      }
      if (startFrameId < 0)
      {
        TestKit.Logger.Error($"startFrameId:{startFrameId} is invalid");
        _isPlaying = false;
        return;
      }
      if (endFrameId != -1 && endFrameId < startFrameId)
      {
        TestKit.Logger.Error($"endFrameId:{endFrameId} is invalid");
        _isPlaying = false;
        return;
      }

      // Requires LoadRecord first; the start id must be present in the index.
      var startFrame = _summeryFrames.FirstOrDefault(frame => frame.FrameId == startFrameId);
      if (startFrame == null)
      {
        TestKit.Logger.Error($"Can not find start frame id is {startFrameId}");
        _isPlaying = false;
        return;
      }
      var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
      var reader = new BinaryReader(fileStream);
      do
      {
        // Every pass, including repeats, seeks back to the start frame's offset and reads toward
        // the end of the file.
        fileStream.Seek(startFrame.FileOffset, SeekOrigin.Begin);
        while (fileStream.Position < fileStream.Length)
        {
          try
          {
            var offset = fileStream.Position;
            int dataSize = reader.ReadInt32();
            var buff = reader.ReadBytes(dataSize);
            var frame = buff.BinraryDeserializeObject<DataFrame>();
            frame.FileOffset = offset;

            _playPorts.TryGetValue(frame.PortInfo, out var playPort);
            if (playPort == null)
            {
              TestKit.Logger.Error($"Component {frame.PortInfo.ComponentId} has no port named {frame.PortInfo.Name}");
              // Frames of ports not being played are read and skipped without pacing.
              continue;
            }
            var now = Time.GetTimeInMilliSeconds();
            // Example: speed 2, start frame at 10000 ms scales to 5000; if now is 200, offsetTime
            // is -4800. A frame at 10600 scales to 5300, and at now 250 it waits 5300 - 4800 - 250
            // = 250 ms.
            var scaledTimeStamp = (long)(frame.TimeStamp / (double)speed);
            // offsetTime is anchored only when the start frame itself gets here, which needs its
            // port to be among those played.
            if (frame.FrameId == startFrameId)
            {
              offsetTime = now - scaledTimeStamp;
            }
            long realWaitTime = (scaledTimeStamp + offsetTime) - now;
            if (speed != 0 && realWaitTime > 0)
            {
              await Task.Delay((int)realWaitTime, playCts.Token);
            }
            // Wraps the raw Data in a stamp of the port's recorded data type before writing it to
            // the output port.
            await ((dynamic)playPort).WriteAsync(StampFactory.MakeByType(frame.Data, frame.PortInfo.GetDataType()), playCts.Token);

            var summeryFrame = frame.GetSummeryFrame();
            var currentFrame = summeryFrame.FrameId;
            if (_currentFrameChanged != null)
            {
              _currentFrameChanged(summeryFrame);
            }

            if (_isRpcServiceStarted)
            {
              _prosumer.Push(summeryFrame, "CurrentSummeryFrame");
            }


            if (speed == 0)
            {
              break;
            }
            // endFrameId is inclusive: with start 0 and end 5, the pass stops after the played
            // frame with id 5.
            if (endFrameId != -1 && currentFrame >= endFrameId)
            {
              break;
            }
          }
          catch (OperationCanceledException)
          {
            // Cancellation during a delay or write ends the pass, and the following delay then
            // ends the outer loop.
            break;
          }
          catch (Exception ex)
          {
            // Other errors are logged and reading resumes from the current stream position.
            TestKit.Logger.Error(ex);
          }
        }
        try
        {
          // Waits repeatInterval ms after every pass, also after the last one when repeat is
          // false.
          await Task.Delay(repeatInterval, playCts.Token);
        }
        catch (OperationCanceledException)
        {
          break;
        }
      }
      while (repeat && !playCts.IsCancellationRequested);
      fileStream.Close();
      if (playCts == _playCts)
      {
        _isPlaying = false;
      }
    }

    /// <summary>
    /// Matches each info against registered components and against previously played ones whose ids
    /// are no longer registered, so none is matched twice; a duplicate info throws.
    /// </summary>
    public void PlayPort(int startFrameId, int endFrameId, float speed, bool repeat, int repeatInterval, params PortInfo[] infos)
    {
      _playPorts.Clear();
      List<BaseComponent> componentsWhichPortsPlaying = new List<BaseComponent>();
      foreach (var info in infos)
      {
        foreach (var component in _components.Concat(_playedComponents.Values.Where(played => !IsComponentIdDuplicate(played.Id))))
        {
          if (component.Id == info.ComponentId)
          {
            var port = component.OutputPorts.FirstOrDefault(outputPort => outputPort.Name == info.Name);
            if (port == null)
            {
              TestKit.Logger.Error($"Component {component.Id} has no port named {info.Name}");
              continue;
            }
            componentsWhichPortsPlaying.Add(component);
            _playPorts.Add(info, port);
          }
        }
      }
      // Matched components are disabled and remembered; nothing in this class sets Enable back to
      // true.
      componentsWhichPortsPlaying.ForEach(component => { component.Enable = false; _playedComponents[component.Id] = component; });
      // Uses the path from the last successful LoadRecord; the task is stored but never awaited
      // here.
      _playTask = PlayTaskAsync(_currentOpenFilePath, startFrameId, endFrameId, speed, repeat, repeatInterval);
    }

    public bool IsPlaying() => _isPlaying;

    public void StopPlay()
    {
      // Requires an earlier playback; _playCts is null until the first PlayTaskAsync.
      _playCts.Cancel();
    }

    public Type GetTypeTest()
    {
      return typeof(double);
    }

    /// <summary>
    /// Scans the whole file into a new index. On a parse error it closes the stream and returns
    /// false, leaving a partial index and the previously loaded path.
    /// </summary>
    public bool LoadRecord(string filePath)
    {
      try
      {
        ResetReadStream(filePath);
      }
      catch (Exception ex)
      {
        TestKit.Logger.Error(ex);
        return false;
      }
      while (_fileStream.Position < _fileStream.Length)
      {
        try
        {
          var offset = _fileStream.Position;
          int dataSize = _reader.ReadInt32();
          var buff = _reader.ReadBytes(dataSize);
          var frame = buff.BinraryDeserializeObject<DataFrame>();
          frame.FileOffset = offset;
          _summeryFrames.Add(frame.GetSummeryFrame());
        }
        catch (Exception ex)
        {
          TestKit.Logger.Error(ex);
          _fileStream.Close();
          return false;
        }
      }

      if (_isRpcServiceStarted)
      {
        // The index is pushed as serialized bytes, not as a list.
        var buff = BinrarySerializeObject(_summeryFrames);
        _prosumer.Push(buff, "SummeryFrames");
      }
      _currentOpenFilePath = filePath;
      return true;
    }

    public List<SummeryFrame> GetSummeryFrames() => _summeryFrames;

    private void ResetReadStream(string filePath, long offset = 0)
    {
      // The old list is emptied before replacement, so callers still holding it from
      // GetSummeryFrames see it empty.
      if (_summeryFrames != null)
      {
        _summeryFrames.Clear();
      }
      _summeryFrames = new List<SummeryFrame>();

      if (_fileStream != null)
      {
        _fileStream.Close();
      }
      _fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
      _reader = new BinaryReader(_fileStream);
      _fileStream.Seek(offset, SeekOrigin.Begin);
    }

    /// <summary>
    /// Reads a single record at the summary frame's offset through the shared stream; returns null
    /// on any read error, including after a failed LoadRecord has closed the stream.
    /// </summary>
    public DataFrame GetDataFrame(SummeryFrame summeryFrame)
    {
      try
      {
        _fileStream.Seek(summeryFrame.FileOffset, SeekOrigin.Begin);
        int dataSize = _reader.ReadInt32();
        var buff = _reader.ReadBytes(dataSize);
        var frame = buff.BinraryDeserializeObject<DataFrame>();
        frame.FileOffset = summeryFrame.FileOffset;
        return frame;
      }
      catch (Exception ex)
      {
        TestKit.Logger.Error(ex);
        return null;
      }
    }
  }
}
