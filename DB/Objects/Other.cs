using System;
using System.Collections.Generic;
using Contracts.DTO.Components;
using Contracts.DTO.Dictionaries;

namespace DB.Objects
{
    public class Job : StuderObject
    {
        public virtual string PositionName { get; set; }
        public virtual string JobGroup { get; set; }
    }

    /// <summary>Ставка сотрудника по должности.</summary>
    public class Stavka : StuderObject
    {
        public Stavka()
        {
            Period = new Period();
        }

        public virtual Worker Worker { get; set; }
        public virtual Job Job { get; set; }
        public virtual DateTime? ContractDate { get; set; }
        public virtual string ContractNumber { get; set; }
        public virtual string Department { get; set; }
        public virtual decimal ExtraMoney { get; set; }
        public virtual decimal Money { get; set; }
        public virtual string JobCharacter { get; set; }
        public virtual JobType JobType { get; set; }
        public virtual string Qualification { get; set; }
        public virtual string Rating { get; set; }
        public virtual double StavkaPercent { get; set; }
        public virtual bool TrialPeriod { get; set; }
        public virtual Period Period { get; set; }
    }

    public class TeacherCouncilDecision : StuderObject
    {
        public virtual DateTime? Date { get; set; }
        public virtual string Number { get; set; }
    }

    /// <summary>Документ человека (свидетельство, паспорт).</summary>
    public abstract class PersonDocument : StuderObject
    {
        public virtual string Number { get; set; }
        public virtual string Seria { get; set; }
        public virtual DocumentType DocType { get; set; }
        public virtual DateTime? GivenDate { get; set; }
        public virtual string GivenBy { get; set; }
        public virtual string OtherDocumentName { get; set; }
    }

    public class StudentDocument : PersonDocument
    {
        public virtual Student Student { get; set; }
    }

    public class WorkerDocument : PersonDocument
    {
        public virtual Worker Worker { get; set; }
    }

    /// <summary>Сообщение миграции: тело - XML объекта типа Type из сборки Contracts.</summary>
    public class MigrationMessage : StuderObject
    {
        public virtual bool Delivered { get; set; }
        public virtual string Type { get; set; }
        public virtual byte[] Body { get; set; }
        /// <summary>Сервер, которому адресовано сообщение.</summary>
        public virtual ApplicationServer Receiver { get; set; }
    }

    public class EgeSubject : StuderObject
    {
        public virtual Subject Subject { get; set; }
        public virtual string Text { get; set; }
        public virtual int Year { get; set; }
    }

    /// <summary>Испытание (ЕГЭ и другие) с его дисциплинами.</summary>
    public class Test : StuderObject
    {
        public Test()
        {
            Subjects = new List<EgeSubject>();
        }

        public virtual string Code { get; set; }
        public virtual string Text { get; set; }
        public virtual string ShortText { get; set; }
        public virtual TestParticipantsType ParticipantsType { get; set; }
        public virtual Period Period { get; set; }
        public virtual ApplicationServer Organizer { get; set; }
        public virtual IList<EgeSubject> Subjects { get; set; }
    }

    public class Rik83DataHelper : StuderObject
    {
        public virtual Worker Worker { get; set; }
        public virtual StudyYear StudyYear { get; set; }
        public virtual string ProfileSubject { get; set; }
        public virtual double Row36 { get; set; }
        public virtual double Row37 { get; set; }
        public virtual double Row39 { get; set; }
    }

    /// <summary>Реквизиты приказа.</summary>
    public class OrderInfo : StuderObject
    {
        public virtual DateTime? OrderDate { get; set; }
        public virtual OrderType OrderType { get; set; }
        public virtual string Number { get; set; }
        public virtual StudyYear StudyYear { get; set; }
        public virtual Ou Ou { get; set; }
        public virtual Stavka Boss { get; set; }
        public virtual Orders.BaseOrder CancelledBy { get; set; }
    }

    /// <summary>Документ ОУ (лицензия, свидетельство).</summary>
    public class OuDocument
    {
        public virtual DocumentType? DocumentType { get; set; }
        public virtual string Seria { get; set; }
        public virtual string Number { get; set; }
        public virtual string WhoGaveIt { get; set; }
        public virtual DateTime? BeginDate { get; set; }
        public virtual DateTime? EndDate { get; set; }
    }

    /// <summary>Филиал: ОУ ChildOu - филиал ОУ ParentOu.</summary>
    public class FilialInfo : StuderObject
    {
        public virtual Ou ChildOu { get; set; }
        public virtual Ou ParentOu { get; set; }
        public virtual OuDocument Document { get; set; }
    }
}

namespace DB.Objects.Orders
{
    public class BaseOrder : StuderObject
    {
        public virtual OrderInfo OrderInfo { get; set; }
    }
}
