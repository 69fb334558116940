/*
 * Plain entities describing a student's medical check, contacts, parents, insurance, and a
 * worker's education documents, military registration and length of service. Every property is
 * virtual, so subclasses can override any of them. Classes derived from StuderObject point back to
 * their owning Student or Worker. MedicalInsurance, EducationDocumentData and StazhRecord do not
 * derive from it and have no owner reference. They are only reached as property values of the
 * entities that hold them.
 */
using System;
using Contracts.DTO.Dictionaries;

namespace DB.Objects
{
    /// <summary>Медицинский осмотр учащегося: группа здоровья и группа по физкультуре (строки справочника).</summary>
    public class PhysicalData : StuderObject
    {
        public virtual Student Student { get; set; }
        public virtual DateTime? InspectionDate { get; set; }
        /// <summary>
        /// Both groups point at DictionaryItem rows rather than holding enum values, so their
        /// labels come from the item's Text and ShortText.
        /// </summary>
        public virtual DictionaryItem HealthGroup { get; set; }
        public virtual DictionaryItem PTLessonGroup { get; set; }
    }

    public class StudentContact : StuderObject
    {
        public virtual Student Student { get; set; }
        public virtual ContactType ContactType { get; set; }
        /// <summary>
        /// ContactResource is free text; nothing here checks it against ContactType.
        /// </summary>
        public virtual string ContactResource { get; set; }
    }

    public class WorkerContact : StuderObject
    {
        public virtual Worker Worker { get; set; }
        public virtual ContactType ContactType { get; set; }
        public virtual string ContactResource { get; set; }
    }

    /// <summary>Родитель (законный представитель) учащегося.</summary>
    public class Parent : StuderObject
    {
        public Parent()
        {
            // Creating Person here means a new Parent never starts with a null Person; assigning
            // the property later replaces this instance.
            Person = new Person();
        }

        public virtual Student Student { get; set; }
        public virtual ParentType ParentType { get; set; }
        public virtual Person Person { get; set; }
    }

    /// <summary>Полис ОМС (часть учащегося).</summary>
    public class MedicalInsurance
    {
        /// <summary>
        /// No Id and no owner link, so this object exists only as a value inside whatever holds it.
        /// </summary>
        public virtual string Company { get; set; }
        public virtual string Seria { get; set; }
        public virtual string Number { get; set; }
    }

    /// <summary>Документ об образовании сотрудника.</summary>
    public class EducationDocument : StuderObject
    {
        public virtual Worker Worker { get; set; }
        public virtual string Qualification { get; set; }
        public virtual string Specialization { get; set; }
        /// <summary>
        /// Nullable, so an unknown year stays null instead of becoming 0.
        /// </summary>
        public virtual int? GraduateYear { get; set; }
        public virtual string StudiedIn { get; set; }
        /// <summary>
        /// Series and number are grouped in EducationDocumentData, which stays null until assigned.
        /// </summary>
        public virtual EducationDocumentData Document { get; set; }
        public virtual DictionaryItem EducationDocType { get; set; }
    }

    /// <summary>Серия и номер документа об образовании.</summary>
    public class EducationDocumentData
    {
        public virtual string DocumentSeria { get; set; }
        public virtual string DocumentNumber { get; set; }
    }

    /// <summary>Воинский учёт сотрудника.</summary>
    public class MilitaryRegistration : StuderObject
    {
        public virtual Worker Worker { get; set; }
        public virtual string Category { get; set; }
        public virtual string HealthCategory { get; set; }
        public virtual string Voenkomat { get; set; }
        public virtual string Profile { get; set; }
        public virtual string Rank { get; set; }
        public virtual string VUSCode { get; set; }
    }

    /// <summary>Стаж сотрудника: общий и непрерывный.</summary>
    public class Stazh : StuderObject
    {
        public virtual Worker Worker { get; set; }
        /// <summary>
        /// Neither record is created by this class, so either may be null.
        /// </summary>
        public virtual StazhRecord TotalStazh { get; set; }
        public virtual StazhRecord Uninterrupted { get; set; }
    }

    /// <summary>Продолжительность стажа: лет, месяцев, дней.</summary>
    public class StazhRecord
    {
        /// <summary>
        /// The three counts are stored separately and never normalised: 1 year 14 months stays as 1
        /// and 14 rather than becoming 2 years 2 months.
        /// </summary>
        public virtual int Years { get; set; }
        public virtual int Months { get; set; }
        public virtual int Days { get; set; }
    }
}
