/*
 * Reads the scheduler's XML configuration in its constructor: the root name and description,
 * key/value settings, and groups of tasks, each with a type, parameters and triggers. Task names
 * must be unique across all groups and each task type must resolve, or the constructor throws.
 * TaskRunInfo holds the changing run state of one task. SchedulerJobListener updates that state
 * under a lock on the TaskRunInfo around each job run and pushes the new status through
 * SchedulerServer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Quartz;
using System.ComponentModel;

namespace Jalnevia.Scheduler
{
    #region 调度器配置类型定义

    /// <summary>
    /// 任务组
    /// </summary>
    internal class TaskGroupInfo
    {
        /// <summary>
        /// Each group starts with an empty task list, filled in by ParseTask.
        /// </summary>
        public TaskGroupInfo()
        {
            Tasks = new List<TaskInfo>();
        }

        /// <summary>
        /// 信息
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// 本组中所包含的任务
        /// </summary>
        public List<TaskInfo> Tasks { get; private set; }
    }

    /// <summary>
    /// 任务运行时信息
    /// </summary>
    internal class TaskRunInfo
    {
        /// <summary>
        /// A new task starts Waiting with result None; InitializeTask adds its triggers and
        /// NextExecuteTime after this.
        /// </summary>
        public TaskRunInfo(TaskInfo taskInfo)
        {
            TaskInfo = taskInfo;
            Name = taskInfo.Name;
            Status = TaskRunStatus.Waiting;
            LastExecuteResult = ExecuteResult.None;
            Triggers = new List<Trigger>();
        }

        /// <summary>
        /// 任务信息
        /// </summary>
        public TaskInfo TaskInfo { get; private set; }

        /// <summary>
        /// 任务名
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// 状态
        /// </summary>
        /// <remarks>请在加锁代码段内设置此值</remarks>
        public TaskRunStatus Status { get; set; }

        /// <summary>
        /// 下次执行时间
        /// </summary>
        public DateTime? NextExecuteTime { get; set; }

        /// <summary>
        /// 上次执行时间
        /// </summary>
        public DateTime LastExecuteTime { get; set; }

        /// <summary>
        /// 耗时
        /// </summary>
        public TimeSpan LastElapsedTime { get; set; }

        /// <summary>
        /// 执行结果
        /// </summary>
        /// <remarks>
        /// 正常，执行异常
        /// </remarks> 
        public ExecuteResult LastExecuteResult { get; set; }

        /// <summary>
        /// 触发器
        /// </summary>
        public List<Trigger> Triggers { get; private set; }
    }

    #endregion

    /// <summary>
    /// 调度服务的配置
    /// </summary>
    internal class SchedulerSetting
    {
        #region 变量

        /// <summary>
        /// Relative path, combined with the application base directory in the constructor.
        /// </summary>
        private const string CONFIG_FILE = @"Config\Scheduler.config";
        private Dictionary<string, string> settings { get; set; }
        /// <summary>
        /// Indexes every task by name across all groups so that duplicates are caught and GetTask
        /// can look names up.
        /// </summary>
        private Dictionary<string, TaskInfo> tasks { get; set; }

        #endregion

        #region 构造函数

        /// <summary>
        /// The file is parsed here, so a missing or malformed file makes the constructor throw and
        /// SchedulerService.Initialize stop.
        /// </summary>
        internal SchedulerSetting()
        {
            settings = new Dictionary<string, string>();
            tasks = new Dictionary<string, TaskInfo>();
            Groups = new List<TaskGroupInfo>();

            //解析配置文件
            Parse(Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, CONFIG_FILE));
        }

        #endregion

        #region 解析

        private void Parse(string path)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(path);

            // GetAttribute returns an empty string for a missing attribute, so Name and
            // Description are never null.
            Name = doc.DocumentElement.GetAttribute("name");
            Description = doc.DocumentElement.GetAttribute("description");

            //系统属性
            var settingElements = doc.SelectNodes("/configuration/settings/add");
            foreach (XmlElement settingElem in settingElements)
            {
                // Dictionary.Add throws on a repeated key, so each setting key may appear only
                // once.
                settings.Add(settingElem.GetAttribute("key"), settingElem.GetAttribute("value"));
            }

            //任务
            var taskGroupElements = doc.SelectNodes("/configuration/tasks/group");
            foreach (XmlElement taskGroupElem in taskGroupElements)
            {
                var taskGroupInfo = new TaskGroupInfo()
                {
                    Description = taskGroupElem.GetAttribute("description")
                };

                // The group is added before its tasks are parsed, so the group list keeps file
                // order.
                Groups.Add(taskGroupInfo);

                // Relative XPath: only task elements directly under this group element.
                var taskElements = taskGroupElem.SelectNodes("task");
                foreach (XmlElement taskElem in taskElements)
                {
                    ParseTask(taskGroupInfo, taskElem);
                }
            }
        }

        private void ParseTask(TaskGroupInfo groupInfo, XmlElement taskElem)
        {
            TaskInfo taskInfo = ParseTask(taskElem);

            // Names are compared across all groups, not only within this group.
            if (tasks.ContainsKey(taskInfo.Name))
            {
                throw new Exception(string.Format("已经存在名为{0}的任务。", taskInfo.Name));
            }

            // Each task is linked back to its group and recorded in both the group list and the
            // name index.
            taskInfo.Group = groupInfo;
            groupInfo.Tasks.Add(taskInfo);
            tasks.Add(taskInfo.Name, taskInfo);
        }

        private static TaskInfo ParseTask(XmlElement taskElem)
        {
            //变量
            var taskInfo = new TaskInfo()
            {
                Name = taskElem.GetAttribute("name"),
                Description = taskElem.GetAttribute("description"),
                Type = Type.GetType(taskElem.GetAttribute("type"))
            };

            //实现类型
            if (taskInfo.Type == null)
            {
                throw new Exception(string.Format("任务{0}的实现类型不存在。", taskInfo.Name));
            }

            //变量列表
            var variableElements = taskElem.SelectNodes("parameters/parameter");
            foreach (XmlElement variableElem in variableElements)
            {
                // Parameters with an empty or missing key are skipped; a repeated key throws from
                // Dictionary.Add.
                if (!string.IsNullOrEmpty(variableElem.GetAttribute("key")))
                {
                    taskInfo.Parameters.Add(variableElem.GetAttribute("key"), variableElem.GetAttribute("value"));
                }
            }

            //触发器
            var triggerElements = taskElem.SelectNodes("triggers/trigger");
            foreach (XmlElement triggerElem in triggerElements)
            {
                // The type and misfire attributes are converted with Cron and SMART_POLICY given
                // as defaults; an unreadable start becomes DateTime.MinValue and an unreadable end
                // DateTime.MaxValue, which InitializeTask treats as no bound.
                var trigger = new TriggerInfo()
                {
                    Type = ConvertHelper.ToEnum<TriggerType>(triggerElem.GetAttribute("type"), TriggerType.Cron, true),
                    MisfireInstruction =
                        ConvertHelper.ToEnum<MisfireInstruction>(triggerElem.GetAttribute("misfire"),
                            MisfireInstruction.SMART_POLICY, true),
                    Value = triggerElem.GetAttribute("value"),
                    Start =
                        DateTime.TryParse(triggerElem.GetAttribute("start"), out var start) ? start : DateTime.MinValue,
                    End = DateTime.TryParse(triggerElem.GetAttribute("end"), out var end) ? end : DateTime.MaxValue
                };
                taskInfo.Triggers.Add(trigger);
            }

            return taskInfo;
        }

        #endregion

        #region 属性

        public string Name { get; set; }

        public string Description { get; set; }

        public List<TaskGroupInfo> Groups { get; private set; }

        public TaskInfo GetTask(string name)
        {
            // Returns null for an unknown task name.
            tasks.TryGetValue(name, out var task);
            return task;
        }
        #endregion

        #region 函数

        public string GetSetting(string key)
        {
            // Returns null when the key was not configured.
            settings.TryGetValue(key, out var value);
            return value;
        }

        public int GetSettingAsInt(string key, int defaultValue = 0)
        {
            var valueStr = GetSetting(key);
            int value;
            // A missing or non-numeric value gives the default: an unset QuartzThreadCount gives
            // 10.
            return int.TryParse(valueStr, out value) ? value : defaultValue;
        }

        #endregion
    }
}

namespace Jalnevia.Scheduler
{
    /// <summary>
    /// Global Quartz job listener that keeps each task's TaskRunInfo in step with its job runs.
    /// </summary>
    internal class SchedulerJobListener : IJobListener
    {
        #region 变量

        private SchedulerContext schedulerContext;

        #endregion

        public SchedulerJobListener(SchedulerContext schedulerContext)
        {
            this.schedulerContext = schedulerContext;
        }

        #region 实现接口 IJobListener

        /// <summary>
        /// Nothing is recorded for a vetoed run; the task's status stays as it was.
        /// </summary>
        public void JobExecutionVetoed(JobExecutionContext context)
        {
        }

        /// <summary>
        /// 在JOB被执行前被调用
        /// </summary>
        public void JobToBeExecuted(JobExecutionContext context)
        {
            TaskRunInfo taskRunInfo = schedulerContext.Tasks[context.JobDetail.Name];
            // Locks the same TaskRunInfo object that VetoJobExecution locks while reading Status.
            lock (taskRunInfo)
            {
                // Marking the task Running makes VetoJobExecution refuse overlapping fires of the
                // same task until JobWasExecuted resets it.
                taskRunInfo.Status = TaskRunStatus.Running;
                taskRunInfo.LastExecuteTime = System.DateTime.Now;
                // The next time is recomputed from UTC now, after Quartz has already taken this
                // fire.
                taskRunInfo.NextExecuteTime = SchedulerHelper.GetNextExecuteTime(taskRunInfo, System.DateTime.UtcNow);
            }

            // The status is sent after the lock is released.
            schedulerContext.SchedulerService.SchedulerServer.SendTaskStatus(taskRunInfo);
        }

        /// <summary>
        /// 在JOB被执行后被调用
        /// </summary>
        public void JobWasExecuted(JobExecutionContext context, JobExecutionException jobException)
        {
            var taskRunInfo = schedulerContext.Tasks[context.JobDetail.Name];
            lock (taskRunInfo)
            {
                // A missing result or one that is not a JobResult counts as Failed, as does a
                // JobResult whose Successed is false.
                var jobResult = context.Result as JobResult;
                taskRunInfo.Status = TaskRunStatus.Waiting;
                taskRunInfo.LastElapsedTime = context.JobRunTime;
                taskRunInfo.LastExecuteResult = (jobResult != null && jobResult.Successed)
                    ? ExecuteResult.Success
                    : ExecuteResult.Failed;
            }

            schedulerContext.SchedulerService.SchedulerServer.SendTaskStatus(taskRunInfo);
        }

        public string Name
        {
            // Fixed listener name.
            get { return "Global"; }
        }

        #endregion
    }
}
