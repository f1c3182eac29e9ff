using System.Collections.Generic;
using Jalnevia.Common.Messages;
using Quartz;

namespace Jalnevia.Scheduler
{
    internal class SchedulerContext
    {
        #region 

        public List<string> MessageQueueNames { get; private set; }
        public Dictionary<string, MessageQueue> MessageQueues { get; private set; }
        public int ProcessId { get; private set; }
        public SchedulerService SchedulerService { get; set; }
        public Dictionary<string, TaskRunInfo> Tasks { get; private set; }

        #endregion

        public SchedulerContext(int processId, SchedulerService schedulerService)
        {
            ProcessId = processId;

            //消息队列
            var messageQueueNames = MessageQueue.SplitMessageQueueNames(
                schedulerService.SchedulerSetting.GetSetting("MessageQueueName"));

            SchedulerService = schedulerService;
            MessageQueueNames = new List<string>(messageQueueNames);
            // The dictionary is only pre-sized here; the queues are not created at this point.
            MessageQueues = new Dictionary<string, MessageQueue>(messageQueueNames.Length);

            //任务信息
            Tasks = new Dictionary<string, TaskRunInfo>();
        }

        public IJobListener CreateJobListener()
        {
            return new SchedulerJobListener(this);
        }

        public ITriggerListener CreateTriggerListener()
        {
            return new SchedulerTriggerListener(this);
        }
    }
}
