using Contracts.Services;
using Contracts.Validation;

namespace Server.Services.Replication
{
    /// <summary>
    /// Adds signed receiving, which reports problems through an ErrorList, and per-target update
    /// generation to IReplicationService.
    /// </summary>
    public interface IServerReplicationService : IReplicationService
    {
        /// <summary>
        /// Принимает обновление, проверяет цифровую подпись и ставит в обработку
        /// </summary>
        ErrorList SercuredReceiveUpdate(string sender, byte[] data);

        /// <summary>
        /// Генерирует обновление уникальное обновление для целевого сервера. Отличается от обычного GenerateUpdate дополнительным заголовком
        /// </summary>
        GeneratedUpdateExt GenerateUpdateExt(long forServerId);
    }
}
