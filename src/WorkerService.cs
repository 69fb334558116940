/*
 * Worker service that returns a worker's ставки as DTOs inside a read-only transaction. It also
 * has a static helper that formats the audit text for a worker export.
 */
using System.Collections.Generic;
using System.Linq;
using Contracts.DTO.WorkerCard;
using Contracts.Services;
using DB.Dao.Interfaces;
using DB.Objects;
using DB.Services.Interfaces;
using Spring.Transaction.Interceptor;

namespace Server.Services
{
    /// <summary>
    /// Сервис сотрудников: их ставки.
    /// </summary>
    public class WorkerService : IWorkerService
    {
        public IWorkerDao WorkerDao { private get; set; }

        public IConverterService ConverterService { private get; set; }

        [Transaction(ReadOnly = true)]
        public IList<DtoStavka> GetStavka(long workerId)
        {
            // Each ставка from WorkerDao is converted inside the read-only transaction, before the
            // list is returned.
            return WorkerDao.GetStavkas(workerId).Select(s => ConverterService.ToDto(s)).ToList();
        }

        /// <summary>Сообщение аудита о выгрузке сотрудников: их число.</summary>
        public static string GetWorkerAuditMessage(IList<Worker> workers)
        {
            // Only the count goes into the message; for example, 12 workers give "Выгружено
            // сотрудников: 12".
            return string.Format("Выгружено сотрудников: {0}", workers.Count);
        }
    }
}
