/*
 * Chooses between running the scheduler service and running one configured task from the command
 * line, whose success becomes the exit code. The command-line path strips name, type and scheduler
 * from the parsed arguments and passes the rest to ExecuteTask. ExecuteTask merges those arguments
 * with the configured parameters, creates the ITask, runs it, and logs the outcome and elapsed
 * time. An exception from the task becomes a false result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Quartz;
using System.Diagnostics;

namespace Jalnevia.Scheduler
{
    public partial class SchedulerHelper
    {
        /// <summary>
        /// Folder of this assembly; config and other paths resolve against it rather than against
        /// the working directory.
        /// </summary>
        static readonly string root = Path.GetDirectoryName(typeof(SchedulerHelper).Assembly.Location);

        public static int Entry(string[] args)
        {
            // The match is exact and case-sensitive, so "/Task", or a "/task" that is not first,
            // goes to the service host; a false result becomes exit code -1.
            if (args.Length > 0 && args[0].Equals("/task"))
            {
                if (!Execute(args)) return -1;
                return 0;
            }
            return Service.ServiceHelper.Entry(args);
        }

        /// <summary>
        /// 通过命令行执行任务入口
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        static bool Execute(string[] args)
        {
            string commandLine = string.Join(" ", args);
            // Entries without a leading "/" are dropped, and a repeated key keeps its last value;
            // "/task /name:Daily /seconds:5" gives task=null, name=Daily, seconds=5, of which only
            // seconds reaches the task.
            var cmdArgs = Arguments.Parse(args);
            string name;
            cmdArgs.TryGetValue("name", out name);
            string type;
            cmdArgs.TryGetValue("type", out type);
            string scheduler;
            cmdArgs.TryGetValue("scheduler", out scheduler);
            cmdArgs.Remove("name");
            cmdArgs.Remove("type");
            cmdArgs.Remove("task");
            ExecuteType executeType;
            // True when /scheduler was given, with or without a value; it turns the console echo
            // off, while the log file still gets everything.
            bool parent = cmdArgs.Remove("scheduler");
            if (string.IsNullOrEmpty(name))
            {
                Console.WriteLine("参数错误，必须包含任务名称参数(name),(参数：{0})", commandLine);
                return false;
            }
            try
            {
                // A missing /type gives null, which throws here just like an unknown name, so both
                // fall back to Manual with a warning.
                executeType = (ExecuteType)Enum.Parse(typeof(ExecuteType), type);
            }
            catch
            {
                executeType = ExecuteType.Manual;
                Console.WriteLine("警告，任务执行方式参数有误(type:{0})，将使用手动方式运行。(参数：{1})", type, commandLine);
            }
            bool success = true;
            using (LogManager logger = new LogManager(name) { ToConsole = !parent })
            {
                // ExecuteTask catches the task's own exception, so this catch covers failures
                // before the task runs, such as reading settings or constructing the task type.
                try
                {
                    success = ExecuteTask(name, executeType, cmdArgs, logger);
                }
                catch (Exception ex)
                {
                    success = false;
                    logger.Exception(ex);
                }
            }
            return success;
        }

        /// <summary>
        /// 执行一个任务
        /// </summary>
        /// <param name="name"></param>
        /// <param name="executeType"></param>
        /// <param name="externalParameters">从命令行或其它方式传入的参数</param>
        /// <param name="logger"></param>
        /// <returns></returns>
        internal static bool ExecuteTask(string name, ExecuteType executeType, Dictionary<string, string> externalParameters, LogManager logger)
        {
            SchedulerSetting setting = new SchedulerSetting();
            TaskInfo taskInfo = setting.GetTask(name);
            if (taskInfo == null)
            {
                logger.Error.WriteTimeLine("未找到任务配置：" + name);
                return false;
            }
            ParameterCollection pc = GetParameters(taskInfo, externalParameters);
            TaskContext context = new TaskContext(executeType, taskInfo.Name, pc, logger);
            // A type that does not implement ITask yields null rather than an exception; a
            // constructor that throws propagates to the caller.
            var task = Activator.CreateInstance(taskInfo.Type) as ITask;
            if (task == null)
            {
                context.Logger.Error.WriteTimeLine("{0} not ITask", taskInfo.Type.FullName);
                return false;
            }
            context.Logger.Message.WriteTimeLine("开始执行任务:{0}，执行方式:{1}", name, executeType);
            if (pc.Count > 0)
            {
                context.Logger.Message.WriteTimeLine("任务参数:{0}", pc);
            }
            // A null message marks success; the stopwatch stops in finally, so the elapsed time
            // covers only Execute.
            string message = null;
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                task.Execute(context);
            }
            catch (Exception ex)
            {
                message = ex.ToString();
                context.Logger.Exception(ex);
            }
            finally
            {
                sw.Stop();
            }
            if (message == null)
            {
                context.Logger.Message.WriteTimeLine("任务执行成功，耗时:{0}", ToMillisecondString(sw.Elapsed));
            }
            else
            {
                context.Logger.Message.WriteTimeLine("任务执行失败，耗时:{0}，错误信息：{1}", ToMillisecondString(sw.Elapsed), message);
            }
            context.Logger.Message.WriteLine();
            return message == null;
        }

        /// <summary>
        /// 获取执行参数
        /// </summary>
        /// <param name="taskInfo"></param>
        /// <param name="cmdParameters">来自命令行执行的参数</param>
        /// <returns></returns>
        static ParameterCollection GetParameters(TaskInfo taskInfo, Dictionary<string, string> cmdParameters)
        {
            // Configured values go in first and command-line values overwrite them by key:
            // configured greeting=hi with /greeting:hello gives hello. The collection is marked
            // read-only before the task gets it.
            ParameterCollection pc = new ParameterCollection();
            if (taskInfo.Parameters != null)
            {
                foreach (KeyValuePair<string, string> s in taskInfo.Parameters)
                {
                    pc[s.Key] = s.Value;
                }
            }
            foreach (KeyValuePair<string, string> s in cmdParameters)
            {
                pc[s.Key] = s.Value;
            }
            pc.SetAsReadonly();
            return pc;
        }

        public static string GetConfigFilePath(string configFileName, bool checkExists)
        {
            // Files live in a Config folder under the assembly's folder; with checkExists false,
            // the path is returned even when nothing is there.
            string path = Path.Combine(root, @"Config\" + configFileName);
            if (checkExists && !File.Exists(path))
            {
                throw new IOException(string.Format("文件{0}不存在", path));
            }
            return path;
        }

        internal static string ToMillisecondString(TimeSpan ts)
        {
            // Only the Hours component is used, so whole days are dropped: 90.5 seconds gives
            // 00:01:30.500, and 1 day 2 hours gives 02:00:00.000.
            return string.Format("{0:00}:{1:00}:{2:00}.{3:000}",ts.Hours ,ts.Minutes ,ts.Seconds ,ts.Milliseconds );

        }

        public static string GetPath(string file)
        {
            return Path.Combine(root, file);
        }
    }
}
