/*
 * Holds one job run's success flag and its message.
 */
using Quartz;

namespace Jalnevia.Scheduler
{
    class JobResult
    {
        public bool Successed { get; set; }
        public string Message { get; set; }
    }
}
