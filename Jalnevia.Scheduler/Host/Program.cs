namespace Jalnevia.Scheduler.Host
{
    /// <summary>
    /// Without arguments it runs the scheduler service; "/task /name:X [/type:Manual] [/key:value]"
    /// runs one configured task and exits 0 when it succeeded.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            return SchedulerHelper.Entry(args);
        }
    }
}
