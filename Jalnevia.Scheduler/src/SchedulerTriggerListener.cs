/*
 * Global trigger listener that uses the shared scheduler context to veto overlapping runs and to
 * log misfires and completions.
 */
using Quartz;

namespace Jalnevia.Scheduler
{
    partial class SchedulerTriggerListener : ITriggerListener
    {
        private SchedulerContext schedulerContext;

        public string Name
        {
            get { return "Global"; }
        }

        public SchedulerTriggerListener(SchedulerContext schedulerContext)
        {
            this.schedulerContext = schedulerContext;
        }
    }
}
