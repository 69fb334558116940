using System;
using Contracts.Attributes;

namespace Contracts.DTO.Dictionaries
{
    /// <summary>Отметка; Unset - не выставлена.</summary>
    [RussianNames("Отметка")]
    public enum MarkValue
    {
        Unset = 0,
        Один = 1,
        Два = 2,
        Три = 3,
        Четыре = 4,
        Пять = 5
    }

    public static class MarkValueExt
    {
        /// <summary>Отметка так, как её пишут: "5"; не выставленная - пустая строка.</summary>
        public static string ToStringValue(this MarkValue mark)
        {
            return mark == MarkValue.Unset ? string.Empty : ((int)mark).ToString();
        }
    }
}
