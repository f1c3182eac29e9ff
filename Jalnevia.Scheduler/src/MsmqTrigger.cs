/*
 * Listens on the MSMQ queues named in the semicolon-separated "TriggerQueuePaths" setting and
 * turns each received message into an immediate Quartz trigger. Each queue has one pending
 * asynchronous receive. The completion handler re-arms that receive before it processes the
 * message, and it waits while the service is paused. It then reads the binary-formatted
 * dictionary, takes "name" as the job and passes the other entries with ExecuteType.Message.
 * Dispose disposes the queues and clears the array, which also ends the re-arm loop.
 */
using System;
using System.Collections.Generic;
using System.Messaging;
using Quartz;

namespace Jalnevia.Scheduler
{
    /// <summary>
    /// 通过MSMQ触发任务
    /// </summary>
    class MsmqTrigger:IDisposable
    {
        public MsmqTrigger(SchedulerService schedulerService)
        {
            this.schedulerService = schedulerService;
            string pathString = ConfigHelper.GetSetting("TriggerQueuePaths",string.Empty);
            // An empty or missing setting leaves messageQueues null, so the handler's re-arm loop
            // and Dispose have nothing to do.
            if(string.Empty.Equals(pathString)) return;
            // Each segment becomes one queue. For example, two paths give two queues, each with
            // its own pending receive.
            string[] paths = pathString.Split(';');
            int len = paths.Length;
            if (len == 0) return;
            messageQueues = new MessageQueue[len];
            for(int i=0;i<len;i++)
            {
                messageQueues[i] = new MessageQueue(paths[i]);
                // The queue itself is passed as the async state, so the shared handler can tell
                // which queue completed.
                messageQueues[i].BeginReceive(MessageQueue.InfiniteTimeout,messageQueues[i],MessageReceiveCompleted);
            }

        }

        MessageQueue[] messageQueues;

        SchedulerService schedulerService;

        void MessageReceiveCompleted(IAsyncResult asyncResult)
        {
            MessageQueue queue = asyncResult.AsyncState as MessageQueue;
            Message message = null;
            Dictionary<string, string> jobparameters = null;
            try
            {
                // EndReceive failures are logged, and message stays null so nothing gets
                // triggered.
                message = queue.EndReceive(asyncResult);
            }
            catch (Exception ex)
            {                
                schedulerService.Logger.Exception(ex);
            }
            finally
            {
                // Re-arming happens in finally, before the message is processed, so an error in
                // processing does not stop listening. The loop ends once Dispose sets
                // messageQueues to null.
                while (messageQueues != null)
                {
                    // While everything is paused, no new receive is posted. The pause flag is
                    // checked every 10 seconds, and messages stay in the queue until the service
                    // resumes.
                    if(schedulerService.IsPauseAll)
                    {
                        System.Threading.Thread.Sleep(10000);
                        continue;
                    }
                    try
                    {
                        queue.BeginReceive(MessageQueue.InfiniteTimeout, queue, MessageReceiveCompleted);
                        break;
                    }
                    catch(Exception ex)
                    {
                        schedulerService.Logger.Exception(ex);
                        // A failed BeginReceive is logged and retried every 2 seconds.
                        System.Threading.Thread.Sleep(2000);
                    }
                }
            }
            if (message != null)
            {
                try
                {
                    // This formatter must match the BinaryMessageFormatter used by
                    // Client.TriggerByQueue. A body of another type fails the cast below and is
                    // only logged.
                    message.Formatter = new BinaryMessageFormatter();
                    jobparameters = (Dictionary<string, string>)message.Body;
                }
                catch (Exception ex)
                {
                    schedulerService.Logger.Exception(ex);
                }
            }
            string name;
            // A message without a non-empty "name" is dropped without triggering anything.
            if (jobparameters != null && jobparameters.TryGetValue("name", out name) && !string.IsNullOrEmpty(name))
            {
                JobDataMap map = new JobDataMap();
                map.Add("ExecuteType", ExecuteType.Message);
                // "name" is removed so it is not passed as a parameter. The remaining entries
                // become job data, which Job.Execute turns into child-process arguments.
                jobparameters.Remove("name");
                foreach (KeyValuePair<string, string> item in jobparameters)
                {
                    map.Add(item.Key, item.Value);
                }
                // Jobs are looked up in Job.JobDefaultGroup, the same group that the HTTP trigger
                // uses.
                schedulerService.Scheduler.TriggerJob(name, Job.JobDefaultGroup, map);
            }
            
        }

        public void Dispose()
        {
            if (messageQueues != null)
            {
                for (int i=0;i<messageQueues.Length ;i++)
                {
                    try
                    {
                        // Errors while disposing one queue are ignored so that the remaining
                        // queues are still disposed.
                        messageQueues[i].Dispose();
                    }
                    catch { }
                }
                messageQueues = null;
            }
        }
    }
}
