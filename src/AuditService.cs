/*
 * Records audit events and lets callers read, export and clear the audit log, with storage left to
 * AuditDao. Save works out which organisation the event belongs to from the server type, takes the
 * time and user from the context where it can, and hands everything to the DAO. The export methods
 * get rows in one of three ways: a list the caller passes in, a filtered query or the whole log.
 * Each then writes them through SaveToFile and returns the number of rows written. ClearLog
 * deletes old rows and then records the clearing itself as a new event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Contracts;
using Contracts.Attributes;
using Contracts.DTO;
using Contracts.DTO.Dictionaries;
using Contracts.Services;
using DB.Dao.Interfaces;
using DB.Objects;
using Server.Services.Interfaces;
using Spring.Context;
using Spring.Transaction.Interceptor;

namespace Server.Services
{
    public class AuditService : IAuditService
    {

        #region Dependencies

        public IAuditDao AuditDao { private get; set; }
        public IServerContextService ContextService { private get; set; }
        public IOuService OuService { private get; set; }
        public IMuoService MuoService { private get; set; }

        #endregion

        public void Save(AuditEventType eventType)
        {
            Save(eventType, null);
        }

        /// <summary>
        /// Called by the one-argument overload with a null message, so message is optional for the
        /// DAO.
        /// </summary>
        public void Save(AuditEventType eventType, string message)
        {
            
            ApplicationServer currentServer = ContextService.GetCurrentAppServer();

            //Определяем код ОУ/МУО (на школьном сервере ОУ, на сервере МУО - МУО, на центральном сервере - CENTER)
            string objectCode;
            // The central server always uses the literal code. School and group servers take the
            // current OU's code, and region servers take the current MUO's code. Any other type
            // throws before anything is saved.
            switch (ContextService.ServerType)
            {
                case ApplicationServerType.Central:
                    objectCode = @"CENTER";
                    break;
                case ApplicationServerType.School:
                case ApplicationServerType.GroupServer:
                    objectCode = OuService.GetCurrent().IxmenexCode;
                    break;
                case ApplicationServerType.Region:
                    objectCode = MuoService.GetCurrent().IxmenexCode;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(@"ContextService.ServerType");
            }

            // These defaults stay if reading the context time or user throws, for example when no
            // user is logged in. The event is then still saved, with the server clock and an empty
            // user name.
            DateTime eventTime = DateTime.Now;
            string user = string.Empty;
            try
            {
                eventTime = ContextService.Now;
                user = ContextService.CurrentUser.Name;
            }
            catch
            {
            }

            // Both the real server time and the context time are stored, so an event keeps its
            // actual write time even when the context clock is shifted.
            AuditDao.Save(eventType, currentServer.Code, objectCode, DateTime.Now, eventTime, user, message);
        }

        [RequireAnyPrivilege("", Privilege.EventsLogExportAll)]
        public IList<DtoAuditLog> GetLog()
        {
            return AuditDao.GetLog();
        }

        public IList<DtoAuditLog> GetLog(DtoAuditFilter auditFilter)
        {
            return AuditDao.GetLog(auditFilter);
        }

        public long Export(string fileName, IList<DtoAuditLog> auditLog)
        {
            return SaveToFile(fileName, auditLog);
        }

        public long ExportFiltered(string fileName, DtoAuditFilter auditFilter)
        {
            IList<DtoAuditLog> auditLog = GetLog(auditFilter);
            return SaveToFile(fileName, auditLog);
        }

        public long ExportAll(string fileName)
        {
            IList<DtoAuditLog> auditLog = GetLog();
            return SaveToFile(fileName, auditLog);
        }

        [Transaction, RequireAnyPrivilege("", Privilege.EventsLogClear)]
        public void ClearLog(DateTime dateTime)
        {
            // Any time of day is widened to 23:59:59 of that same day, so the whole chosen day is
            // cleared.
            AuditDao.Clear(new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, 23, 59, 59));
            // Written after the delete, so this record itself is never removed by the clear it
            // describes.
            Save(AuditEventType.LogClear, string.Format(@"Произведена очистка до {0} включительно", dateTime.ToShortDateString()));
        }

        private static long SaveToFile(string fileName, IEnumerable<DtoAuditLog> auditLog)
        {
            // The false argument overwrites an existing file rather than appending.
            // Encoding.Default writes in the system's default code page.
            using (var writer = new StreamWriter(fileName, false, Encoding.Default))
            {
                writer.WriteLine(DtoAuditLog.ExportHeader);
                foreach (DtoAuditLog logItem in auditLog)
                {
                    writer.WriteLine(logItem.ExportString);
                }
            }
            // Counts only data rows, so the header line is not included; an empty log still
            // produces a file holding just the header and returns 0.
            return auditLog.Count();
        }
    }
}
