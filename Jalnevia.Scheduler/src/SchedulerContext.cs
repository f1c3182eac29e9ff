/*
 * Holds the state that the scheduler's listeners share: the task run records keyed by task name,
 * the scheduler service and the service log.
 */
using System.Collections.Generic;
using Jalnevia.Service;
using Quartz;

namespace Jalnevia.Scheduler
{
    partial class SchedulerContext
    {
        public int ProcessId
        { get; private set; }

        /// <summary>
        /// 获取服务日志记录
        /// </summary>
        public LogManager ServiceLogger
        { get; private set; }

        /// <summary>
        /// 获取调度服务引用
        /// </summary>
        public SchedulerService SchedulerService
        { get; private set; }

        /// <summary>
        /// 获取任务数量
        /// </summary>
        public int TaskCount
        {
            get
            {
                return Tasks.Count;
            }
        }

        /// <summary>
        /// 获取任务字典
        /// </summary>
        public Dictionary<string, TaskRunInfo> Tasks
        { get; private set; }

        /// <summary>
        /// Each listener receives this same context, so all of them read and update one Tasks
        /// dictionary.
        /// </summary>
        internal IJobListener CreateJobListener()
        {
            return new SchedulerJobListener(this);
        }

        internal SchedulerTriggerListener CreateTriggerListener()
        {
            return new SchedulerTriggerListener(this);
        }

        /// <summary>
        /// TryGetValue leaves val null for an unknown name, so callers get null instead of the
        /// KeyNotFoundException that indexing Tasks would throw.
        /// </summary>
        public TaskRunInfo GetTask(string name)
        {
            TaskRunInfo val;
            this.Tasks.TryGetValue(name, out val);
            return val;
        }
    }
}
