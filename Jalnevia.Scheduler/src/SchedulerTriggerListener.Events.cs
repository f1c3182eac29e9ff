/*
 * Quartz trigger listener for the scheduler. VetoJobExecution refuses to start a task whose
 * TaskRunInfo is still Running, reading that status under the same lock the job listener uses to
 * set it, so runs of one task never overlap. Misfires and completed triggers are only logged, with
 * the trigger's next fire times.
 */
using Quartz;

namespace Jalnevia.Scheduler
{
    internal partial class SchedulerTriggerListener : ITriggerListener
    {
        #region 实现 ITriggerListener

        /// <summary>
        /// 在Trigger触发后，Job将要被执行时由Scheduler调用这个方法。
        /// </summary>
        public void TriggerFired(Trigger trigger, JobExecutionContext context)
        {
        }

        /// <summary>
        /// 在Trigger触发后，Job将要被执行时由Scheduler调用这个方法，
        /// 在TriggerFired方法之后执行。如果这个方法返回false，那么任务就可以得到执行，
        /// 另一方面，如果这个方法返回真值，就表示这个任务的执行将被否决。
        /// 举个例子，如果一个JOB同步实现中，这个方法检查看任务是否已经在执行（可能由于有并行的 Trigger 被触发）。                 
        /// </summary>
        /// <returns>如果JOB的执行应该被拒绝则返回 true，其它值则返回 false </returns>
        public bool VetoJobExecution(Trigger trigger, JobExecutionContext context)
        {
            // The job name is the task name, so this is the same TaskRunInfo that the job listener
            // updates.
            var taskRunInfo = schedulerContext.Tasks[context.JobDetail.Name];

            var isJobRunning = false;

            // The status is only read under the lock; the decision is made after the lock is
            // released.
            lock (taskRunInfo)
            {
                if (taskRunInfo.Status == TaskRunStatus.Running)
                {
                    isJobRunning = true;
                }
            }

            // Only a veto is logged; trigger.Name is the GUID given in InitializeTask, not the
            // task name.
            if (isJobRunning)
            {
                schedulerContext.SchedulerService.Logger.Message.WriteTimeLine(
                    "Veto scheduler job.job:{0},isRunning:{1}", trigger.Name, isJobRunning);
            }

            return isJobRunning;
        }

        public void TriggerMisfired(Trigger trigger)
        {
            // Logs the trigger's next fire time after now and its own next fire time, both as
            // Quartz returns them.
            schedulerContext.SchedulerService.Logger.Message.WriteTimeLine(
                "[Misfire]name:{0},nextFinalFireTime:{1},nextFireTime:{2}",
                trigger.Name,
                trigger.GetFireTimeAfter(System.DateTime.UtcNow),
                trigger.GetNextFireTimeUtc());
        }

        public void TriggerComplete(Trigger trigger, JobExecutionContext context,
            SchedulerInstruction triggerInstructionCode)
        {
            // Same log format as for misfires, written after every trigger completion.
            schedulerContext.SchedulerService.Logger.Message.WriteTimeLine(
                "[TriggerComplete]name:{0},nextFinalFireTime:{1},nextFireTime:{2}",
                trigger.Name,
                trigger.GetFireTimeAfter(System.DateTime.UtcNow),
                trigger.GetNextFireTimeUtc());
        }

        #endregion
    }
}
