namespace Jalnevia.Scheduler
{
    /// <summary>
    /// 任务执行接口
    /// </summary>
    public interface ITask
    {
        /// <summary>
        /// 执行
        /// </summary>
        void Execute(TaskContext context);
    }
}
