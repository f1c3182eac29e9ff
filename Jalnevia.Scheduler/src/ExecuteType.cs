using System.ComponentModel;
using Jalnevia.Common.Messages;
using Quartz;

namespace Jalnevia.Scheduler
{
    /// <summary>
    /// 任务的运行后结果
    /// </summary>
    public enum ExecuteResult
    {
        /// <summary>
        /// 未执行
        /// </summary>
        [Description("未执行")]
        None =0,
        
        /// <summary>
        /// 成功
        /// </summary>
        [Description("执行成功")]
        Success =1,
        
        /// <summary>
        /// 失败
        /// </summary>
        [Description("执行失败")]
        Failed =2,
    }

    /// <summary>
    /// 任务执行方式
    /// </summary>
    public enum ExecuteType
    {
        /// <summary>
        /// 定时执行
        /// </summary>
        Auto = 0,
        /// <summary>
        /// 手动执行
        /// </summary>
        Manual = 1,
        /// <summary>
        /// 触发器
        /// </summary>
        Trigger = 2,
        /// <summary>
        /// 消息
        /// </summary>
        Message = 3
    }
}
