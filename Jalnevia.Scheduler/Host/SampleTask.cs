using System;
using System.Threading;

namespace Jalnevia.Scheduler.Host
{
    /// <summary>
    /// Writes its greeting to the task's log; "seconds" makes it run that long and "fail" makes it
    /// throw.
    /// </summary>
    public class SampleTask : ITask
    {
        public void Execute(TaskContext context)
        {
            context.Logger.Message.WriteTimeLine("{0} ({1}) says: {2}", context.Name, context.ExecuteType, context.Parameters["greeting"]);
            Thread.Sleep(TimeSpan.FromSeconds(context.Parameters.GetValue("seconds", 0)));
            if (context.Parameters.GetValue("fail", false))
            {
                throw new InvalidOperationException(context.Name + " was asked to fail");
            }
        }
    }
}
