using System.Collections.Generic;
using Contracts;
using Contracts.DTO.Reports;
using DB.Reports;
using DB.Reports2009;

namespace Server.Services
{
    internal class ReportServiceHelper
    {
        #region Статические поля

        internal static IDictionary<Privilege, ReportType[]> reportPrivileges;

        internal static readonly IDictionary<ReportType, ReportGenerator> gosGenerators;

        internal static readonly IDictionary<ReportType, Report2009Generator> gosGenerators2009;

        internal static readonly IDictionary<ReportType, ReportGenerator> otherGenerators;

        #endregion

        static ReportServiceHelper()
        {
            // Генераторы отчётов ещё не входят в сборку: таблицы пусты, и ReportJobExecutor
            // отмечает задания на такие отчёты как неподдерживаемые.
            reportPrivileges = new Dictionary<Privilege, ReportType[]>();
            gosGenerators = new Dictionary<ReportType, ReportGenerator>();
            gosGenerators2009 = new Dictionary<ReportType, Report2009Generator>();
            otherGenerators = new Dictionary<ReportType, ReportGenerator>();
        }
    }
}
