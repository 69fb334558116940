using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Contracts.Utils
{
    public static class Utils
    {
        /// <summary>ArgumentNullException с именем аргумента, если значение - null.</summary>
        public static void CheckArgumentNull(this object value, string name)
        {
            if (value == null)
                throw new ArgumentNullException(name);
        }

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

        /// <summary>Полных лет на дату; без даты рождения - 0.</summary>
        public static int GetAge(DateTime? birthDate, DateTime date)
        {
            if (birthDate == null)
                return 0;
            int age = date.Year - birthDate.Value.Year;
            return birthDate.Value.AddYears(age) > date ? age - 1 : age;
        }

        public delegate bool ComparerDelegate<T, TDto>(T item, TDto dto);

        /// <summary>
        /// Приводит коллекцию объектов к списку DTO: объект без пары удаляется, для DTO без пары
        /// создаётся новый объект; каждый оставшийся объект обновляется из своего DTO.
        /// </summary>
        public static void UpdateCollection<T, TDto>(IList<T> items, IEnumerable<TDto> dtos, ComparerDelegate<T, TDto> comparer,
                                                     Action<T, TDto> update) where T : new()
        {
            UpdateCollection(items, dtos, comparer, update, null, null);
        }

        /// <summary>То же с парами по Id.</summary>
        public static void UpdateCollection<T, TDto>(this IList<T> items, IEnumerable<TDto> dtos, Action<T, TDto> update) where T : new()
        {
            UpdateCollection(items, dtos, SameId, update, null, null);
        }

        /// <summary>То же с парами по Id; onAdd получает DTO нового объекта, onDelete - удалённый объект.</summary>
        public static void UpdateCollection<T, TDto>(this IList<T> items, IEnumerable<TDto> dtos, Action<T, TDto> update,
                                                     Action<TDto> onAdd, Action<T> onDelete) where T : new()
        {
            UpdateCollection(items, dtos, SameId, update, onAdd, onDelete);
        }

        private static void UpdateCollection<T, TDto>(IList<T> items, IEnumerable<TDto> dtos, ComparerDelegate<T, TDto> comparer,
                                                      Action<T, TDto> update, Action<TDto> onAdd, Action<T> onDelete) where T : new()
        {
            var dtoList = dtos.ToList();
            foreach (T item in items.Where(i => !dtoList.Any(d => comparer(i, d))).ToList())
            {
                items.Remove(item);
                if (onDelete != null)
                    onDelete(item);
            }
            foreach (TDto dto in dtoList)
            {
                T item = items.FirstOrDefault(i => comparer(i, dto));
                if (item == null)
                {
                    item = new T();
                    items.Add(item);
                    if (onAdd != null)
                        onAdd(dto);
                }
                update(item, dto);
            }
        }

        /// <summary>
        /// Приводит коллекцию независимых объектов (их не создают и не удаляют) к списку DTO по Id;
        /// недостающий объект даёт get.
        /// </summary>
        public static void UpdateIndependentObjectsCollection<T, TDto>(this IList<T> items, IEnumerable<TDto> dtos, Func<TDto, T> get)
        {
            var dtoList = dtos.ToList();
            foreach (T item in items.Where(i => !dtoList.Any(d => SameId(i, d))).ToList())
                items.Remove(item);
            foreach (TDto dto in dtoList.Where(d => !items.Any(i => SameId(i, d))))
                items.Add(get(dto));
        }

        /// <summary>Переносит в объект значения DTO.</summary>
        public static void UpdateObject<T, TDto>(T item, TDto dto, Action<T, TDto> update)
        {
            update(item, dto);
        }

        private static bool SameId<T, TDto>(T item, TDto dto)
        {
            return Equals(Id(item), Id(dto)) && !Equals(Id(dto), -1L);
        }

        private static object Id(object o)
        {
            return o.GetType().GetProperty("Id").GetValue(o, null);
        }
    }

    public static class KAssert
    {
        public static void IsNotNull(object value, string message = "Объект не задан")
        {
            IsTrue(value != null, message);
        }

        public static void IsTrue(bool condition, string message = "Нарушено условие")
        {
            if (!condition)
                throw new Exceptions.IxmenexException(message);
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
        public void AddError(string error)
        {
            Add(error);
        }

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
