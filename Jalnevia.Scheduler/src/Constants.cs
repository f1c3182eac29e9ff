using System.ComponentModel;
using Jalnevia.Common.Messages;
using Quartz;

namespace Jalnevia.Scheduler
{
    /// <summary>
    /// 任务运行状态
    /// </summary>
    internal enum TaskRunStatus
    {
        /// <summary>
        /// 已停止
        /// </summary>
        [Description("已停止")]
        Stopped = 0,

        /// <summary>
        /// 等待执行
        /// </summary>
        [Description("等待执行")]
        Waiting = 1,

        /// <summary>
        /// 正在执行
        /// </summary>
        [Description("正在执行")]
        Running = 2,
    }

    /// <summary>
    /// 任务筛选
    /// </summary>
    internal enum TaskFilterType
    {
        /// <summary>
        /// 全部
        /// </summary>
        [Description("全部")]
        All = 0,
        /// <summary>
        /// 已过期
        /// </summary>
        [Description("已过期")]
        Overdue = 1,
        /// <summary>
        /// 等待执行
        /// </summary>
        [Description("等待执行")]
        Waiting =2,
        /// <summary>
        /// 正在执行
        /// </summary>
        [Description("正在执行")]
        Running = 3,
        /// <summary>
        /// 执行成功
        /// </summary>
        [Description("执行成功")]
        ExecuteSuccess = 4,
        /// <summary>
        /// 执行失败
        /// </summary>
        [Description("执行失败")]
        ExecuteFailed = 5,
    }
}
