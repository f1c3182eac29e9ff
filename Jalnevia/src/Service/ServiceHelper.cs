using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Jalnevia.Service {
    /// <summary>
    /// Runs a program's service: the IService class of the program (else of a loaded library
    /// that builds on this framework) is created, initialized when it has
    /// Initialize(ServiceContext), started, and served on the HttpPort appSetting until Ctrl+C;
    /// then it is stopped and disposed.
    /// </summary>
    public static class ServiceHelper {
        public static int Entry(string[] args) {
            Assembly entry = Assembly.GetEntryAssembly();
            string framework = typeof(IService).Assembly.GetName().Name;
            Type type = new[] { entry }
                .Concat(AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetReferencedAssemblies().Any(n => n.Name == framework)))
                .Select(FindService).FirstOrDefault(t => t != null);
            string serviceName = ConfigHelper.GetSetting("ServiceName", entry.GetName().Name);
            using (var logManager = new LogManager(serviceName) { ToConsole = true })
            using (var httpMonitor = new HttpMonitor(logManager)) {
                if (type == null) {
                    logManager.Error.WriteTimeLine("{0} holds no IService class", entry.GetName().Name);
                    return Environment.ExitCode = 1;
                }
                var context = new ServiceContext(new ServiceSetting(serviceName), logManager, httpMonitor);
                object service = null;
                try {
                    service = Activator.CreateInstance(type);
                    Call(service, "Initialize", context);
                    ((IService)service).Start(context);
                    int httpPort = ConfigHelper.GetSettingAsInt("HttpPort", 0);
                    if (httpPort > 0) {
                        httpMonitor.Start(httpPort, httpContext => HttpProcess(service, context, httpContext));
                    }
                }
                catch (Exception ex) {
                    logManager.Exception(ex);
                    Dispose(service);
                    return Environment.ExitCode = 1;
                }
                logManager.Message.WriteTimeLine("{0} started, Ctrl+C stops it", serviceName);
                WaitForCtrlC();
                try {
                    ((IService)service).Stop(context);
                }
                finally {
                    Dispose(service);
                }
                logManager.Message.WriteTimeLine("{0} stopped", serviceName);
            }
            // Threads that libraries leave running, such as the receivers and connections of
            // Mono's message queues, must not keep the stopped service's process alive.
            Environment.Exit(0);
            return 0;
        }

        /// <summary>
        /// Mono raises CancelKeyPress only while a terminal is attached, so there SIGINT is
        /// awaited through Mono.Posix, which Mono always carries.
        /// </summary>
        private static void WaitForCtrlC() {
            Type signalType = Type.GetType("Mono.Unix.UnixSignal, Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
            if (signalType != null) {
                object sigint = Enum.Parse(signalType.Assembly.GetType("Mono.Unix.Native.Signum"), "SIGINT");
                ((WaitHandle)Activator.CreateInstance(signalType, sigint)).WaitOne();
                return;
            }
            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => {
                e.Cancel = true;
                stopped.Set();
            };
            stopped.WaitOne();
        }

        private static Type FindService(Assembly assembly) {
            return assembly.GetTypes().FirstOrDefault(t => t.IsClass && !t.IsAbstract && typeof(IService).IsAssignableFrom(t));
        }

        /// <summary>
        /// An IHttpService answers every request itself; another service answers a request that
        /// has an action value with HttpAction(action, context, httpContext) and any other with its
        /// Status(context, queryString) page.
        /// </summary>
        private static HttpStatusCode HttpProcess(object service, ServiceContext context, HttpServerContext httpContext) {
            var httpService = service as IHttpService;
            if (httpService != null) {
                return httpService.HttpProcess(httpContext);
            }
            string action = httpContext.QueryString["action"];
            if (!string.IsNullOrEmpty(action)) {
                return (HttpStatusCode)Call(service, "HttpAction", action, context, httpContext);
            }
            httpContext.Content = (string)Call(service, "Status", context, httpContext.QueryString);
            return httpContext.Content == null ? HttpStatusCode.NotFound : HttpStatusCode.OK;
        }

        private static object Call(object service, string name, params object[] args) {
            MethodInfo method = service.GetType().GetMethod(name, args.Select(a => a.GetType()).ToArray());
            try {
                return method == null ? null : method.Invoke(service, args);
            }
            catch (TargetInvocationException ex) {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        private static void Dispose(object service) {
            var disposable = service as IDisposable;
            if (disposable != null) {
                disposable.Dispose();
            }
        }
    }
}
