using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Contracts.Utils
{
    public static class Utils
    {
        /// <summary>
        /// Номер учебного года, в который попадает дата: год начинается 1 сентября
        /// (15.10.2009 и 15.03.2010 - 2009 год).
        /// </summary>
        public static int CalcYearNumber(DateTime date)
        {
            return date.Month >= 9 ? date.Year : date.Year - 1;
        }

        /// <summary>
        /// Запись в журнал событий; где его нет (Mono), запись уходит в стандартный поток ошибок.
        /// </summary>
        public static void WriteToEventLog(EventLogEntryType type, string message)
        {
            try
            {
                EventLog.WriteEntry("Ixmenex", message, type);
            }
            catch (Exception)
            {
                Console.Error.WriteLine("{0}: {1}", type, message);
            }
        }

        public static IList<TOut> ConvertToList<TIn, TOut>(this IEnumerable<TIn> source, Func<TIn, TOut> convert)
        {
            return source.Select(convert).ToList();
        }
    }
}

namespace Contracts.Validation
{
    /// <summary>
    /// Список ошибок проверки.
    /// </summary>
    [Serializable]
    public class ErrorList : List<string>
    {
        public bool HasErrors
        {
            get { return Count > 0; }
        }

        public override string ToString()
        {
            return string.Join(Environment.NewLine, ToArray());
        }
    }
}
