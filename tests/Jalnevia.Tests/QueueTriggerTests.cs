using System;
using System.Collections.Generic;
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
            string id = Guid.NewGuid().ToString("N");
            string first = @".\private$\jalnevia-" + id + "-1", second = @".\private$\jalnevia-" + id + "-2";
            using (var host = SchedulerFixture.Start(SchedulerFixture.Task("Queued", "", "greeting", "configured"), "", first + ";" + second))
            {
                Assert.True(host.WaitFor("started"), host.Output);
                Func<string, bool> logged = text => SpinWait.SpinUntil(() => host.Log("Queued").Contains(text), 20000);

                Client.TriggerByQueue(first, "Queued", new Dictionary<string, string> { ["greeting"] = "one" });
                Assert.True(logged("Queued (Message) says: one"), host.Output);
                Client.TriggerByQueue(second, "Queued", new Dictionary<string, string> { ["greeting"] = "two" });
                Assert.True(logged("Queued (Message) says: two"), host.Output);
                Client.TriggerByQueue(first, "Queued", new Dictionary<string, string> { ["greeting"] = "three" });
                Assert.True(logged("Queued (Message) says: three"), host.Output);
            }
        }

        [Fact]
        public void ANameParameterOrAnEmptyPathOrNameIsRefused()
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => Client.TriggerByQueue(@".\private$\q", "T", new Dictionary<string, string> { ["name"] = "x" }));
            Assert.Throws<ArgumentNullException>(() => Client.TriggerByQueue("", "T"));
            Assert.Throws<ArgumentNullException>(() => Client.TriggerByQueue(@".\private$\q", ""));
        }
    }
}
