namespace Jalnevia.Scheduler
{
    #region 触发器类型

    /// <summary>
    /// 触发器类型
    /// </summary>
    public enum TriggerType
    {
        /// <summary>
        /// Cron表达式
        /// </summary>
        Cron = 1,

        /// <summary>
        /// 时间间隔
        /// </summary>
        Interval = 2
    }

    #endregion

    #region 错过触发时策略

    /// <summary>
    /// 错过触发时策略(Trigger处理过期任务的策略)
    /// </summary>
    public enum MisfireInstruction
    {
        /// <summary>
        /// 智能策略
        /// </summary>
        SMART_POLICY = 0,
        /// <summary>
        /// 当前触发点执行一次
        /// </summary>
        FIRE_ONCE_NOW = 1,
        /// <summary>
        /// 不执行错过的触发点
        /// </summary>
        DO_NOTHING = 2
    }

    #endregion
}
