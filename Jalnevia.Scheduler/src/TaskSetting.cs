using System;
using System.Collections.Generic;

namespace Jalnevia.Scheduler
{
    /// <summary>
    /// 任务信息
    /// </summary>
    internal class TaskInfo
    {
        public TaskInfo()
        {
            Triggers = new List<TriggerInfo>();
            // Parameters has a public setter, so it may be replaced after construction and is not
            // guaranteed to be this empty dictionary.
            Parameters = new Dictionary<string, string>();
        }

        /// <summary>
        /// 所属组
        /// </summary>
        public TaskGroupInfo Group { get; set; }

        /// <summary>
        /// 任务名
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 信息
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// 实现类型
        /// </summary>
        public Type Type { get; set; }

        /// <summary>
        /// 传入变量
        /// </summary>
        public Dictionary<string, string> Parameters { get; set; }

        /// <summary>
        /// 触发器
        /// </summary>
        public List<TriggerInfo> Triggers { get; private set; }
    }

    /// <summary>
    /// 触发器信息
    /// </summary>
    internal partial class TriggerInfo
    {
        /// <summary>
        /// 错过触发时策略
        /// </summary>
        public MisfireInstruction MisfireInstruction { get; set; }

        /// <summary>
        /// 开始
        /// </summary>
        public DateTime Start { get; set; }

        /// <summary>
        /// 结束
        /// </summary>
        public DateTime End { get; set; }

        /// <summary>
        /// 类型
        /// </summary>
        public TriggerType Type { get; set; }

        /// <summary>
        /// 值
        /// </summary>
        public string Value { get; set; }
    }
}
