// Stand-in for the Quartz.NET 1.x triggers that Jalnevia.Scheduler calls, written from its
// callers; each wraps a Quartz 3 trigger (extern alias Q3), which does the scheduling arithmetic.
extern alias Q3;
using System;
using Q = Q3::Quartz;
using Q3Triggers = Q3::Quartz.Impl.Triggers;

namespace Quartz
{
    public class Trigger
    {
        internal readonly Q3Triggers.AbstractTrigger Inner;

        internal Trigger(Q.ITrigger inner)
        {
            Inner = (Q3Triggers.AbstractTrigger)inner;
        }

        public string Name
        {
            get { return Inner.Name; }
            set { Inner.Name = value; }
        }

        public string Group
        {
            get { return Inner.Group; }
            set { Inner.Group = value; }
        }

        public string JobName
        {
            get { return Inner.JobName; }
            set { Inner.JobName = value; }
        }

        public int MisfireInstruction
        {
            get { return Inner.MisfireInstruction; }
            set { Inner.MisfireInstruction = value; }
        }

        public DateTime StartTimeUtc
        {
            get { return Inner.StartTimeUtc.UtcDateTime; }
            set { Inner.StartTimeUtc = new DateTimeOffset(ToUtc(value)); }
        }

        public DateTime? EndTimeUtc
        {
            get { return ToUtc(Inner.EndTimeUtc); }
            set { Inner.EndTimeUtc = value.HasValue ? new DateTimeOffset(ToUtc(value.Value)) : (DateTimeOffset?)null; }
        }

        /// <summary>
        /// The first time after afterTime (UTC, or local when its Kind says so) that the trigger
        /// fires, in UTC; null when it never fires again.
        /// </summary>
        public DateTime? GetFireTimeAfter(DateTime? afterTime)
        {
            return ToUtc(Inner.GetFireTimeAfter(afterTime.HasValue ? new DateTimeOffset(ToUtc(afterTime.Value)) : (DateTimeOffset?)null));
        }

        public DateTime? GetNextFireTimeUtc()
        {
            return ToUtc(Inner.GetNextFireTimeUtc());
        }

        private static DateTime ToUtc(DateTime time)
        {
            return time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : DateTime.SpecifyKind(time, DateTimeKind.Utc);
        }

        private static DateTime? ToUtc(DateTimeOffset? time)
        {
            return time.HasValue ? time.Value.UtcDateTime : (DateTime?)null;
        }
    }

    public class CronTrigger : Trigger
    {
        public CronTrigger(string name, string group, string cronExpression)
            : base(new Q3Triggers.CronTriggerImpl(name, group, cronExpression))
        {
        }
    }

    public class SimpleTrigger : Trigger
    {
        internal SimpleTrigger(TimeSpan repeatInterval)
            : base(new Q3Triggers.SimpleTriggerImpl(Guid.NewGuid().ToString(), null, DateTimeOffset.UtcNow, null, Q3Triggers.SimpleTriggerImpl.RepeatIndefinitely, repeatInterval))
        {
        }
    }

    public static class TriggerUtils
    {
        /// <summary>
        /// A trigger that fires now and then every intervalInSeconds, without end.
        /// </summary>
        public static Trigger MakeSecondlyTrigger(int intervalInSeconds)
        {
            return new SimpleTrigger(TimeSpan.FromSeconds(intervalInSeconds));
        }
    }
}
