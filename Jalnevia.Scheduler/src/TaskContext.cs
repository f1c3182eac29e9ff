/*
 * Carries what a task run needs: how the run was started, the task name, its parameters and a
 * logger. The values are set once through the internal constructor and exposed read-only. Whether
 * the parameter collection itself can change is controlled separately by ParameterCollection.
 */
namespace Jalnevia.Scheduler
{
    /// <summary>
    /// 为任务执行提供一些必须的上下文
    /// </summary>
    public class TaskContext
    {
        internal TaskContext(ExecuteType executeType,string name,ParameterCollection parameters, LogManager logger)
        {
            ExecuteType = executeType;
            Name = name;
            Parameters = parameters;
            Logger = logger;
        }
                
        /// <summary>
        /// 获取此次执行的任务类型
        /// </summary>
        public ExecuteType ExecuteType { get; private set; }
        
        /// <summary>
        /// 获取任务的名称
        /// </summary>
        public string Name { get; private set;}
        
        /// <summary>
        /// 获取任务的参数
        /// </summary>
        public ParameterCollection Parameters { get; private set; }

        /// <summary>
        /// 日志记录器
        /// </summary>
        public LogManager Logger { get; private set; }
    }
}
