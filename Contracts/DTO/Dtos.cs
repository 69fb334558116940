/*
 * Shared transfer objects for workers, students, study years, the Ou and Muo records, and the
 * records of the audit log, its filter, the update queue and the job log. DtoAuditLog can render
 * itself as one semicolon-separated line that matches ExportHeader column for column. Some types
 * expose a second read-only name for a value they already hold, so either name reads the same
 * data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Contracts.DTO.Dictionaries;

namespace Contracts.DTO
{
    [Serializable]
    public class DtoWorker
    {
        public long Id { get; set; }

        /// <summary>Тот же Id: часть кода читает его под этим именем.</summary>
        public long WorkerId
        {
            // There is no setter; writes must go through Id.
            get { return Id; }
        }

        public Components.Fio Fio { get; set; }
    }

    [Serializable]
    public class DtoStudent
    {
        public long Id { get; set; }
        public string IxmenexCode { get; set; }
        public Components.Fio Fio { get; set; }
        public DateTime? BirthDate { get; set; }

        public override string ToString()
        {
            // Falls back to IxmenexCode when Fio is null; a Fio whose parts are all empty gives an
            // empty string, not the code.
            return Fio == null ? IxmenexCode : Fio.LongFio;
        }
    }

    [Serializable]
    public class DtoStudyYear
    {
        public long Id { get; set; }
        public int YearNumber { get; set; }

        /// <summary>Тот же YearNumber под другим именем.</summary>
        public int Number
        {
            // Read-only; writes must go through YearNumber.
            get { return YearNumber; }
        }

        public DateTime? Begin { get; set; }
        public DateTime? End { get; set; }
        public string Text { get; set; }
    }

    [Serializable]
    public class DtoOu
    {
        /// <summary>
        /// Leaves IsActive false and every other field at its default.
        /// </summary>
        public DtoOu() { }

        public DtoOu(long id, string name, string shortName, string ixmenexCode, bool isActive)
        {
            Id = id;
            Name = name;
            ShortName = shortName;
            IxmenexCode = ixmenexCode;
            IsActive = isActive;
        }

        public bool IsActive { get; set; }
        public long Id { get; set; }
        public string IxmenexCode { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }
    }

    [Serializable]
    public class DtoMuo
    {
        public DtoMuo() { }

        public DtoMuo(long id, string name, string ixmenexCode)
        {
            Id = id;
            Name = name;
            IxmenexCode = ixmenexCode;
        }

        public long Id { get; set; }
        public string IxmenexCode { get; set; }
        public string Name { get; set; }
    }

    [Serializable]
    public class DtoStudyPlan
    {
        public long Id { get; set; }
        public DtoStudyYear StudyYear { get; set; }
    }

    /// <summary>
    /// Запись журнала аудита (хранится в таблице AUDIT_LOG).
    /// </summary>
    [Serializable]
    public class DtoAuditLog
    {
        /// <summary>
        /// Seven columns, in the same order that ExportString joins its values.
        /// </summary>
        public const string ExportHeader = "Время записи;Время события;Событие;Сервер;Объект;Пользователь;Сообщение";

        public long Id { get; set; }
        public AuditEventType EventType { get; set; }
        public string ServerCode { get; set; }
        public string ObjectCode { get; set; }
        public DateTime SaveTime { get; set; }
        public DateTime EventTime { get; set; }
        public string UserName { get; set; }
        public string Message { get; set; }

        public string ExportString
        {
            get
            {
                // Joins seven values with ";" in header order. The two times use DateTime.ToString
                // in the current culture, EventType writes its member name (or the number for an
                // undefined value), and null strings become empty fields. Text values are written
                // as is, without quoting.
                return string.Join(";", new[] { SaveTime.ToString(), EventTime.ToString(), EventType.ToString(),
                                                ServerCode, ObjectCode, UserName, Message });
            }
        }
    }

    /// <summary>
    /// Отбор записей журнала аудита; незаданное поле не ограничивает.
    /// </summary>
    [Serializable]
    public class DtoAuditFilter
    {
        public DateTime? From { get; set; }
        public DateTime? To { get; set; }
        public AuditEventType? EventType { get; set; }
        public string UserName { get; set; }
    }

    /// <summary>
    /// Полученное обновление в очереди обработки (таблица UPDATE_QUEUE_ITEM; Data хранится в файле).
    /// </summary>
    [Serializable]
    public class UpdateQueueItem
    {
        public UpdateQueueItem()
        {
            // -1 until an Id is assigned; EnqueueTime is never null, while the two later times are
            // nullable and stay null until set.
            Id = -1;
        }

        public long Id { get; set; }
        public string Sender { get; set; }
        public DateTime EnqueueTime { get; set; }
        public DateTime? RecievingTime { get; set; }
        public DateTime? RecievedTime { get; set; }
        public string Errors { get; set; }
        public string FileName { get; set; }
        public byte[] Data { get; set; }
    }

    /// <summary>
    /// Запись журнала фоновых заданий (таблица JOB_LOG).
    /// </summary>
    [Serializable]
    public class JobLog
    {
        public long Id { get; set; }
        public DateTime Time { get; set; }
        public string Message { get; set; }
    }
}
