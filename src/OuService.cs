/*
 * Reads ОУ data for clients and carries ОУ properties over between study years. GetOwner finds the
 * ОУ that owns the database through ApplicationServerDao, GetCurrent takes the ОУ from
 * ContextService, and ConverterService converts both. GetPassport flattens the ОУ and its passport
 * into DTO groups, and CopyProperties seeds the current year's properties from the previous year.
 * Reads run in read-only Spring transactions; CopyProperties runs in a writable one, so all its
 * saves commit together.
 */
using System.Linq;
using Contracts.DTO;
using Contracts.Services;
using DB.Dao.Interfaces;
using DB.Objects;
using DB.Services.Interfaces;
using Spring.Transaction.Interceptor;

namespace Server.Services
{
    /// <summary>
    /// Сервис ОУ: владелец базы школьного сервера, текущее ОУ сессии, паспорт, характеристики по годам.
    /// </summary>
    public class OuService : IOuService
    {
        public IOuDao OuDao { private get; set; }
        public IOuPropertyDao OuPropertyDao { private get; set; }
        public IStudyYearDao StudyYearDao { private get; set; }
        public IApplicationServerDao ApplicationServerDao { private get; set; }
        public IContextService ContextService { private get; set; }
        public IConverterService ConverterService { private get; set; }

        public void OnStart()
        {
        }

        [Transaction(ReadOnly = true)]
        public DtoOu GetOwner()
        {
            return ConverterService.ToDto(OuDao.Get(ApplicationServerDao.GetDbOwner()));
        }

        [Transaction(ReadOnly = true)]
        public DtoOu GetCurrent()
        {
            return ConverterService.ToDto(OuDao.Get(ContextService.OuId));
        }

        [Transaction(ReadOnly = true)]
        public DtoOuPassport GetPassport(long ouId)
        {
            Ou ou = OuDao.Get(ouId);
            // An ОУ without a passport still yields a DTO: the code and name fields come from the
            // ОУ, and every passport field keeps its default.
            OuPassport passport = ou.Passport ?? new OuPassport();
            return new DtoOuPassport
                       {
                           GeneralData = new DtoOuGeneralData
                                             {
                                                 IxmenexCode = ou.IxmenexCode, Name = ou.OuName, ShortName = ou.OuShortName,
                                                 Founders = passport.Founders, EGEResponsible = passport.EgeResponsible
                                             },
                           AdditionalInfo = new DtoOuAdditionalInfo
                                                {
                                                    Phone = passport.Phone, Fax = passport.Fax, Email = passport.Email, WebSite = passport.WebSite,
                                                    AttestationOuDate = passport.AttestationDate, UstavOuDate = passport.UstavDate, OpenOuDate = passport.OpenDate
                                                },
                           Codes = new DtoOuCodes { OKPO = passport.Okpo, OKATO = passport.Okato, OKOGU = passport.Okogu }
                       };
        }

        /// <summary>
        /// Переносит характеристики текущего ОУ из прошлого учебного года в текущий, если текущий год -
        /// последний и в нём характеристик ещё нет.
        /// </summary>
        [Transaction]
        public void CopyProperties()
        {
            // The year and the ОУ both come from the session context, so only the caller's current
            // ОУ and year are affected.
            StudyYear year = StudyYearDao.Get(ContextService.StudyYearId);
            // Only the latest existing year is filled: with years numbered 5 to 7 and the context
            // on 6, nothing is copied.
            if (year.Id != StudyYearDao.GetLastExistingYear().Id)
                return;
            StudyYear prevYear = StudyYearDao.GetYearForNumber(year.YearNumber - 1);
            // Any existing property in the current year blocks the whole copy, so properties are
            // never merged. A year with no predecessor is skipped.
            if (prevYear == null || OuPropertyDao.GetAll(ContextService.OuId, year.Id).Any())
                return;
            // Each property is saved as a new row with the same ОУ, type and data and only the
            // year changed; the previous year's rows stay as they are.
            foreach (OuProperty property in OuPropertyDao.GetAll(ContextService.OuId, prevYear.Id))
                OuPropertyDao.Save(new OuProperty { Ou = property.Ou, PropertyType = property.PropertyType, Data = property.Data, StudyYear = year });
        }
    }
}
