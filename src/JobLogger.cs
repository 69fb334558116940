/*
 * Records and reads background job messages through IJobLogDao, stamping each new one with the
 * local time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Contracts.DTO;
using DB.Dao.Interfaces;
using Server.Services.Interfaces;

namespace Server.Services
{
    /// <summary>
    /// Журнал фоновых заданий в таблице JOB_LOG.
    /// </summary>
    public class JobLogger : IJobLogger
    {
        public IJobLogDao JobLogDao { private get; set; }

        public void Log(string message)
        {
            JobLogDao.Save(new JobLog { Time = DateTime.Now, Message = message });
        }

        public IList<JobLog> Get(DateTime? from, DateTime? to, int? count)
        {
            return JobLogDao.Get(from, to, count);
        }

        public JobLog GetLast()
        {
            // Returns the single entry the DAO gives with no time bounds and a count of 1, or null
            // when it gives none.
            return JobLogDao.Get(null, null, 1).FirstOrDefault();
        }
    }
}
