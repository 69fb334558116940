/*
 * Serves address dictionary lookups by passing each request to KladrDao and copying the result
 * into a list. The levels narrow from region to district, settlement and street, and each level is
 * found by the names of the levels above it.
 */
using System.Collections.Generic;
using System.Linq;
using Contracts.DTO.Dictionaries.Kladr;
using Contracts.Services;
using DB.Dao.Interfaces;

namespace Server.Services
{
    public class KladrService : IKladrService
    {
        public IKladrDao KladrDao { private get; set; }

        public IList<KladrRegion> GetRegions()
        {
            return KladrDao.GetRegions().ToList();
        }

        public IList<KladrDistrict> GetDistricts(string regionName)
        {
            return KladrDao.GetDistricts(regionName).ToList();
        }

        public IList<KladrSettlement> GetSettlements(string regionName, string districtName)
        {
            return KladrDao.GetSettlements(regionName, districtName).ToList();
        }

        public IList<KladrStreet> GetStreets(string regionName, string districtName, string settlementName)
        {
            return KladrDao.GetStreets(regionName, districtName, settlementName).ToList();
        }
    }
}
