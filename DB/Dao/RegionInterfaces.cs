using System;
using System.Collections.Generic;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Dictionaries.Kladr;
using Contracts.DTO.Portal;
using Contracts.DTO.Statistics;
using DB.Objects;

namespace DB.Dao.Interfaces
{
    public interface IMuoPropertyDao : IBaseDao<MuoProperty>
    {
        /// <summary>
        /// Характеристики папки за год: сохранённые и, для типов без значения, новые (Id -1).
        /// </summary>
        IEnumerable<MuoProperty> GetForFolder(long muoPassportId, MuoPropertyFolder folder, long studyYearId);
        bool IsPropertiesExists(long muoPassportId, long studyYearId);
        IList<MuoProperty> GetAll(long muoPassportId, long studyYearId);
        void SaveAll(IEnumerable<MuoProperty> properties);
    }

    public interface IOuPropertyDao : IBaseDao<OuProperty>
    {
        IList<OuProperty> GetAll(long ouId, long studyYearId);
    }

    public interface IFilialInfoDao : IBaseDao<FilialInfo>
    {
        /// <summary>Сведения о филиале, которым является ОУ; null, если ОУ не филиал.</summary>
        FilialInfo GetForOu(long childOuId);
    }

    public interface IAddressDao : IBaseDao<Address> { }

    public interface IKladrDao
    {
        IEnumerable<KladrRegion> GetRegions();
        IEnumerable<KladrDistrict> GetDistricts(string regionName);
        /// <summary>Города и населённые пункты района (без района - подчинённые региону).</summary>
        IEnumerable<KladrSettlement> GetSettlements(string regionName, string districtName);
        IEnumerable<KladrStreet> GetStreets(string regionName, string districtName, string settlementName);
    }

    public interface IStudentRequestDao
    {
        /// <summary>Учащиеся с такими ФИО и документом; IsLeftOu - сейчас не числится ни в одном ОУ.</summary>
        IEnumerable<DtoRequestedStudent> Find(string family, string name, string surname, string seria, string number);
    }

    public interface ISummaryMovementDao : IBaseDao<SummaryMovement> { }

    public interface IDetailedMovementDao : IBaseDao<DetailedMovement>
    {
        DtoRegionMovementInfo GetRegionMovementInfo(string region);
    }
}
