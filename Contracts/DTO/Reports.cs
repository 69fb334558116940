using System;
using System.Collections.Generic;

namespace Contracts.DTO.Reports
{
    /// <summary>Группа отчётов: государственные, прочие, государственные формы 2009 года.</summary>
    public enum ReportGroupType
    {
        Gos = 0,
        Other = 1,
        Gos2009 = 2,
    }

    /// <summary>Чем задаётся отчёт: учебным годом, периодом или датой.</summary>
    public enum ReportParamType
    {
        YearParam = 0,
        PeriodParam = 1,
        DateParam = 2,
    }

    public static class ReportTypeExtensions
    {
        /// <summary>Движение - за период, итоги учебного периода - на дату, остальные - за учебный год.</summary>
        public static ReportParamType ParamType(this ReportType reportType)
        {
            switch (reportType)
            {
                case ReportType.Movemet:
                    return ReportParamType.PeriodParam;
                case ReportType.StudyPeriodResult:
                    return ReportParamType.DateParam;
                default:
                    return ReportParamType.YearParam;
            }
        }
    }

    /// <summary>Строка таблицы отчёта.</summary>
    [Serializable]
    public class DtoReportRow
    {
        public DtoReportRow()
        {
            Cells = new List<string>();
        }

        public List<string> Cells { get; set; }
    }
}
