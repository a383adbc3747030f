using System.Collections.ObjectModel;

namespace Norvilin.Robobase
{
    public interface IComponent : IProperty
    {
        /// <summary>
        /// 组件ID，不可重复，用于识别不同的组件个体
        /// </summary>
        string Id { get; set; }

        /// <summary>
        /// 序列化时备份组件ID
        /// </summary>
        string SerializeId { get; set; }

        /// <summary>
        /// 使能,可动态修改
        /// </summary>
        bool Enable { get; set; }

        ReadOnlyCollection<BasePort> InputPorts { get; }
        ReadOnlyCollection<BasePort> OutputPorts { get; }

        /// <summary>
        /// 根据ID读取输入端口
        /// </summary>
        BasePort GetInputPort(string Id);

        /// <summary>
        /// 根据ID读取输出端口
        /// </summary>
        BasePort GetOutputPort(string Id);

        /// <summary>
        /// 根据ID读取端口
        /// </summary>
        BasePort GetPort(string Id);

        /// <summary>
        /// 暂停
        /// </summary>
        void Pause(); //暂停

        /// <summary>
        /// 恢复
        /// </summary>
        void Resume(); //恢复


        void SetLogger(IComponentLogger logger);

        bool Simulation { get; set; }
        
        bool Debug { get; set; }

        bool IsRequireSimulator { get; set; }
        
        bool IsRequireHardware { get; set; }
        
        void DisconnectAllPorts();
    }
}
