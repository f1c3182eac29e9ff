/*
 * Runs the scheduler host as a separate process on port 18090 with a generated Scheduler.config,
 * and tests it from outside. The checks cover task logs, the HTTP actions, the status page and its
 * WebSocket feed, Client.Trigger, and single runs from the command line with their exit codes.
 * SchedulerFixture starts one host that all SchedulerTests share, so its triggered tasks keep
 * firing during every test and the tests share its logs and pause state. StatusFeed queues pushed
 * status objects on a background thread for tests to wait on. SchedulerCommandLineTests start
 * their own short-lived hosts with the same settings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Jalnevia.Scheduler;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jalnevia.Tests
{
    public sealed class SchedulerFixture : IDisposable
    {
        public const string Url = "http://127.0.0.1:18090/";
        public const string Host = "Jalnevia.Scheduler.Host.exe";
        const string SampleTask = "Jalnevia.Scheduler.Host.SampleTask, Jalnevia.Scheduler.Host";

        /// <summary>
        /// Tick and Long fire every second by interval and Cron every second by cron expression.
        /// Manual and Stuck have no trigger and run only when asked. Going by the veto and kill
        /// tests, the seconds value sets how long SampleTask runs: 3 s keeps Long busy through its
        /// next firing, and 60 s keeps Stuck running until it is killed.
        /// </summary>
        public readonly ServerProcess Server = Start(
            Task("Tick", "<trigger type=\"Interval\" value=\"00:00:01\" />", "greeting", "a \"b\" c\\")
            + Task("Cron", "<trigger type=\"Cron\" value=\"* * * * * ?\" />", "greeting", "cron")
            + Task("Long", "<trigger type=\"Interval\" value=\"00:00:01\" />", "seconds", "3")
            + Task("Manual", "", "greeting", "default")
            + Task("Stuck", "", "seconds", "60"));

        /// <summary>
        /// Only the parameter value is HTML-encoded, so quotes in it stay valid inside the XML
        /// attribute. The name, type and trigger are inserted as given.
        /// </summary>
        public static string Task(string name, string trigger, string key, string value, string type = SampleTask) =>
            $"<task name=\"{name}\" type=\"{type}\"><parameters><parameter key=\"{key}\" value=\"{WebUtility.HtmlEncode(value)}\" /></parameters><triggers>{trigger}</triggers></task>";

        /// <summary>
        /// The config XML is handed to ServerProcess under the path Config/Scheduler.config, with
        /// every task placed in one group. queuePaths is left empty when no queue is watched.
        /// </summary>
        public static ServerProcess Start(string tasks, string args = "", string queuePaths = "") => new ServerProcess(Host,
            new Dictionary<string, string> { ["HttpPort"] = "18090", ["TriggerQueuePaths"] = queuePaths }, args,
            new Dictionary<string, string> { [Path.Combine("Config", "Scheduler.config")] = "<configuration><settings /><tasks><group description=\"Tests\">" + tasks + "</group></tasks></configuration>" });

        public SchedulerFixture()
        {
            // The host's output serves as the failure message if "started" never appears.
            Assert.True(Server.WaitFor("started"), Server.Output);
        }

        public string Log(string name) => Server.Log(name);

        public void Dispose() => Server.Dispose();
    }

    /// <summary>The status page's WebSocket, read as the page reads it.</summary>
    sealed class StatusFeed : IDisposable
    {
        readonly ClientWebSocket socket = new ClientWebSocket();
        public readonly BlockingCollection<JObject> Messages = new BlockingCollection<JObject>();

        public StatusFeed()
        {
            // The connection is made synchronously, so messages the server sends on connect are
            // already queued by the time a test reads them.
            socket.ConnectAsync(new Uri("ws://127.0.0.1:18090/"), CancellationToken.None).Wait();
            new Thread(() =>
            {
                var buffer = new byte[65536];
                try
                {
                    while (true)
                    {
                        // A message can arrive in several frames, so frames are appended until
                        // EndOfMessage.
                        var text = new StringBuilder();
                        WebSocketReceiveResult result;
                        do
                        {
                            result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
                            text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                        } while (!result.EndOfMessage);
                        // A close frame ends the loop, and any receive or parse exception also
                        // ends it without notice.
                        if (result.MessageType == WebSocketMessageType.Close) break;
                        var token = JToken.Parse(text.ToString());
                        // The server sends either one object or an array of them, and each object
                        // is queued separately, in order.
                        foreach (JObject item in token is JArray ? (IEnumerable<JToken>)token.Children() : new[] { token }) Messages.Add(item);
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>The next message about the task that matches, within 20 seconds.</summary>
        public JObject Next(string name, Func<JObject, bool> match)
        {
            var until = DateTime.UtcNow.AddSeconds(20);
            JObject item;
            // Each wait uses only what is left of the 20 seconds, clamped at zero, because TryTake
            // throws on a negative timeout. Messages that don't match are dropped, so later calls
            // never see them.
            while (Messages.TryTake(out item, until - DateTime.UtcNow > TimeSpan.Zero ? until - DateTime.UtcNow : TimeSpan.Zero))
                if ((string)item["Name"] == name && match(item)) return item;
            throw new TimeoutException("no such status of " + name);
        }

        /// <summary>The status of the task once its next run has started and ended.</summary>
        public JObject RunOf(string name)
        {
            // Waiting for Running first means a Waiting status from before the run is not taken as
            // its end.
            Next(name, m => (string)m["Status"] == "Running");
            return Next(name, m => (string)m["Status"] == "Waiting");
        }

        public void Dispose() => socket.Dispose();
    }

    public class SchedulerTests : IClassFixture<SchedulerFixture>
    {
        readonly SchedulerFixture fixture;

        public SchedulerTests(SchedulerFixture fixture)
        {
            this.fixture = fixture;
        }

        static string Get(string query) => new WebClient().DownloadString(SchedulerFixture.Url + query);

        static HttpStatusCode StatusOf(string query)
        {
            // GetResponse throws WebException for error codes such as 404, so the code is read
            // from the exception's response instead.
            try { return ((HttpWebResponse)WebRequest.Create(SchedulerFixture.Url + query).GetResponse()).StatusCode; }
            catch (WebException ex) { return ((HttpWebResponse)ex.Response).StatusCode; }
        }

        [Fact]
        public void TasksRunOnTheirTriggersInChildProcessesAndARunningTaskVetoesTheNext()
        {
            // Waits up to 20 s until Long logs a successful run and Cron logs an automatic one.
            // The Tick log must show its quotes and backslash both JSON-escaped in the parameter
            // line and raw in the task's output. The veto line shows that a firing found Long
            // still running.
            Assert.True(SpinWait.SpinUntil(() => fixture.Log("Long").Contains("任务执行成功") && fixture.Log("Cron").Contains("执行方式:Auto"), 20000), fixture.Server.Output);
            Assert.Contains("任务参数:{\"greeting\":\"a \\\"b\\\" c\\\\\"}", fixture.Log("Tick"));
            Assert.Contains("Tick (Auto) says: a \"b\" c\\", fixture.Log("Tick"));
            Assert.Contains("Veto scheduler job", fixture.Server.Output);
        }

        [Fact]
        public void StatusPageAndFeedListEveryTaskAndFollowItsRuns()
        {
            string page = Get("status.html");
            // The page must build its socket URL from location.host and contain no unreplaced
            // "{custom" placeholder.
            Assert.Contains("new WebSocket('ws://' + location.host + '/')", page);
            Assert.DoesNotContain("{custom", page);

            using (var feed = new StatusFeed())
            {
                // On connect the feed first sends a PauseStatus message, then one message per task
                // in configuration order. names is lazy, so its five Takes happen when
                // Assert.Equal enumerates it.
                var first = feed.Messages.Take();
                Assert.Equal("PauseStatus", (string)first["t"]);
                var names = Enumerable.Range(0, 5).Select(i => (string)feed.Messages.Take()["Name"]);
                Assert.Equal(new[] { "Tick", "Cron", "Long", "Manual", "Stuck" }, names);

                var done = feed.RunOf("Long");
                Assert.NotEqual("", (string)done["NextExecuteTime"]);
                Assert.Equal("Success", (string)done["LastExecuteResult"]);
                Assert.NotEqual("", (string)done["LastElapsedTime"]);
            }
        }

        [Fact]
        public void PauseResumeAndPauseAllReachTheTasks()
        {
            using (var feed = new StatusFeed())
            {
                Assert.Equal("ok", Get("?action=pause&name=Cron"));
                // PauseStatus 1 means paused and 0 means running, going by these waits.
                feed.Next("Cron", m => (int)m["PauseStatus"] == 1);
                Assert.Equal("ok", Get("?action=resume&name=Cron"));
                feed.Next("Cron", m => (int)m["PauseStatus"] == 0);

                // After pauseall, resuming Tick alone must clear its pause. A second pauseall is
                // then undone by resumeall.
                Assert.Equal("ok", Get("?action=pauseall"));
                feed.Next("Tick", m => (int)m["PauseStatus"] == 1);
                Assert.Equal("ok", Get("?action=resume&name=Tick"));
                feed.Next("Tick", m => (int)m["PauseStatus"] == 0);
                Assert.Equal("ok", Get("?action=pauseall"));
                feed.Next("Tick", m => (int)m["PauseStatus"] == 1);
                Assert.Equal("ok", Get("?action=resumeall"));
                feed.Next("Tick", m => (int)m["PauseStatus"] == 0);
            }
        }

        [Fact]
        public void TriggerExecuteAndClientTriggerRunTheTask()
        {
            using (var feed = new StatusFeed())
            {
                string message;
                // Client.Trigger returns true and puts the server's reply "ok" in message.
                Assert.True(Client.Trigger(SchedulerFixture.Url, "Manual", out message));
                Assert.Equal("ok", message);
                feed.RunOf("Manual");
                Assert.Contains("开始执行任务:Manual，执行方式:Trigger", fixture.Log("Manual"));

                // The manual form lists each configured parameter with its value. Posting
                // greeting=from+the+form to execute runs the task with the decoded value.
                string form = Get("?action=manual&name=Manual");
                Assert.Contains("<form method=\"post\" action=\"?action=execute&amp;name=Manual\">", form);
                Assert.Contains("greeting:<input type=\"text\" name=\"greeting\" value=\"default\" />", form);
                Assert.Contains("Send Command OK", new WebClient().UploadString(SchedulerFixture.Url + "?action=execute&name=Manual", "greeting=from+the+form"));
                feed.RunOf("Manual");
                Assert.Contains("Manual (Manual) says: from the form", fixture.Log("Manual"));
            }
            string error;
            // Nothing listens on port 18099, so Trigger must return false with an error text in
            // place of "ok".
            Assert.False(Client.Trigger("http://127.0.0.1:18099/", "Manual", out error));
            Assert.NotEqual("ok", error);
        }

        [Fact]
        public void KillAndKillAllEndARunningChild()
        {
            using (var feed = new StatusFeed())
            {
                // The same steps run once for each kill action. Stuck's 60-second run must end
                // early with Failed as its result.
                foreach (string kill in new[] { "?action=kill&name=Stuck", "?action=killall" })
                {
                    Get("?action=trigger&name=Stuck");
                    feed.Next("Stuck", m => (string)m["Status"] == "Running");
                    Assert.Equal("ok", Get(kill));
                    Assert.Equal("Failed", (string)feed.Next("Stuck", m => (string)m["Status"] == "Waiting")["LastExecuteResult"]);
                }
            }
        }

        /// <summary>
        /// An unknown action, pause without a name, and manual or execute for an unknown task all
        /// give 404.
        /// </summary>
        [Theory]
        [InlineData("?action=nothing")]
        [InlineData("?action=pause")]
        [InlineData("?action=manual&name=Nope")]
        [InlineData("?action=execute&name=Nope")]
        public void UnknownActionOrTaskIsNotFound(string query)
        {
            Assert.Equal(HttpStatusCode.NotFound, StatusOf(query));
        }
    }

    public class SchedulerCommandLineTests
    {
        /// <summary>
        /// Once has no triggers, so it runs only when named on the command line. It has two
        /// parameters so the test can check that overriding one keeps the other.
        /// </summary>
        const string Tasks = "<task name=\"Once\" type=\"Jalnevia.Scheduler.Host.SampleTask, Jalnevia.Scheduler.Host\"><parameters>"
            + "<parameter key=\"greeting\" value=\"configured\" /><parameter key=\"other\" value=\"kept\" /></parameters></task>";

        [Fact]
        public void RunsOneTaskWithOverriddenParametersAndExitsZero()
        {
            // /task runs the named task once and exits. /type sets the execution mode written to
            // the log, and the quoted /greeting argument, spaces included, replaces only that
            // parameter.
            using (var run = SchedulerFixture.Start(Tasks, "/task /name:Once /type:Manual \"/greeting:from the command line\""))
            {
                Assert.True(run.WaitForExit(), run.Output);
                Assert.Equal(0, run.ExitCode);
                Assert.Contains("执行方式:Manual", run.Output);
                Assert.Contains("任务参数:{\"greeting\":\"from the command line\",\"other\":\"kept\"}", run.Output);
            }
        }

        /// <summary>
        /// The cases are an unknown task name, a task told to fail, and /task with no name. Each
        /// must exit non-zero with its message.
        /// </summary>
        [Theory]
        [InlineData("/task /name:Nope", "未找到任务配置：Nope")]
        [InlineData("/task /name:Once /fail:true", "Once was asked to fail")]
        [InlineData("/task", "必须包含任务名称参数")]
        public void UnknownOrFailingTaskGivesANonZeroExit(string args, string message)
        {
            using (var run = SchedulerFixture.Start(Tasks, args))
            {
                Assert.True(run.WaitForExit(), run.Output);
                Assert.NotEqual(0, run.ExitCode);
                Assert.Contains(message, run.Output);
            }
        }

        [Fact]
        public void ATaskTypeThatDoesNotExistStopsTheStart()
        {
            // A task type that cannot be found must make the host exit non-zero before it ever
            // prints "started".
            using (var run = SchedulerFixture.Start(SchedulerFixture.Task("Bad", "", "k", "v", "No.Such.Task, Nowhere")))
            {
                Assert.True(run.WaitForExit(), run.Output);
                Assert.NotEqual(0, run.ExitCode);
                Assert.Contains("任务Bad的实现类型不存在。", run.Output);
                Assert.DoesNotContain("started", run.Output);
            }
        }
    }
}
