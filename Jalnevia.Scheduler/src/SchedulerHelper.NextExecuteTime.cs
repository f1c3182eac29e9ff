/*
 * Works out when a task will next run: the earliest next fire time over all of its Quartz
 * triggers, or null when none of them fires again.
 */
using System;

namespace Jalnevia.Scheduler
{
    /// <summary>
    /// 调度框架内静态函数集合
    /// </summary>
    partial class SchedulerHelper
    {
        /// <summary>
        /// 获取最近一次需要触发的时刻
        /// </summary>
        /// <param name="taskRunInfo"></param>
        /// <param name="baseTime"></param>
        /// <returns></returns>
        internal static DateTime? GetNextExecuteTime(TaskRunInfo taskRunInfo, DateTime baseTime)
        {
            // DateTime.MaxValue means nothing found yet; if the task has no triggers, or none
            // fires after baseTime, it stays unchanged and null is returned.
            DateTime minTime = DateTime.MaxValue;

            DateTime? fireTime;
            foreach (var trigger in taskRunInfo.Triggers)
            {
                fireTime = trigger.GetFireTimeAfter(baseTime);

                if (!fireTime.HasValue)
                {
                    continue;
                }

                if (fireTime < minTime)
                {
                    minTime = fireTime.Value;
                }
            }

            // The earliest time is converted with ToLocalTime; for example, triggers next firing
            // at 08:00 and 09:00 UTC give 08:00 UTC in local time.
            return (minTime != DateTime.MaxValue) ? minTime.ToLocalTime() : (DateTime?) null;
        }
    }
}
