namespace Jalnevia.Service {
    /// <summary>
    /// What a running service is handed: its name and settings, its log and the HTTP monitor.
    /// LogManager and Logger are the same log; ServiceName and Setting.ServiceName the same name.
    /// </summary>
    public class ServiceContext {
        internal ServiceContext(ServiceSetting setting, LogManager logManager, HttpMonitor httpMonitor) {
            Setting = setting;
            LogManager = logManager;
            HttpMonitor = httpMonitor;
        }

        public ServiceSetting Setting { get; private set; }
        public LogManager LogManager { get; private set; }
        public HttpMonitor HttpMonitor { get; private set; }

        public string ServiceName {
            get { return Setting.ServiceName; }
        }

        public LogManager Logger {
            get { return LogManager; }
        }
    }

    public class ServiceSetting {
        internal ServiceSetting(string serviceName) {
            ServiceName = serviceName;
        }

        public string ServiceName { get; private set; }
    }
}
