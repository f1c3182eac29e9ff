// Stand-in for the Quartz.NET 1.x scheduler API that Jalnevia.Scheduler calls, written from its
// callers; each call is handed on to the served Quartz 3 (extern alias Q3) and waited for.
extern alias Q3;
using System;
using System.Collections;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Quartz.Spi;
using Q = Q3::Quartz;

namespace Quartz
{
    public interface IScheduler
    {
        void Start();
        void Standby();
        void Shutdown(bool waitForJobsToComplete);
        void AddGlobalJobListener(IJobListener jobListener);
        void AddGlobalTriggerListener(ITriggerListener triggerListener);
        void AddJob(JobDetail jobDetail, bool replace);
        DateTime ScheduleJob(Trigger trigger);
        void TriggerJob(string jobName, string groupName, JobDataMap data);
        bool IsTriggerGroupPaused(string groupName);
        void PauseTriggerGroup(string groupName);
        void ResumeTriggerGroup(string groupName);
        void PauseAll();
        void ResumeAll();
        IList GetCurrentlyExecutingJobs();
    }

    internal class StdScheduler : IScheduler
    {
        private readonly Q.IScheduler inner;
        private readonly JobFactory jobFactory = new JobFactory();

        internal StdScheduler(Q.IScheduler inner)
        {
            this.inner = inner;
            inner.JobFactory = jobFactory;
        }

        internal static T Wait<T>(Task<T> task)
        {
            return task.GetAwaiter().GetResult();
        }

        public void Start()
        {
            inner.Start().GetAwaiter().GetResult();
        }

        public void Standby()
        {
            inner.Standby().GetAwaiter().GetResult();
        }

        public void Shutdown(bool waitForJobsToComplete)
        {
            inner.Shutdown(waitForJobsToComplete).GetAwaiter().GetResult();
        }

        public void AddGlobalJobListener(IJobListener jobListener)
        {
            inner.ListenerManager.AddJobListener(new JobListenerAdapter(jobListener));
        }

        public void AddGlobalTriggerListener(ITriggerListener triggerListener)
        {
            inner.ListenerManager.AddTriggerListener(new TriggerListenerAdapter(triggerListener));
        }

        public void AddJob(JobDetail jobDetail, bool replace)
        {
            Q.IJobDetail job = Q.JobBuilder.Create<JobAdapter>()
                .WithIdentity(jobDetail.Name, jobDetail.Group)
                .WithDescription(jobDetail.Description)
                .StoreDurably(jobDetail.Durable)
                .Build();
            lock (jobFactory.Jobs)
            {
                jobFactory.Jobs[job.Key] = jobDetail;
            }
            inner.AddJob(job, replace).GetAwaiter().GetResult();
        }

        public DateTime ScheduleJob(Trigger trigger)
        {
            return Wait(inner.ScheduleJob(trigger.Inner)).UtcDateTime;
        }

        public void TriggerJob(string jobName, string groupName, JobDataMap data)
        {
            var map = new Q.JobDataMap();
            foreach (DictionaryEntry entry in data)
            {
                map.Put((string)entry.Key, entry.Value);
            }
            inner.TriggerJob(new Q.JobKey(jobName, groupName), map).GetAwaiter().GetResult();
        }

        public bool IsTriggerGroupPaused(string groupName)
        {
            return Wait(inner.IsTriggerGroupPaused(groupName));
        }

        public void PauseTriggerGroup(string groupName)
        {
            inner.PauseTriggers(Q.Impl.Matchers.GroupMatcher<Q.TriggerKey>.GroupEquals(groupName)).GetAwaiter().GetResult();
        }

        public void ResumeTriggerGroup(string groupName)
        {
            inner.ResumeTriggers(Q.Impl.Matchers.GroupMatcher<Q.TriggerKey>.GroupEquals(groupName)).GetAwaiter().GetResult();
        }

        public void PauseAll()
        {
            inner.PauseAll().GetAwaiter().GetResult();
        }

        public void ResumeAll()
        {
            inner.ResumeAll().GetAwaiter().GetResult();
        }

        public IList GetCurrentlyExecutingJobs()
        {
            return Wait(inner.GetCurrentlyExecutingJobs()).Select(JobExecutionContext.Of).ToList();
        }
    }
}

namespace Quartz.Spi
{
    public interface IThreadPool
    {
        void Initialize();
    }

    public interface IJobStore
    {
    }
}

namespace Quartz.Simpl
{
    public class SimpleThreadPool : IThreadPool
    {
        internal readonly Q3::Quartz.Simpl.DefaultThreadPool Inner;

        /// <summary>
        /// Runs at most threadCount jobs at once; Quartz 3's pool has no thread priority.
        /// </summary>
        public SimpleThreadPool(int threadCount, ThreadPriority threadPriority)
        {
            // threadPriority is ignored here, so jobs run at the Quartz 3 pool's default priority.
            // The 1.x SimpleThreadPool gives its worker threads the priority passed in.
            Inner = new Q3::Quartz.Simpl.DefaultThreadPool { MaxConcurrency = threadCount };
        }

        public void Initialize()
        {
            Inner.Initialize();
        }
    }

    public class RAMJobStore : IJobStore
    {
        internal readonly Q3::Quartz.Simpl.RAMJobStore Inner = new Q3::Quartz.Simpl.RAMJobStore();
    }
}

namespace Quartz.Impl
{
    public class DirectSchedulerFactory
    {
        public static readonly DirectSchedulerFactory Instance = new DirectSchedulerFactory();

        private DirectSchedulerFactory()
        {
        }

        public void CreateScheduler(IThreadPool threadPool, IJobStore jobStore)
        {
            Q3::Quartz.Impl.DirectSchedulerFactory.Instance.CreateScheduler(((Simpl.SimpleThreadPool)threadPool).Inner, ((Simpl.RAMJobStore)jobStore).Inner);
        }

        public IScheduler GetScheduler()
        {
            // Each call builds a new StdScheduler, which sets a fresh, empty JobFactory on the
            // Quartz 3 scheduler, so JobDetails added through an earlier wrapper are not in it.
            // The 1.x factory hands back the same scheduler it created each time.
            return new StdScheduler(StdScheduler.Wait(Q3::Quartz.Impl.DirectSchedulerFactory.Instance.GetScheduler()));
        }
    }
}
