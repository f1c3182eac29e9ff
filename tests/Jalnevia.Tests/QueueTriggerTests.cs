/*
 * Tests triggering tasks through message queues. A scheduler host started with two queue paths
 * must run the "Queued" task for a message on either queue, with the message's parameters
 * replacing the configured one. Client.TriggerByQueue must also refuse a reserved "name" parameter
 * or an empty path or task name.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using Jalnevia.Scheduler;
using Xunit;

namespace Jalnevia.Tests
{
    /// <summary>Needs a RabbitMQ server on localhost, which Mono's System.Messaging uses.</summary>
    public class QueueTriggerTests
    {
        [Fact]
        public void AMessageOnEitherQueueRunsTheTaskWithItsParameters()
        {
            // A fresh GUID gives queue names that only this run uses.
            string id = Guid.NewGuid().ToString("N");
            string first = @".\private$\jalnevia-" + id + "-1", second = @".\private$\jalnevia-" + id + "-2";
            // Two paths joined with ";" are passed as TriggerQueuePaths. The Queued task has no
            // trigger of its own, so only queue messages run it.
            using (var host = SchedulerFixture.Start(SchedulerFixture.Task("Queued", "", "greeting", "configured"), "", first + ";" + second))
            {
                Assert.True(host.WaitFor("started"), host.Output);
                // A run has ended once the host logs its trigger's completion; a message that
                // comes before that finds the task running and is vetoed.
                Func<string, int, bool> ran = (text, runs) => SpinWait.SpinUntil(() => host.Log("Queued").Contains(text)
                    && Regex.Matches(host.Output, @"\[TriggerComplete\]").Count == runs, 20000);

                // Messages alternate between the two queues. Each one waits until the run count
                // reaches 1, 2 and then 3, so the next message is sent only after the previous run
                // has completed.
                Client.TriggerByQueue(first, "Queued", new Dictionary<string, string> { ["greeting"] = "one" });
                Assert.True(ran("Queued (Message) says: one", 1), host.Output);
                Client.TriggerByQueue(second, "Queued", new Dictionary<string, string> { ["greeting"] = "two" });
                Assert.True(ran("Queued (Message) says: two", 2), host.Output);
                Client.TriggerByQueue(first, "Queued", new Dictionary<string, string> { ["greeting"] = "three" });
                Assert.True(ran("Queued (Message) says: three", 3), host.Output);
            }
        }

        [Fact]
        public void ANameParameterOrAnEmptyPathOrNameIsRefused()
        {
            // A "name" key among the parameters gives ArgumentOutOfRangeException. An empty path
            // or task name gives ArgumentNullException.
            Assert.Throws<ArgumentOutOfRangeException>(() => Client.TriggerByQueue(@".\private$\q", "T", new Dictionary<string, string> { ["name"] = "x" }));
            Assert.Throws<ArgumentNullException>(() => Client.TriggerByQueue("", "T"));
            Assert.Throws<ArgumentNullException>(() => Client.TriggerByQueue(@".\private$\q", ""));
        }
    }
}
