using System.Collections.Generic;
using Quartz;

namespace Jalnevia.Scheduler
{
    class TaskInfo
    {
        public TaskInfo()
        {
            this.Triggers = new List<TriggerInfo>();
            this.Parameters = new Dictionary<string,string>();
        }
        public string Name { get; set; }

        public string Description { get; set; }

        public System.Type Type { get; set; }

        public List<TriggerInfo> Triggers { get; private set; }

        public Dictionary<string, string> Parameters { get; private set; }

        public TaskGroupInfo Group { get; set; }
    }

    public class TriggerInfo
    {
        public TriggerInfo()
        {
            this.Type = TriggerType.Interval;
            this.Value = null;
            this.Start = System.DateTime.Now;
            this.End = System.DateTime.MaxValue;
            this.MisfireInstruction = Scheduler.MisfireInstruction.DO_NOTHING;
        }

        public TriggerType Type { get; set; }

        public string Value { get; set; }

        public System.DateTime Start { get; set; }

        public System.DateTime End { get; set; }

        public MisfireInstruction MisfireInstruction { get; set; }        
    }
}
