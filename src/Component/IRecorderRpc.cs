/*
 * Declares the recorder's remote calls: load a record file, list frame summaries, fetch the full
 * frame behind a summary, and start or stop playback of chosen ports.
 */
using System.Collections.Generic;

namespace Norvilin.Robobase.Component
{
    public interface IRecorderRpc
    {
        string RpcTest(string str);

        bool LoadRecord(string filePath);

        List<SummeryFrame> GetSummeryFrames();
        DataFrame GetDataFrame(SummeryFrame summeryFrame);

        void PlayPort(int startFrameId, int endFrameId, float speed,bool repeat,int repeatInterval,params PortInfo[] infos);

    void StopPlay();

        System.Type GetTypeTest();
        
    }
}
