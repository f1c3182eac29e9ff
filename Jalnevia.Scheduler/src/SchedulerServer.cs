/*
 * Handles the scheduler's HTTP control actions and pushes task status to WebSocket clients of the
 * service's HTTP monitor. Each task is sent as a JSON Hashtable tagged "t" = "TaskInfo", and the
 * global pause state is sent tagged "t" = "PauseStatus". A new connection receives the pause state
 * followed by every visible task. The Send methods broadcast one task, the pause state or the full
 * list to every connected socket. HttpAction maps an action and a "name" query value to service
 * calls and replies "ok" unless the branch set other content.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Jalnevia.Service;
using Quartz;

namespace Jalnevia.Scheduler
{
    class SchedulerServer
    {
        /// <summary>
        /// Loaded once from an embedded resource. WriteManualHtml fills in the {taskname},
        /// {parameters} and {ServiceName} placeholders on each request.
        /// </summary>
        private static readonly string manualTemplate = ResourceHelper.GetText("Jalnevia.Scheduler.manual.html");

        private SchedulerService schedulerService;
        private ServiceContext ServiceContext;

        public SchedulerServer(SchedulerService schedulerService)
        {
            this.schedulerService = schedulerService;
            this.ServiceContext = schedulerService.ServiceContext;
            // Because the handler is registered here, every socket opened after construction gets
            // the initial snapshot from WebSocketConnection.
            this.ServiceContext.HttpMonitor.WebSocketConnectioned += new HttpServerWebSocketCallback(WebSocketConnection);
        }        

        private Hashtable CreateTaskHashtable(TaskRunInfo taskRunInfo)
        {
            // The task must exist in the settings, because ti.Group and ti.Name are dereferenced
            // below.
            TaskInfo ti = schedulerService.SchedulerSetting.GetTask(taskRunInfo.Name);
            Hashtable hashtable = new Hashtable(12);
            hashtable.Add("Status", taskRunInfo.Status.ToString());
            hashtable.Add("Name", taskRunInfo.Name);
            hashtable.Add("Description", taskRunInfo.TaskInfo.Description);
            // Code is the hash of the name's string, used as a numeric id for clients.
            // string.GetHashCode is only stable within the running process.
            hashtable.Add("Code", taskRunInfo.Name.GetHashCode());
            // When there is no next fire time, the client gets an empty string.
            hashtable.Add("NextExecuteTime", taskRunInfo.NextExecuteTime.HasValue ? FormatTime(taskRunInfo.NextExecuteTime.Value) : string.Empty);
            hashtable.Add("LastExecuteTime", FormatTime(taskRunInfo.LastExecuteTime));
            // A zero elapsed time is shown as empty rather than "0".
            hashtable.Add("LastElapsedTime", taskRunInfo.LastElapsedTime == TimeSpan.Zero ? string.Empty : SchedulerHelper.ToMillisecondString(taskRunInfo.LastElapsedTime));
            hashtable.Add("LastExecuteResult", taskRunInfo.LastExecuteResult.ToString());
            hashtable.Add("GroupName", string.IsNullOrEmpty(ti.Group.Description) ? "默认" : ti.Group.Description);
            // Tasks whose group has no description go to group 0 under the label "默认". Otherwise
            // the id is the hash of the description, so groups with equal descriptions share an
            // id.
            hashtable.Add("GroupId", string.IsNullOrEmpty(ti.Group.Description) ? 0 : ti.Group.Description.GetHashCode());
            // Pause state is read from the trigger group named after the task, so it is tracked
            // per task name.
            hashtable.Add("PauseStatus", schedulerService.Scheduler.IsTriggerGroupPaused(ti.Name) ? 1 : 0);
            // "t" tells the client which kind of record this is.
            hashtable.Add("t","TaskInfo");
            return hashtable;
        }

        /// <summary>
        /// 通知所有状态改变的任务(不保证线程安全)
        /// </summary>
        internal void SendTaskStatus(TaskRunInfo taskRunInfo)
        {
            // The JSON is built once and the same string is sent to every socket.
            Hashtable hashtable = CreateTaskHashtable(taskRunInfo);
            string json = JsonHelper.Serialize(hashtable);            
            ServiceContext.HttpMonitor.WebSocketForEach(delegate(HttpServerWebSocketContext context)
            {
                context.Send(json);
            });
        }

        /// <summary>
        /// 通知指定的任务状态改变(不保证线程安全)
        /// </summary>
        /// <param name="taskName"></param>
        internal void SendTaskStatus(string taskName)
        {
            TaskRunInfo taskRunInfo = schedulerService.SchedulerContext.GetTask(taskName);
            if (taskRunInfo != null)
            {
                SendTaskStatus(taskRunInfo);
            }
        }

        internal void SendPauseStatus()
        {
            Hashtable obj = new Hashtable(2);
            obj.Add("t", "PauseStatus");
            obj.Add("Status", schedulerService.IsPauseAll ? 1 : 0);
            string json = JsonHelper.Serialize(obj);            
            ServiceContext.HttpMonitor.WebSocketForEach(delegate(HttpServerWebSocketContext context)
                {
                    context.Send(json);
                });
        }


        internal void SendAllTaskStatusList()
        {
            // TaskCount is only the initial capacity of the list.
            ArrayList objs = new ArrayList(schedulerService.SchedulerContext.TaskCount);
            CreateAllTaskStatusList(objs);
            string json = JsonHelper.Serialize(objs);            
            ServiceContext.HttpMonitor.WebSocketForEach(delegate(HttpServerWebSocketContext context)
            {
                context.Send(json);
            });
        }

        private void CreateAllTaskStatusList(ArrayList array)
        {
            // ToArray takes a snapshot, so the loop walks a fixed copy of the groups.
            TaskGroupInfo[] taskGroupInfoArray = schedulerService.SchedulerSetting.Groups.ToArray();
            foreach (TaskGroupInfo taskGroupInfo in taskGroupInfoArray)
            {
                // Only visible tasks are sent, and a group with none adds nothing to the list.
                List<TaskInfo> tasks = schedulerService.GetVisibleTasks(taskGroupInfo.Tasks, TaskFilterType.All);
                if (tasks.Count != 0)
                {
                    foreach (TaskInfo taskInfo in tasks)
                    {
                        TaskRunInfo taskRunInfo = schedulerService.SchedulerContext.Tasks[taskInfo.Name];
                        array.Add(CreateTaskHashtable(taskRunInfo));
                    }
                }
            }
        }        

        /// <summary>
        /// A new client gets one JSON array, sent only to that socket. Its first element is the
        /// pause status and the remaining elements are task records.
        /// </summary>
        private void WebSocketConnection(HttpServerWebSocketContext context)
        {
            context.DataReceived += new EventHandler<HttpServerWebSocketMessageEventArgs>(WebSocketReceive);
            ArrayList objs = new ArrayList(32);
            Hashtable ps = new Hashtable(2);
            ps.Add("t", "PauseStatus");
            ps.Add("Status", schedulerService.IsPauseAll ? 1 : 0);
            objs.Add(ps);
            CreateAllTaskStatusList(objs);

            string json = JsonHelper.Serialize(objs);
            context.Send(json);
        }

        private void WebSocketReceive(object sender, HttpServerWebSocketMessageEventArgs message)
        {
        }

        /// <summary>
        /// 服务端HTTP请求处理
        /// </summary>
        /// <param name="action"></param>
        /// <param name="context"></param>
        /// <param name="httpServerContext"></param>
        /// <returns></returns>
        public HttpStatusCode HttpAction(string action,ServiceContext context,HttpServerContext httpServerContext)
        {
            // Actions that need a task answer NotFound when the name is missing or empty.
            string name = httpServerContext.QueryString["name"];            
            switch (action)
            {
                case "pauseall":
                    schedulerService.PauseAll();
                    break;
                case "resumeall":
                    schedulerService.ResumeAll();
                    break;
                case "pause":
                    if (string.IsNullOrEmpty(name)) return HttpStatusCode.NotFound;
                    schedulerService.Pause(name);
                    break;
                case "resume":
                    if (string.IsNullOrEmpty(name)) return HttpStatusCode.NotFound;
                    schedulerService.Resume(name);
                    break;
                case "kill":
                    if (string.IsNullOrEmpty(name)) return HttpStatusCode.NotFound;
                    schedulerService.KillJob(name);
                    // Kills are logged after the service call returns.
                    this.ServiceContext.Logger.Message.WriteTimeLine("Kill {0}.", name);
                    break;
                case "killall":
                    schedulerService.KillAllJob();
                    this.ServiceContext.Logger.Message.WriteTimeLine("Kill All.");
                    break;
                case "trigger":
                    if (string.IsNullOrEmpty(name)) return HttpStatusCode.NotFound;
                    // Runs the job immediately in the default group with ExecuteType.Trigger and
                    // no parameters.
                    schedulerService.Scheduler.TriggerJob(name, Job.JobDefaultGroup, new JobDataMap() { { "ExecuteType", ExecuteType.Trigger } });
                    this.ServiceContext.Logger.Message.WriteTimeLine("Scheduler Trigger {0}.", name);
                    break;
                case "manual":
                    if (string.IsNullOrEmpty(name)) return HttpStatusCode.NotFound;
                    // Returns the form page directly, so the "ok" fallback below is skipped.
                    return WriteManualHtml(httpServerContext, name);
                case "execute":
                    name = httpServerContext.QueryString["name"];
                    if (string.IsNullOrEmpty(name)) return HttpStatusCode.NotFound;
                    TaskRunInfo runInfo = schedulerService.SchedulerContext.GetTask(name);
                    if (runInfo == null) return HttpStatusCode.NotFound;
                    // A task that is already running is refused. The reply is a script that alerts
                    // and closes the window, with the name escaped for a JavaScript string.
                    if (runInfo.Status == TaskRunStatus.Running)
                    {
                        httpServerContext.Content = string.Format("<script type=\"text/javascript\">alert('Fail, {0} is Running.');window.close();</script>", JavaScriptStringEncode(name));
                    }
                    else
                    {
                        JobDataMap map = new JobDataMap();
                        map.Add("ExecuteType", ExecuteType.Manual);
                        // Fields posted from the manual page become job data, and Job.Execute
                        // passes them to the child process alongside ExecuteType.Manual.
                        if (httpServerContext.Form.Count > 0)
                        {
                            foreach (string key in httpServerContext.Form.AllKeys)
                            {
                                map.Add(key, httpServerContext.Form[key]);
                            }
                        }
                        schedulerService.Scheduler.TriggerJob(name, Job.JobDefaultGroup, map);
                        httpServerContext.Content = string.Format("<script type=\"text/javascript\">alert('Send Command OK.');window.close();</script>", name);
                    }
                    break;
                default:
                    return HttpStatusCode.NotFound;
            }
            // Branches that set no content reply "ok", which Client.Trigger treats as success.
            if (string.IsNullOrEmpty(httpServerContext.Content))
            {
                httpServerContext.Content = "ok";
            }            
            return HttpStatusCode.OK;
        }

        /// <summary>
        /// Builds one labelled text input per configured parameter, with the key and value
        /// HTML-encoded. For example, key "days" with value "3" becomes days:&lt;input type="text"
        /// name="days" value="3" /&gt;.
        /// </summary>
        private HttpStatusCode WriteManualHtml(HttpServerContext httpServerContext, string taskname)
        {
            TaskInfo taskInfo = schedulerService.SchedulerSetting.GetTask(taskname);
            if (taskInfo == null)
            {
                httpServerContext.Content = "Not Found";
                return HttpStatusCode.NotFound;
            }
            StringBuilder sb = new StringBuilder();

            foreach (KeyValuePair<string, string> parameter in taskInfo.Parameters)
            {
                sb.AppendFormat("{0}:<input type=\"text\" name=\"{0}\" value=\"{1}\" /><br />", HtmlEncode(parameter.Key), HtmlEncode(parameter.Value)); sb.AppendLine();
            }
            httpServerContext.Content = manualTemplate.Replace("{taskname}", taskname).Replace("{parameters}", sb.ToString()).Replace("{ServiceName}",ServiceContext.Setting.ServiceName);
            return HttpStatusCode.OK;
        }

        private static string HtmlEncode(string value)
        {
            // Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(value)) return value;
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    // Characters are mapped one at a time, so no output is encoded twice. For
                    // example, a"b becomes a&quot;b.
                    case '&': sb.Append("&amp;"); break;
                    case '<': sb.Append("&lt;"); break;
                    case '>': sb.Append("&gt;"); break;
                    case '"': sb.Append("&quot;"); break;
                    case '\'': sb.Append("&#39;"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        private static string JavaScriptStringEncode(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (char.IsLetterOrDigit(c) || c == ' ' || c == '_' || c == '-' || c == '.')
                {
                    sb.Append(c);
                }
                else
                {
                    sb.AppendFormat("\\u{0:x4}", (int)c);
                }
            }
            return sb.ToString();
        }

        private string FormatTime(DateTime time)
        {
            // DateTime.MinValue marks a task that has never run, and it is shown as empty.
            if (time.Equals(DateTime.MinValue)) return string.Empty;
            // Uses a 24-hour clock with zero-padded fields.
            return time.ToString("yyyy-MM-dd HH:mm:ss");
        }
    }
}
