/*
 * Data-access classes for property records, branch links, addresses, the KLADR address classifier,
 * student lookup by identity document, and movement statistics. Most classes derive from
 * BaseDao<T> and do their querying inside the lambda they pass to the inherited Do helper, which
 * hands them an NHibernate session. KladrDao works differently: it opens its own session from an
 * injected SessionFactory and runs raw SQL against the KLADR and STREET tables. It resolves names
 * to code prefixes one level at a time (region, then district, then settlement, then streets), and
 * an unknown name at any level produces an empty result rather than an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Dictionaries.Kladr;
using Contracts.DTO.Portal;
using Contracts.DTO.Statistics;
using DB.Dao.Interfaces;
using DB.Objects;
using NHibernate;
using NHibernate.Linq;

namespace DB.Dao
{
    public class MuoPropertyDao : BaseDao<MuoProperty>, IMuoPropertyDao
    {
        /// <summary>
        /// Returns exactly one MuoProperty for every MuoPropertyType whose Folder() equals the
        /// requested folder, in enum declaration order. Where no row is stored, it substitutes a
        /// new unsaved object that has only its type set. For example, a folder with three types
        /// and one stored row yields that row plus two fresh objects. If two stored rows share a
        /// type, the first one the query returned is used.
        /// </summary>
        public IEnumerable<MuoProperty> GetForFolder(long muoPassportId, MuoPropertyFolder folder, long studyYearId)
        {
            return Do(s =>
                          {
                              // The whole passport/year set is loaded once, so the per-type lookup
                              // below runs in memory instead of issuing one query per type.
                              var stored = s.Query<MuoProperty>().Where(p => p.MuoPassport.Id == muoPassportId && p.StudyYear.Id == studyYearId).ToList();
                              return Enum.GetValues(typeof(MuoPropertyType)).Cast<MuoPropertyType>()
                                  .Where(t => t.Folder() == folder)
                                  .Select(t => stored.FirstOrDefault(p => p.MuoPropertyType == t) ?? new MuoProperty { MuoPropertyType = t })
                                  .ToList();
                          });
        }

        /// <summary>
        /// Unlike GetForFolder, which fills gaps with new objects, this reports whether at least
        /// one row is actually stored for the passport and year.
        /// </summary>
        public bool IsPropertiesExists(long muoPassportId, long studyYearId)
        {
            return Do(s => s.Query<MuoProperty>().Any(p => p.MuoPassport.Id == muoPassportId && p.StudyYear.Id == studyYearId));
        }

        public IList<MuoProperty> GetAll(long muoPassportId, long studyYearId)
        {
            return Do(s => s.Query<MuoProperty>().Where(p => p.MuoPassport.Id == muoPassportId && p.StudyYear.Id == studyYearId).ToList());
        }

        /// <summary>
        /// Accepts the mix of stored and new objects that GetForFolder produces and hands each one,
        /// in order, to the inherited Save.
        /// </summary>
        public void SaveAll(IEnumerable<MuoProperty> properties)
        {
            foreach (MuoProperty p in properties)
                Save(p);
        }
    }

    public class OuPropertyDao : BaseDao<OuProperty>, IOuPropertyDao
    {
        /// <summary>
        /// Returns only stored rows, with no defaults filled in; the list is empty when nothing
        /// matches.
        /// </summary>
        public IList<OuProperty> GetAll(long ouId, long studyYearId)
        {
            return Do(s => s.Query<OuProperty>().Where(p => p.Ou.Id == ouId && p.StudyYear.Id == studyYearId).ToList());
        }
    }

    public class FilialInfoDao : BaseDao<FilialInfo>, IFilialInfoDao
    {
        /// <summary>
        /// Returns null when no FilialInfo names this Ou as its child; with several matches, the
        /// query has no ordering, so which one is returned is not fixed.
        /// </summary>
        public FilialInfo GetForOu(long childOuId)
        {
            return Do(s => s.Query<FilialInfo>().FirstOrDefault(f => f.ChildOu.Id == childOuId));
        }
    }

    public class AddressDao : BaseDao<Address>, IAddressDao { }

    /// <summary>
    /// Адресный классификатор КЛАДР: таблицы KLADR (код СС РРР ГГГ ППП АА) и STREET (код СС РРР ГГГ ППП УУУУ АА),
    /// актуальные записи - с АА = 00.
    /// </summary>
    public class KladrDao : IKladrDao
    {
        /// <summary>
        /// Must be set before any lookup; every query opens and disposes its own session from it.
        /// </summary>
        public ISessionFactory SessionFactory { get; set; }

        /// <summary>
        /// Binds the values to the '?' markers by position, then maps each row's first three
        /// columns, in the order NAME, SOCR, CODE, into a new T with trimmed text. Every SQL passed
        /// here must select exactly those columns in that order.
        /// </summary>
        private IList<T> Query<T>(string sql, params object[] values) where T : KladrObject, new()
        {
            using (ISession s = SessionFactory.OpenSession())
            {
                var query = s.CreateSQLQuery(sql);
                for (int i = 0; i < values.Length; i++)
                    query.SetParameter(i, values[i]);
                // The list is materialised inside the using block because the session is disposed
                // when the block is left.
                return query.List<object[]>()
                    .Select(r => new T { Name = ((string)r[0]).Trim(), Socr = ((string)r[1]).Trim(), Code = ((string)r[2]).Trim() })
                    .ToList();
            }
        }

        /// <summary>
        /// Returns the code of the first matching row, or null when there is none; the queries
        /// given to it have no order by, so among rows with the same name the first is not fixed.
        /// </summary>
        private string Code(string sql, params object[] values)
        {
            var found = Query<KladrObject>(sql, values).FirstOrDefault();
            return found == null ? null : found.Code;
        }

        private string RegionCode(string regionName)
        {
            // Matches the region by exact name, requiring zeros in code positions 3–13, so that
            // only region-level rows of the form SS00000000000 qualify.
            return Code("select NAME, SOCR, CODE from KLADR where NAME = ? and substring(CODE from 3 for 11) = '00000000000'", regionName);
        }

        /// <summary>
        /// Returns a 5-character SS+RRR prefix, or null when the region or the district is not
        /// found. An empty district name yields SS followed by 000, which selects settlements lying
        /// directly under the region; for example, a region code starting "12" with no district
        /// gives "12000".
        /// </summary>
        private string DistrictCode(string regionName, string districtName)
        {
            string region = RegionCode(regionName);
            if (region == null)
                return null;
            if (string.IsNullOrEmpty(districtName))
                return region.Substring(0, 2) + "000";
            // The district must start with the region's two characters and have zeros in positions
            // 6–13, so that city, settlement and status parts are empty and only district rows
            // match.
            string code = Code("select NAME, SOCR, CODE from KLADR where NAME = ? and CODE starting with ? and substring(CODE from 6 for 8) = '00000000'",
                               districtName, region.Substring(0, 2));
            return code == null ? null : code.Substring(0, 5);
        }

        public IEnumerable<KladrRegion> GetRegions()
        {
            // Regions are rows whose code is all zeros after the first two characters, listed by
            // name.
            return Query<KladrRegion>("select NAME, SOCR, CODE from KLADR where substring(CODE from 3 for 11) = '00000000000' order by NAME");
        }

        /// <summary>
        /// Lists rows within the region whose district part (positions 3–5) is non-zero and whose
        /// lower parts are zero. An unknown region gives an empty list, not null.
        /// </summary>
        public IEnumerable<KladrDistrict> GetDistricts(string regionName)
        {
            string region = RegionCode(regionName);
            return region == null
                       ? new List<KladrDistrict>()
                       : Query<KladrDistrict>("select NAME, SOCR, CODE from KLADR where CODE starting with ? and substring(CODE from 3 for 3) <> '000' " +
                                              "and substring(CODE from 6 for 8) = '00000000' order by NAME", region.Substring(0, 2));
        }

        /// <summary>
        /// Keeps rows under the 5-character district prefix whose city/settlement part (positions
        /// 6–11) is non-zero and whose status part is 00. This excludes the district row itself and
        /// any rows that are not current.
        /// </summary>
        public IEnumerable<KladrSettlement> GetSettlements(string regionName, string districtName)
        {
            string district = DistrictCode(regionName, districtName);
            return district == null
                       ? new List<KladrSettlement>()
                       : Query<KladrSettlement>("select NAME, SOCR, CODE from KLADR where CODE starting with ? and substring(CODE from 6 for 6) <> '000000' " +
                                                "and substring(CODE from 12 for 2) = '00' order by NAME", district);
        }

        /// <summary>
        /// Resolves the settlement by name under the district with the same filter GetSettlements
        /// uses, then lists STREET rows under it whose status (positions 16–17) is 00. An unknown
        /// region, district or settlement gives an empty list.
        /// </summary>
        public IEnumerable<KladrStreet> GetStreets(string regionName, string districtName, string settlementName)
        {
            string district = DistrictCode(regionName, districtName);
            if (district == null)
                return new List<KladrStreet>();
            string settlement = Code("select NAME, SOCR, CODE from KLADR where NAME = ? and CODE starting with ? and substring(CODE from 6 for 6) <> '000000' " +
                                     "and substring(CODE from 12 for 2) = '00'", settlementName, district);
            return settlement == null
                       ? new List<KladrStreet>()
                       : Query<KladrStreet>("select NAME, SOCR, CODE from STREET where CODE starting with ? and substring(CODE from 16 for 2) = '00' order by NAME",
                                            settlement.Substring(0, 11));
        }
    }

    public class StudentRequestDao : BaseDao<Student>, IStudentRequestDao
    {
        /// <summary>
        /// Matches documents exactly on series, number and all three name parts, then runs one more
        /// query to find which of those students have a StudentInOu period covering the present
        /// moment, where a null begin or end counts as open. IsLeftOu is true when a student has no
        /// such period. The method returns one DTO per matching document, so a student with two
        /// matching documents appears twice.
        /// </summary>
        public IEnumerable<DtoRequestedStudent> Find(string family, string name, string surname, string seria, string number)
        {
            DateTime now = DateTime.Now;
            return Do(s =>
                          {
                              var documents = s.Query<StudentDocument>()
                                  .Where(d => d.Seria == seria && d.Number == number && d.Student.Person.Fio.Family == family
                                              && d.Student.Person.Fio.Name == name && d.Student.Person.Fio.Surname == surname)
                                  .Fetch(d => d.Student).ToList();
                              var ids = documents.Select(d => d.Student.Id).ToList();
                              var inOu = s.Query<StudentInOu>()
                                  .Where(x => ids.Contains(x.Student.Id) && (x.Period.BeginDate == null || x.Period.BeginDate <= now)
                                              && (x.Period.EndDate == null || x.Period.EndDate >= now))
                                  .Select(x => x.Student.Id).ToList();
                              return documents.Select(d => new DtoRequestedStudent
                                                               {
                                                                   Id = d.Student.Id, Fio = d.Student.Person.Fio, BirthDate = d.Student.Person.BirthDate,
                                                                   Seria = d.Seria, Number = d.Number, IsLeftOu = !inOu.Contains(d.Student.Id)
                                                               }).ToList();
                          });
        }
    }

    public class SummaryMovementDao : BaseDao<SummaryMovement>, ISummaryMovementDao { }

    public class DetailedMovementDao : BaseDao<DetailedMovement>, IDetailedMovementDao
    {
        /// <summary>
        /// Loads the region's rows sorted by Ou inside Do, then projects them to DTOs after that
        /// call returns. When the region has no rows, Ous is an empty list.
        /// </summary>
        public DtoRegionMovementInfo GetRegionMovementInfo(string region)
        {
            return new DtoRegionMovementInfo
                       {
                           Region = region,
                           Ous = Do(s => s.Query<DetailedMovement>().Where(m => m.Region == region).OrderBy(m => m.Ou).ToList())
                               .Select(m => new DtoOuMovement { Ou = m.Ou, InCount = m.InCount, OutCount = m.OutCount }).ToList()
                       };
        }
    }
}
