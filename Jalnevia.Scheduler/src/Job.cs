/*
 * Runs a scheduled task as a separate child process from inside a Quartz job and stores a
 * JobResult as the execution result. Execute takes the ExecuteType out of the merged job data and
 * copies the remaining entries as string parameters. It then passes them with the job name to
 * TaskExecutor.Execute, where an exit code of 0 counts as success. Kill ends the process held in
 * Process while Execute waits on it, and it sets the text that Execute reports as the result
 * message.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Quartz;
using System.Collections;
using System.Diagnostics;

namespace Jalnevia.Scheduler
{
    class Job : IJob
    {
        public const string JobDefaultGroup = "DEFAULT";

        public Process Process { get; private set; }

        public string Name { get; private set; }

        public void Execute(JobExecutionContext context)
        {
            Dictionary<string, string> parameters = null;
            //从QUARTZ的数据字典中获取执行类型，并从字典中移除。
            ExecuteType executeType = ExecuteType.Auto;
            if (context.MergedJobDataMap != null)
            {
                if (context.MergedJobDataMap.Contains("ExecuteType"))
                {
                    executeType = (ExecuteType)context.MergedJobDataMap["ExecuteType"];
                    // The entry is removed so that it is not also passed to the child as an
                    // ordinary parameter, because TaskExecutor already sends it as "type".
                    context.MergedJobDataMap.Remove("ExecuteType");
                }
                parameters = new Dictionary<string, string>(context.MergedJobDataMap.Count);
                foreach (DictionaryEntry entry in context.MergedJobDataMap)
                {
                    // Every remaining key and value is cast to string, so a non-string entry
                    // throws InvalidCastException here, before the try block below.
                    parameters.Add((string)entry.Key, (string)entry.Value);
                }
            }
            this.Name = context.JobDetail.Name;
            using (Process = new Process())
            {
                try
                {
                    // Message comes from the message field, which stays null unless Kill has run
                    // and set it.
                    context.Result = new JobResult() { Successed = TaskExecutor.Execute(Process, Name, executeType, parameters) == 0, Message = this.message };
                }
                catch (Exception ex)
                {
                    context.Result = new JobResult() { Message = string.Format("TaskExecutor.Execute: {0}",ex), Successed = false };
                }
            }
        }

        private string message;
        public void Kill()
        {
            message = "Kill Process";
            try
            {                
                // Win32Exception and InvalidOperationException are swallowed, so calling Kill on a
                // process that is not running does not throw.
                Process.Kill();
            }
            catch(Win32Exception)
            {
                
            }
            catch(InvalidOperationException)
            {
                
            }
        }
    }
}
