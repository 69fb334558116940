namespace Server.Services.Interfaces
{
    /// <summary>
    /// Фоновое формирование отчётов по заданиям из таблицы REPORT_JOB.
    /// </summary>
    public interface IReportJobExecutor
    {
        void Run();
        void Tick();
    }
}
