// Stand-in for the Quartz.NET 1.x job types that Jalnevia.Scheduler calls, written from its
// callers; each hands its work on to the served Quartz 3 (extern alias Q3).
extern alias Q3;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Q = Q3::Quartz;

namespace Quartz
{
    public interface IJob
    {
        void Execute(JobExecutionContext context);
    }

    public class JobDetail
    {
        public JobDetail(string name, Type jobType)
        {
            // Name and JobType are stored without checks here. The Quartz.NET 1.x JobDetail throws
            // ArgumentException for an empty name or a type that is not an IJob, whereas here a
            // wrong type fails only at the cast in JobFactory.NewJob.
            Name = name;
            JobType = jobType;
            Group = "DEFAULT";
        }

        public string Name { get; set; }
        public string Group { get; set; }
        public string Description { get; set; }
        public bool Durable { get; set; }
        public Type JobType { get; set; }
    }

    public class JobDataMap : Hashtable
    {
    }

    public class JobExecutionException : Exception
    {
        public JobExecutionException(string message, Exception cause) : base(message, cause)
        {
        }
    }

    public enum SchedulerInstruction
    {
        NoInstruction,
        ReExecuteJob,
        SetTriggerComplete,
        DeleteTrigger,
        SetAllJobTriggersComplete,
        SetTriggerError,
        SetAllJobTriggersError
    }

    /// <summary>
    /// One firing of a job. There is one for each Quartz 3 context, kept inside it, so that the
    /// listeners and the job see the same data map and result.
    /// </summary>
    public class JobExecutionContext
    {
        private readonly Q.IJobExecutionContext inner;

        private JobExecutionContext(Q.IJobExecutionContext inner)
        {
            this.inner = inner;
            MergedJobDataMap = new JobDataMap();
            foreach (var pair in inner.MergedJobDataMap)
            {
                MergedJobDataMap[pair.Key] = pair.Value;
            }
        }

        internal static JobExecutionContext Of(Q.IJobExecutionContext inner)
        {
            lock (inner)
            {
                var context = inner.Get(typeof(JobExecutionContext)) as JobExecutionContext;
                if (context == null)
                {
                    context = new JobExecutionContext(inner);
                    inner.Put(typeof(JobExecutionContext), context);
                }
                return context;
            }
        }

        public JobDetail JobDetail
        {
            get { return ((JobAdapter)inner.JobInstance).Detail; }
        }

        public IJob JobInstance
        {
            get { return ((JobAdapter)inner.JobInstance).Job; }
        }

        public JobDataMap MergedJobDataMap { get; private set; }

        public object Result
        {
            get { return inner.Result; }
            set { inner.Result = value; }
        }

        public TimeSpan JobRunTime
        {
            get { return inner.JobRunTime; }
        }
    }

    public interface IJobListener
    {
        string Name { get; }
        void JobToBeExecuted(JobExecutionContext context);
        void JobExecutionVetoed(JobExecutionContext context);
        void JobWasExecuted(JobExecutionContext context, JobExecutionException jobException);
    }

    public interface ITriggerListener
    {
        string Name { get; }
        void TriggerFired(Trigger trigger, JobExecutionContext context);
        bool VetoJobExecution(Trigger trigger, JobExecutionContext context);
        void TriggerMisfired(Trigger trigger);
        void TriggerComplete(Trigger trigger, JobExecutionContext context, SchedulerInstruction triggerInstructionCode);
    }

    /// <summary>
    /// The Quartz 3 job that runs a 1.x job: the instance that the job factory made for one firing.
    /// </summary>
    internal class JobAdapter : Q.IJob
    {
        internal readonly JobDetail Detail;
        internal readonly IJob Job;

        internal JobAdapter(JobDetail detail, IJob job)
        {
            Detail = detail;
            Job = job;
        }

        public Task Execute(Q.IJobExecutionContext context)
        {
            Job.Execute(JobExecutionContext.Of(context));
            return Task.CompletedTask;
        }
    }

    internal class JobFactory : Q.Spi.IJobFactory
    {
        internal readonly Dictionary<Q.JobKey, JobDetail> Jobs = new Dictionary<Q.JobKey, JobDetail>();

        public Q.IJob NewJob(Q.Spi.TriggerFiredBundle bundle, Q.IScheduler scheduler)
        {
            JobDetail detail;
            lock (Jobs)
            {
                detail = Jobs[bundle.JobDetail.Key];
            }
            return new JobAdapter(detail, (IJob)Activator.CreateInstance(detail.JobType));
        }

        public void ReturnJob(Q.IJob job)
        {
        }
    }

    internal class JobListenerAdapter : Q.IJobListener
    {
        private readonly IJobListener listener;

        internal JobListenerAdapter(IJobListener listener)
        {
            this.listener = listener;
        }

        public string Name
        {
            get { return listener.Name; }
        }

        public Task JobToBeExecuted(Q.IJobExecutionContext context, CancellationToken cancellationToken = default(CancellationToken))
        {
            listener.JobToBeExecuted(JobExecutionContext.Of(context));
            return Task.CompletedTask;
        }

        public Task JobExecutionVetoed(Q.IJobExecutionContext context, CancellationToken cancellationToken = default(CancellationToken))
        {
            listener.JobExecutionVetoed(JobExecutionContext.Of(context));
            return Task.CompletedTask;
        }

        public Task JobWasExecuted(Q.IJobExecutionContext context, Q.JobExecutionException jobException, CancellationToken cancellationToken = default(CancellationToken))
        {
            listener.JobWasExecuted(JobExecutionContext.Of(context), jobException == null ? null : new JobExecutionException(jobException.Message, jobException));
            return Task.CompletedTask;
        }
    }

    internal class TriggerListenerAdapter : Q.ITriggerListener
    {
        private readonly ITriggerListener listener;

        internal TriggerListenerAdapter(ITriggerListener listener)
        {
            this.listener = listener;
        }

        public string Name
        {
            get { return listener.Name; }
        }

        public Task TriggerFired(Q.ITrigger trigger, Q.IJobExecutionContext context, CancellationToken cancellationToken = default(CancellationToken))
        {
            listener.TriggerFired(new Trigger(trigger), JobExecutionContext.Of(context));
            return Task.CompletedTask;
        }

        public Task<bool> VetoJobExecution(Q.ITrigger trigger, Q.IJobExecutionContext context, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(listener.VetoJobExecution(new Trigger(trigger), JobExecutionContext.Of(context)));
        }

        public Task TriggerMisfired(Q.ITrigger trigger, CancellationToken cancellationToken = default(CancellationToken))
        {
            listener.TriggerMisfired(new Trigger(trigger));
            return Task.CompletedTask;
        }

        public Task TriggerComplete(Q.ITrigger trigger, Q.IJobExecutionContext context, Q.SchedulerInstruction triggerInstructionCode, CancellationToken cancellationToken = default(CancellationToken))
        {
            listener.TriggerComplete(new Trigger(trigger), JobExecutionContext.Of(context),
                (SchedulerInstruction)Enum.Parse(typeof(SchedulerInstruction), triggerInstructionCode.ToString()));
            return Task.CompletedTask;
        }
    }
}
