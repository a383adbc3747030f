/*
 * Publishes each stamped value from the input port as UDP broadcasts so a viewer can render it. On
 * enable it reads the required "Info" property and the optional "Split" flag, stamps the payload
 * type into the info, and broadcasts the serialized info to InfoPort once a second. Data goes to
 * the info's DataPort instead. Each ExecuteAsync call sends one item, either as a single datagram
 * or as the pieces from ObjectSpliter. OnDisable stops the timer and closes both sockets.
 */
using Norvilin.Robobase; using Norvilin.Robobase.Protocol; using System; using System.Net; using System.Net.Sockets; using System.Threading; using System.Threading.Tasks;
namespace Norvilin.Robobase.Tools.DataRender { [Serializable] public class DataRender<T>:BaseComponent {
    /// <summary>
    /// _infoSerialized is built once in OnEnable, so later edits to the info are not broadcast
    /// until the component is enabled again.
    /// </summary>
    [NonSerialized] private UdpClient _broadcastClient; [NonSerialized] private Timer _broadcastTimer; [NonSerialized] private UdpClient _dataClient; private DataRenderInfo _dataRenderInfo; private byte[] _infoSerialized;
    public InputPort<Stamp<T>> Input=new InputPort<Stamp<T>>(); private bool splitObject;
    public DataRender() { }
    public DataRender(IComponentLogger logger):base(logger)
    { RegisterInputPort<T>(Input); Constraints.Add(new Constraint { Type=ConstraintType.Component,PropertyName="Info",PropertyType=typeof(DataRenderInfo),Required=true }); Constraints.Add(new Constraint { Type=ConstraintType.Component,PropertyName="Split",PropertyType=typeof(bool),Required=false }); InfoPort=DataRenderConfig.InfoPort; }
    public int InfoPort { get; set; }
    protected override void OnEnable()
    { _dataRenderInfo=(DataRenderInfo)GetProperty("Info"); var splitObj=GetProperty("Split"); if(splitObj!=null) splitObject=(bool)splitObj; _dataRenderInfo.DataType=typeof(Stamp<T>); _infoSerialized=Serializer.BinrarySerializeObject(_dataRenderInfo); _broadcastClient=new UdpClient(0); _dataClient=new UdpClient(0); _broadcastTimer=new Timer(BroadcastInfo,null,0,1000); }
    protected override void OnDisable()
    { _broadcastTimer.Change(Timeout.Infinite,Timeout.Infinite); lock(_broadcastClient) _broadcastClient.Close(); _dataClient.Close(); }
    private void BroadcastInfo(object obj) { try { lock(_broadcastClient) _broadcastClient.SendAsync(_infoSerialized,_infoSerialized.Length,new IPEndPoint(DataRenderConfig.BroadcastAddress,InfoPort)); } catch(ObjectDisposedException) { } }
    public override async Task ExecuteAsync(CancellationToken token)
    { var stamped = await Input.ReadAsync(token); if(!splitObject){ var data=Serializer.BinrarySerializeObject(stamped); await _dataClient.SendAsync(data,data.Length,new IPEndPoint(DataRenderConfig.BroadcastAddress,_dataRenderInfo.DataPort)); return;} var packets=ObjectSpliter.Split(stamped); foreach(var p in packets){ var d=Serializer.BinrarySerializeObject(p); await _dataClient.SendAsync(d,d.Length,new IPEndPoint(DataRenderConfig.BroadcastAddress,_dataRenderInfo.DataPort)); } }
    /// <summary>
    /// Each call takes a fresh DataPort by atomically incrementing NextDataPort. It feeds a newly
    /// stamped copy of data every interval until the token is cancelled, then disables the
    /// component.
    /// </summary>
    private static async Task Make<T>(T data,string name,CancellationToken token,TimeSpan interval){ var dataRender=new DataRender<T>(TestKit.Logger); var dataRenderInfo=new DataRenderInfo("VisualTest"); dataRenderInfo.DataPort=Interlocked.Increment(ref DataRenderConfig.NextDataPort); dataRenderInfo.Name=name; dataRenderInfo.Increment=false; dataRender.SetProperty("Info",dataRenderInfo); dataRender.Enable=true; while(!token.IsCancellationRequested){ await dataRender.Input.TestWriteAsync(StampFactory.Make(data),token); await Task.Delay(interval);} dataRender.Enable=false; }
} }
