using Quartz;

namespace Jalnevia.Scheduler
{
    class SchedulerTriggerListener : ITriggerListener
    {
        private SchedulerContext schedulerContext;

        public string Name
        {
            get { return "Global"; }
        }

        public SchedulerTriggerListener(SchedulerContext schedulerContext)
        {
            this.schedulerContext = schedulerContext;
        }


        public void TriggerComplete(Trigger trigger, JobExecutionContext context, SchedulerInstruction triggerInstructionCode)
        {
            
        }

        public void TriggerFired(Trigger trigger, JobExecutionContext context)
        {
            
        }

        public void TriggerMisfired(Trigger trigger)
        {
            schedulerContext.ServiceLogger.Warning.WriteTimeLine("任务[{0}]未被触发，跳过一次执行。", trigger.JobName);
        }

        public bool VetoJobExecution(Trigger trigger, JobExecutionContext context)
        {
            TaskRunInfo taskRunInfo = schedulerContext.Tasks[context.JobDetail.Name];
            bool ret = taskRunInfo.Status == TaskRunStatus.Running;
            if (ret)
            {
                schedulerContext.ServiceLogger.Warning.WriteTimeLine("任务[{0}]因上次执行还未完成，跳过此次执行。", taskRunInfo.Name);
            }
            return ret;
        }
    }
}
