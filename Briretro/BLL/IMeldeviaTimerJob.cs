namespace Briretro.BLL
{
    /// <summary>
    /// A job that the timer-job runner runs every DefaultIntervalInMinutes, started with the application.
    /// </summary>
    public interface IMeldeviaTimerJob
    {
        string Name { get; }
        int TimeoutAfterHoursDefaultValue { get; }
        int DefaultIntervalInMinutes { get; }
        /// <summary>
        /// One run of the job; it is called again each interval.
        /// </summary>
        void Execute();
    }
}
