namespace Server.Services.Replication
{
    /// <summary>
    /// Сервис обработки входящих обновлений, он осуществялет распаковку и распаковку обновлений
    /// </summary>
    public interface IUpdatesQueueService
    {
        /// <summary>
        /// Сохраняет полученное обновление во входящую очередь
        /// </summary>
        void Enqueue(string sender, byte[] data);
    }
}
