/*
 * Orders updates by generation first, then by date, both descending, so newer updates sort ahead
 * of older ones.
 */
using System;

namespace Server.Services.Replication
{
    class ComparableUpdate: IComparable //Следующие добавления должны идти после предыдущих добавлений
    {
        private readonly DateTime date;
        private readonly long generation;


        public ComparableUpdate(DateTime? date, long generation)
        {
            // The cast throws InvalidOperationException when date is null, so a date is required.
            this.date = (DateTime)date;
            this.generation = generation;
        }

        #region IComparable Members

        public int CompareTo(object obj)
        {
            if (obj is ComparableUpdate)
            {
                var right = obj as ComparableUpdate;

                // Returning 1 puts this item after the other one. For generations 2 and 1, the 2
                // gets -1 and sorts first. Within one generation, the later date sorts first, and
                // equal dates give 0.
                if (this.generation < right.generation)
                    return 1;
                if (this.generation == right.generation)
                    if (date < right.date)
                        return 1;
                    else
                        if (date == right.date)
                            return 0;
                        else
                            return -1;
                return -1;
            }

            // Comparing with anything other than ComparableUpdate throws ArgumentException, and
            // that includes null.
            throw new ArgumentException();
        }

        #endregion
    }
}
