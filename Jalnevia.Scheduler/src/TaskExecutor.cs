/*
 * Runs a task by starting the entry assembly's executable again as a windowless child process. The
 * arguments are "task" and "scheduler", then name, type and each parameter. It blocks until the
 * child exits and returns the exit code. If an output handler is given, standard output is
 * redirected and passed to the handler line by line before the wait.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace Jalnevia.Scheduler
{
    static class TaskExecutor
    {
        /// <summary>
        /// The path is resolved once, so every child runs the same program as the host.
        /// </summary>
        static readonly string executePath = Assembly.GetEntryAssembly().Location;

        public static int Execute(Process process, string name, ExecuteType executeType, Dictionary<string,string> parameters)
        {
            return Execute(process, name, executeType, parameters, null);
        }

        public static int Execute(Process process, string name, ExecuteType executeType, Dictionary<string,string> parameters,Action<string> outputHandler)
        {
            // UseShellExecute must be false for standard output redirection to work.
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            if (outputHandler != null)
            {
                process.StartInfo.RedirectStandardOutput = true;
            }
            process.StartInfo.FileName = executePath;
            Arguments arguments = new Arguments();
            arguments.Add("task");
            arguments.Add("scheduler");
            arguments.Add("name",name);
            // The execute type is passed by its enum name; for example, ExecuteType.Message is
            // sent as type Message.
            arguments.Add("type",executeType.ToString());
            if (parameters != null)
            {
                foreach (KeyValuePair<string, string> kv in parameters)
                {
                    arguments.Add(kv.Key, kv.Value);
                }
            }
            process.StartInfo.Arguments = arguments.ToString();
            process.Start();
            if (outputHandler != null)
            {
                // Output is read to the end before WaitForExit. Waiting first could block both
                // processes if the output pipe filled up.
                while (!process.StandardOutput.EndOfStream)
                {
                    string line = process.StandardOutput.ReadLine();
                    outputHandler(line);
                }
            }

            process.WaitForExit();

            // Job.Execute treats an exit code of 0 as success.
            return process.ExitCode;
        }
    }
}
