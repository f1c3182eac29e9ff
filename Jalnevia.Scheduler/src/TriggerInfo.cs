/*
 * Sets a new trigger's defaults: interval type with no value, starting now, no end time, and do
 * nothing on misfire.
 */
using System.Collections.Generic;
using Quartz;

namespace Jalnevia.Scheduler
{
    partial class TriggerInfo
    {
        public TriggerInfo()
        {
            this.Type = TriggerType.Interval;
            this.Value = null;
            this.Start = System.DateTime.Now;
            this.End = System.DateTime.MaxValue;
            this.MisfireInstruction = Scheduler.MisfireInstruction.DO_NOTHING;
        }
    }
}
