/*
 * Frame header without the payload, used to list recorded frames and to request the full
 * DataFrame; ToString prints all four fields on one line.
 */
using System;

namespace Norvilin.Robobase.Component
{
    [Serializable]
    public class SummeryFrame
    {
        //数据帧ID
        public long FrameId;

        //时间戳
        public long TimeStamp;

        //数据来源信息
        public PortInfo PortInfo;

        //文件偏移量
        public long FileOffset;

        public override string ToString()
        {
            return
                $"FrameId:{FrameId} TimeStamp:{TimeStamp} PortInfo:{PortInfo} FileOffset:{FileOffset}";
        }
    }
}
