/*
 * Hosts a Quartz scheduler as a service. Initialize loads the configuration, builds a thread pool
 * and an in-memory scheduler, creates the shared SchedulerContext and its global job and trigger
 * listeners, then registers one durable job and its triggers for each configured task. Start must
 * come after Initialize; it starts the scheduler and creates the message-queue trigger, which Stop
 * then disposes. Pause and Resume act on a trigger group named after the task, and each change is
 * pushed out through SchedulerServer. Dispose kills running jobs and shuts the scheduler down.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using Jalnevia.Service;
using Quartz;
using Quartz.Impl;
using Quartz.Simpl;
using Quartz.Spi;
using Jalnevia.Common.Messages;
using System.Collections.Specialized;
using System.Net;

namespace Jalnevia.Scheduler
{
    /// <summary>
    /// 调度服务
    /// </summary>
    public class SchedulerService : IService, IDisposable
    {
        /// <summary>
        /// Loaded once for the type; Status fills the two placeholders in this template on every
        /// request.
        /// </summary>
        private static readonly string statusTemplate = ResourceHelper.GetText("Jalnevia.Scheduler.status.html");

        private int processId;
        private IJobListener jobListener;
        private ITriggerListener triggerListener;

        /// <summary>
        /// Created in Start and disposed in Stop, so Stop expects Start to have run.
        /// </summary>
        private MsmqTrigger msmqTrigger;

        /// <summary>
        /// 调度器由框架初始化后使用本类属性获取
        /// </summary>
        internal IScheduler Scheduler { get; private set; }

        /// <summary>
        /// 服务上下文
        /// </summary>
        internal ServiceContext ServiceContext { get; private set; }

        /// <summary>
        /// 调度上下文
        /// </summary>
        internal SchedulerContext SchedulerContext { get; private set; }

        /// <summary>
        /// 调度服务的服务通讯类
        /// </summary>
        internal SchedulerServer SchedulerServer { get; private set; }

        /// <summary>
        /// 调度框架的设置类
        /// </summary>
        internal SchedulerSetting SchedulerSetting { get; private set; }

        /// <summary>
        /// 日志类，所有除错误外其他的日志都必须通过改类输出
        /// </summary>
        public LogManager Logger { get; private set; }

        /// <summary>
        /// 判断调度服务是否暂停了全部任务
        /// </summary>
        public bool IsPauseAll { get; set; }

        #region 实现接口 IService

        /// <summary>
        /// 初始化
        /// </summary>
        public void Initialize(ServiceContext serviceContext)
        {
            // 获取当前进程ID
            processId = Process.GetCurrentProcess().Id;

            // 初始化调度器设置
            SchedulerSetting = new SchedulerSetting();

            // Set before SchedulerServer and SchedulerContext are created, because the
            // SchedulerContext constructor reads ServiceContext.Logger and SchedulerSetting from
            // this service.
            ServiceContext = serviceContext;
            Logger = ServiceContext.Logger;

            //通讯类的创建必须在JOB初始化之前
            SchedulerServer = new SchedulerServer(this);

            //获取线程池线程数目,未配置则默认10个
            int threadCount = SchedulerSetting.GetSettingAsInt("QuartzThreadCount", 10);

            //构建Quartz线程池
            var pool = new SimpleThreadPool(threadCount, ThreadPriority.Normal);
            // The pool is initialized before it is given to the factory.
            pool.Initialize();

            //创建调度器
            DirectSchedulerFactory.Instance.CreateScheduler(pool, new RAMJobStore());
            // DirectSchedulerFactory.Instance is a process-wide singleton; GetScheduler returns
            // the scheduler that CreateScheduler just registered under the factory's default name.
            this.Scheduler = DirectSchedulerFactory.Instance.GetScheduler();

            //创建调度器上下文
            SchedulerContext = new SchedulerContext(processId, this);

            //创建监听器
            jobListener = SchedulerContext.CreateJobListener();
            // Both listeners are built from SchedulerContext, so they share its Tasks table and
            // the per-task locks on TaskRunInfo.
            triggerListener = SchedulerContext.CreateTriggerListener();

            //添加监听器
            Scheduler.AddGlobalJobListener(jobListener);
            // Global listeners see every job and trigger, and they are added before InitializeJobs
            // schedules anything.
            Scheduler.AddGlobalTriggerListener(triggerListener);

            //初始化具体任务
            InitializeJobs();
        }

        /// <summary>
        /// 处理http请求
        /// </summary>
        public virtual HttpStatusCode HttpAction(string action, ServiceContext context,
            HttpServerContext httpServerContext)
        {
            // Delegates the request unchanged to SchedulerServer.
            return SchedulerServer.HttpAction(action, context, httpServerContext);
        }

        /// <summary>
        /// 启动
        /// </summary>
        /// <param name="serviceContext"></param>
        public void Start(ServiceContext serviceContext)
        {
            // 启动调度器
            Scheduler.Start();

            // 消息队列监听线程启动
            msmqTrigger = new MsmqTrigger(this);

            // Logged only after the scheduler and the queue listener are both running.
            serviceContext.Logger.Message.WriteTimeLine("Scheduler Started.");
        }

        /// <summary>
        /// 停止
        /// </summary>
        /// <param name="serviceContext"></param>
        public void Stop(ServiceContext serviceContext)
        {
            // 停止调度器
            Scheduler.Standby();

            // 消息队列监听线程停止
            msmqTrigger.Dispose();

            // Standby stops triggers from firing but keeps the scheduler, so Start can start it
            // again.
            serviceContext.Logger.Message.WriteTimeLine("Scheduler Stop.");
        }

        #endregion

        #region 定时任务控制

        /// <summary>
        /// 暂停
        /// </summary>
        public void Pause(string name)
        {
            // InitializeTask puts every trigger of a task into a group named after the task, so
            // pausing that group pauses all of its triggers; the check makes a repeated Pause
            // harmless.
            if (!Scheduler.IsTriggerGroupPaused(name))
            {
                Scheduler.PauseTriggerGroup(name);
            }
            // The task's status is sent even when the group was already paused.
            SchedulerServer.SendTaskStatus(name);
            Logger.Message.WriteTimeLine("Scheduler Trigger Pause {0}.", name);
        }

        /// <summary>
        /// 恢复
        /// </summary>
        public void Resume(string name)
        {
            // Resumes only a paused group; for other groups this only re-sends the status.
            if (Scheduler.IsTriggerGroupPaused(name))
            {
                Scheduler.ResumeTriggerGroup(name);
            }
            SchedulerServer.SendTaskStatus(name);
            Logger.Message.WriteTimeLine("Scheduler Trigger Resume {0}.", name);
        }

        /// <summary>
        /// 暂停所有
        /// </summary>
        public void PauseAll()
        {
            // PauseAll is always passed on: a task resumed after an earlier PauseAll leaves the
            // IsPauseAll flag set while that task runs again.
            Scheduler.PauseAll();
            IsPauseAll = true;
            SchedulerServer.SendPauseStatus();
            SchedulerServer.SendAllTaskStatusList();
            Logger.Message.WriteTimeLine("Scheduler Trigger PauseAll.");
        }

        /// <summary>
        /// 恢复所有
        /// </summary>
        public void ResumeAll()
        {
            // Scheduler.ResumeAll runs only when IsPauseAll is set; otherwise groups paused one by
            // one through Pause stay paused and only the status is re-sent.
            if (IsPauseAll)
            {
                Scheduler.ResumeAll();
                IsPauseAll = false;
            }
            SchedulerServer.SendPauseStatus();
            SchedulerServer.SendAllTaskStatusList();
            Logger.Message.WriteTimeLine("Scheduler Trigger ResumeAll.");
        }

        #endregion

        #region 页面

        /// <summary>
        /// 状态页面
        /// </summary>
        /// <returns></returns>
        public string Status(ServiceContext serviceContext, NameValueCollection queryString)
        {
            // Both parts default to empty strings here; subclasses override the two virtual
            // methods below to insert their own HTML.
            string customButton = CustomStatusButton();

            string customContent = CustomStatusContent();

            // Replace is applied in order: the custom button first, then the custom content, each
            // placeholder being swapped for its text.
            return statusTemplate.Replace("{custom button}", customButton).Replace("{custom content}", customContent);
        }

        protected virtual string CustomStatusContent()
        {
            return "";
        }

        protected virtual string CustomStatusButton()
        {
            return "";
        }

        #endregion

        #region 定时任务管理

        /// <summary>
        /// 获取正在执行的任务
        /// </summary>
        private JobExecutionContext[] GetExecutingJobs()
        {
            // Copies the list into an array so that the kill loops work on a snapshot of the
            // running jobs.
            IList jobs = Scheduler.GetCurrentlyExecutingJobs();

            JobExecutionContext[] jobArray = new JobExecutionContext[jobs.Count];
            jobs.CopyTo(jobArray, 0);
            return jobArray;
        }

        /// <summary>
        /// 停止正在执行的任务
        /// </summary>
        public void KillJob(string name)
        {
            // The job name is matched with string.Equals, which is case-sensitive; only the first
            // match is killed, and an unknown name does nothing.
            JobExecutionContext[] jobs = GetExecutingJobs();
            foreach (JobExecutionContext job in jobs)
            {
                if (job.JobDetail.Name.Equals(name))
                {
                    ((Job) job.JobInstance).Kill();
                    break;
                }
            }
        }

        /// <summary>
        /// 停止所有正在执行的任务
        /// </summary>
        public void KillAllJob()
        {
            // The cast to Job holds because InitializeTask creates every JobDetail with
            // typeof(Job).
            JobExecutionContext[] jobs = GetExecutingJobs();
            foreach (JobExecutionContext job in jobs)
            {
                ((Job) job.JobInstance).Kill();
            }
        }

        #endregion

        #region 销毁

        public void Dispose()
        {
            // Scheduler is set to null afterwards, so a second Dispose call does nothing.
            if (Scheduler != null)
            {
                KillAllJob();
                // Shutdown(false) does not wait for running jobs; KillAllJob has already asked
                // them to stop.
                Scheduler.Shutdown(false);
            }
            Scheduler = null;
        }

        #endregion

        #region 初始化各任务

        /// <summary>
        /// 初始化各任务
        /// </summary>
        private void InitializeJobs()
        {
            //从配置文件读取任务信息
            foreach (var group in SchedulerSetting.Groups)
            {
                foreach (var taskInfo in group.Tasks)
                {
                    // Tasks are registered group by group, in the order they appear in the
                    // configuration file.
                    InitializeTask(taskInfo);
                }
            }
        }

        /// <summary>
        /// 初始化各任务
        /// </summary>
        private void InitializeTask(TaskInfo taskInfo)
        {
            //创建任务
            var taskDetail = new JobDetail(taskInfo.Name, typeof (Job));
            // Durable keeps the job stored even without triggers; task names are unique because
            // SchedulerSetting rejects duplicates, so AddJob with replace set to false and
            // Tasks.Add below get distinct names.
            taskDetail.Durable = true;
            taskDetail.Group = Job.JobDefaultGroup;
            taskDetail.Description = taskInfo.Description;
            Scheduler.AddJob(taskDetail, false);

            //获取任务运行时信息
            var taskRunInfo = new TaskRunInfo(taskInfo);
            SchedulerContext.Tasks.Add(taskInfo.Name, taskRunInfo);

            //创建触发器
            foreach (var triggerInfo in taskInfo.Triggers)
            {
                Trigger trigger;

                // Each trigger gets a new GUID as its name; only its group links it to the task.
                string triggerName = Guid.NewGuid().ToString();

                if (triggerInfo.Type == TriggerType.Interval)
                {
                    // The value is parsed as a TimeSpan and truncated to whole seconds: "00:05:00"
                    // gives 300, "00:00:01.5" gives 1.
                    var timeSpan = TimeSpan.Parse(triggerInfo.Value);
                    trigger = TriggerUtils.MakeSecondlyTrigger((int) timeSpan.TotalSeconds);
                    // The name is set after MakeSecondlyTrigger, since that helper is not given
                    // one.
                    trigger.Name = triggerName;
                }
                else
                {
                    // The group argument is null here; it is set to the task name below, as for
                    // interval triggers.
                    trigger = new CronTrigger(triggerName, null, triggerInfo.Value);
                }

                // The configured MisfireInstruction is passed to Quartz as its plain integer
                // value.
                trigger.MisfireInstruction = (int) triggerInfo.MisfireInstruction;
                trigger.JobName = taskInfo.Name;
                // Pause and Resume rely on this group being the task name.
                trigger.Group = taskInfo.Name;

                // ParseTask uses DateTime.MinValue and DateTime.MaxValue for a missing or
                // unreadable start and end, so only real bounds are set, converted to UTC for
                // Quartz.
                if (triggerInfo.Start != DateTime.MinValue)
                {
                    trigger.StartTimeUtc = triggerInfo.Start.ToUniversalTime();
                }

                if (triggerInfo.End != DateTime.MaxValue)
                {
                    trigger.EndTimeUtc = triggerInfo.End.ToUniversalTime();
                }

                // Each trigger is also kept in taskRunInfo.Triggers so that GetNextExecuteTime can
                // look at all of them.
                Scheduler.ScheduleJob(trigger);

                taskRunInfo.Triggers.Add(trigger);
            }

            //计算下一次执行时间
            taskRunInfo.NextExecuteTime = SchedulerHelper.GetNextExecuteTime(taskRunInfo, DateTime.UtcNow);
        }

        /// <summary>
        /// Keeps the input order and returns a new list; allTasks itself is not changed.
        /// </summary>
        internal List<TaskInfo> GetVisibleTasks(List<TaskInfo> allTasks, TaskFilterType filterType)
        {
            var tasks = new List<TaskInfo>();

            foreach (var task in allTasks)
            {
                if (IsTaskFiltered(task, filterType)) continue;

                tasks.Add(task);
            }

            return tasks;
        }

        private bool IsTaskFiltered(TaskInfo taskInfo, TaskFilterType filterType)
        {
            // The indexer throws KeyNotFoundException for a task that was never registered by
            // InitializeTask.
            var taskRunInfo = SchedulerContext.Tasks[taskInfo.Name];

            switch (filterType)
            {
                case TaskFilterType.All:
                    return false;
                case TaskFilterType.Overdue:
                    // Overdue keeps only tasks whose NextExecuteTime is null, meaning no trigger
                    // will fire again.
                    return taskRunInfo.NextExecuteTime.HasValue;
                case TaskFilterType.Waiting:
                    return taskRunInfo.Status != TaskRunStatus.Waiting;
                case TaskFilterType.Running:
                    return taskRunInfo.Status != TaskRunStatus.Running;
                case TaskFilterType.ExecuteSuccess:
                    return taskRunInfo.LastExecuteResult != ExecuteResult.Success;
                case TaskFilterType.ExecuteFailed:
                    return taskRunInfo.LastExecuteResult != ExecuteResult.Failed;
                default:
                    // A filter value outside the enum hides every task.
                    return true;
            }
        }

        #endregion
    }
}
