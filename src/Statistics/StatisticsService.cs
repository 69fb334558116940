/*
 * Serves read-only statistics on regions, organizational units, school classes and student
 * movement, and each public method is guarded by the RtStatisticsView privilege attribute. Data
 * comes from DAOs and services that are assigned from outside before use. Most methods hand their
 * arguments straight to one DAO call. GetOuInfo flattens a unit's passport into a single DTO, and
 * GetRegionAppServersMovement copies summary movement rows into DTOs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Contracts;
using Contracts.Attributes;
using Contracts.DTO.Statistics;
using Contracts.Services;
using DB.Dao.Interfaces;
using DB.Objects;

namespace Server.Services.Statistics
{
    public class StatisticsService : IStatisticsService
    {
        /// <summary>
        /// Dependencies have public setters and private getters, so only this class can read them.
        /// Each one must be assigned before the method that uses it runs, or that call throws
        /// NullReferenceException.
        /// </summary>
        public IApplicationServerDao ApplicationServerDao { private get; set; }

        public IContextService ContextService { private get; set; }

        public IOuDao OuDao { private get; set; }

        public IOuService OuService { private get; set; }

        public ISchoolClassDao SchoolClassDao { private get; set; }
        public ISummaryMovementDao SummaryMovementDao { private get; set; }
        public IDetailedMovementDao DetailedMovementDao { private get; set; }

        [RequireAnyPrivilege(Privilege.RtStatisticsView)]
        public IList<DtoRegionWithCount> GetRegionAppServersStats(DateTime date)
        {
            return ApplicationServerDao.GetAllRegionsWithCount(date);
        }

        [RequireAnyPrivilege(Privilege.RtStatisticsView)]
        public IList<DtoOuWithCount> GetOuList(long regionAppServerId, DateTime date)
        {
            return OuDao.GetOuListWithStudentsCount(regionAppServerId, date);
        }

        [RequireAnyPrivilege(Privilege.RtStatisticsView)]
        public IList<DtoSchoolClassInfo> GetSchoolClassListInfo(long ouId, DateTime date)
        {
            return SchoolClassDao.GetSchoolClassListInfo(ouId, date);
        }

        [RequireAnyPrivilege(Privilege.RtStatisticsView)]
        public DtoOuInfo GetOuInfo(long ouId)
        {
            // The passport and its GeneralData, AdditionalInfo and Codes sections must be
            // non-null, because fields are read from all of them.
            var ouPassport = OuService.GetPassport(ouId);

            // Boss is always set to an empty string instead of being read from the passport. The
            // other fields are copied as-is.
            return new DtoOuInfo
            {
                IxmenexCode = ouPassport.GeneralData.IxmenexCode,
                Name = ouPassport.GeneralData.Name,
                ShortName = ouPassport.GeneralData.ShortName,
                Boss = string.Empty,
                Phone = ouPassport.AdditionalInfo.Phone,
                Fax = ouPassport.AdditionalInfo.Fax,
                Email = ouPassport.AdditionalInfo.Email,
                WebSite = ouPassport.AdditionalInfo.WebSite,
                Founders = ouPassport.GeneralData.Founders,
                Okpo = ouPassport.Codes.OKPO,
                Okato = ouPassport.Codes.OKATO,
                Okogu = ouPassport.Codes.OKOGU,
                AttestationDate = ouPassport.AdditionalInfo.AttestationOuDate,
                UstavDate = ouPassport.AdditionalInfo.UstavOuDate,
                OpenDate = ouPassport.AdditionalInfo.OpenOuDate,
                EGEResponsible = ouPassport.GeneralData.EGEResponsible
            };
        }

        [RequireAnyPrivilege(Privilege.RtStatisticsView)]
        public IList<DtoRegionMovement> GetRegionAppServersMovement()
        {
            IList<SummaryMovement> movementList =  SummaryMovementDao.GetAll();

            // Each summary row becomes exactly one DTO, and an empty table gives an empty list.
            // ToList builds the list here so the caller does not receive a deferred query.
            return movementList
                .Select(movement => new DtoRegionMovement
                {
                    Region = movement.Region,
                    InCount = movement.InCount,
                    OutCount = movement.OutCount
                })
                .ToList();
        }

        [RequireAnyPrivilege(Privilege.RtStatisticsView)]
        public DtoRegionMovementInfo GetRegionMovementInfo(string regionId)
        {
            // regionId is passed on unchanged, with no null or format check.
            return DetailedMovementDao.GetRegionMovementInfo(regionId);
        }
    }
}
