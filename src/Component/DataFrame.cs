/*
 * Holds one recorded item (frame id, timestamp, source port, payload and file offset) and can
 * reduce itself to a SummeryFrame that leaves the payload out.
 */
using System;

namespace Norvilin.Robobase.Component
{
    [Serializable]
    public class DataFrame
    {
        //数据帧ID
        public long FrameId;

        //时间戳
        public long TimeStamp;

        //数据来源信息
        public PortInfo PortInfo;

        //数据
        public object Data;

        //文件偏移量
        //一般情况下此属性无需进行设置，在存储时由存储部分负责编辑
        public long FileOffset;

        public SummeryFrame GetSummeryFrame()
        {
            var summeryFrame = new SummeryFrame()
            {
                FrameId = FrameId,
                TimeStamp = TimeStamp,
                PortInfo = (PortInfo) PortInfo.Clone(),
                FileOffset = FileOffset
            };
            return summeryFrame;
        }
    }
}
