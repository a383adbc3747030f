namespace Norvilin.Robobase
{
    /// <summary>
    /// 组件状态
    /// </summary>
    public enum ComponentStatus
    {
        ///关闭
        Disable = 0,

        ///暂停
        Pause = 1,

        ///准备执行
        ReadyExecute = 2,

        ///执行开始
        ExecuteBegin = 3,

        ///执行结束
        ExecuteEnd = 4
    }

    public enum ConstraintType
    {
        Component,
        InputPort,
        OutputPort
    }
}
