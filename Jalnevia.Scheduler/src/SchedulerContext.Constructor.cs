/*
 * Builds the scheduler context for one service process: it keeps the process id, the owning
 * service and that service's logger, reads the MessageQueueName setting into a list of queue
 * names, and starts with an empty queue dictionary and an empty task table.
 */
using System.Collections.Generic;
using Jalnevia.Common.Messages;
using Quartz;

namespace Jalnevia.Scheduler
{
    internal partial class SchedulerContext
    {
        #region 

        public List<string> MessageQueueNames { get; private set; }
        public Dictionary<string, MessageQueue> MessageQueues { get; private set; }

        #endregion

        /// <summary>
        /// Reads schedulerService.SchedulerSetting and schedulerService.ServiceContext, so both
        /// must already be set, as Initialize does before it creates the context.
        /// </summary>
        public SchedulerContext(int processId, SchedulerService schedulerService)
        {
            ProcessId = processId;

            //消息队列
            var messageQueueNames = MessageQueue.SplitMessageQueueNames(
                schedulerService.SchedulerSetting.GetSetting("MessageQueueName"));

            SchedulerService = schedulerService;
            ServiceLogger = schedulerService.ServiceContext.Logger;
            MessageQueueNames = new List<string>(messageQueueNames);
            MessageQueues = new Dictionary<string, MessageQueue>(messageQueueNames.Length);

            //任务信息
            Tasks = new Dictionary<string, TaskRunInfo>();
        }
    }
}
