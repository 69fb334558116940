/*
 * Empty remote endpoint; a successful call alone tells a client the server is reachable.
 */
using Contracts.Services;

namespace Server.Remoting
{
    public class PingService:IPingService
    {
        /// <summary>
        /// Чтобы проверить связь с сервером дёргаем этот востребованный сервис через каждые N секунд
        /// </summary>
        public void Ping()
        {
        }
    }
}
