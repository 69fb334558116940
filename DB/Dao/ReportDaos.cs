using System.Collections.Generic;
using System.Linq;
using DB.Dao.Interfaces;
using DB.Objects;
using NHibernate.Linq;

namespace DB.Dao.Interfaces
{
    /// <summary>Данные форм, вводимые вручную (РИК-83: строки 36, 37, 39 и профильный предмет учителя).</summary>
    public interface IReportDataHelperDao : IBaseDao<Rik83DataHelper>
    {
        /// <summary>Данные учителя за учебный год; null, если их ещё нет.</summary>
        Rik83DataHelper GetForRik83(long workerId, long studyYearId);
        /// <summary>Сохраняет все в одной сессии (перечисление идёт внутри неё).</summary>
        void Save(IEnumerable<Rik83DataHelper> helpers);
    }
}

namespace DB.Dao
{
    public class ReportDataHelperDao : BaseDao<Rik83DataHelper>, IReportDataHelperDao
    {
        public Rik83DataHelper GetForRik83(long workerId, long studyYearId)
        {
            return Do(s => s.Query<Rik83DataHelper>().FirstOrDefault(h => h.Worker.Id == workerId && h.StudyYear.Id == studyYearId));
        }

        public void Save(IEnumerable<Rik83DataHelper> helpers)
        {
            Do(s =>
                   {
                       foreach (Rik83DataHelper helper in helpers)
                           Save(helper);
                       return helpers;
                   });
        }
    }
}
