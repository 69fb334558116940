/*
 * Entities for the server hierarchy, schools, study years, workers, users, roles, dictionary
 * labels and background report jobs. ApplicationServer builds a tree through Parent and Children,
 * and its two helpers walk that tree downward and upward. ReportJob carries a status and a remark
 * whose length SetRemark caps, and it links to a CalculatedReport that keeps the produced XML as
 * UTF-8 bytes. Several constructors create nested objects up front, so methods such as ToDto and
 * ShortFio can read through them on a new instance.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Contracts;
using Contracts.Attributes;
using Contracts.DTO;
using Contracts.DTO.Components;
using Contracts.DTO.Reports;

namespace DB.Objects
{
    /// <summary>
    /// Сервер приложения: центральный, МУО или школьный. Владелец базы - сервер, для которого она выгружена.
    /// </summary>
    public class ApplicationServer
    {
        public virtual long Id { get; set; }
        public virtual string Code { get; set; }
        public virtual string Name { get; set; }
        public virtual bool IsDbOwner { get; set; }
        public virtual ApplicationServer Parent { get; set; }
        public virtual IList<ApplicationServer> Children { get; set; }
        public virtual string GroupCode { get; set; }
        public virtual bool IsGroupMaster { get; set; }
        /// <summary>База сервера требует новой выгрузки: обмен обновлениями с ней запрещён.</summary>
        public virtual bool NeedExtract { get; set; }
        /// <summary>Последний номер последовательности, принятый от подчинённого сервера.</summary>
        public virtual long? CurrentId { get; set; }

        /// <summary>Id всех подчинённых серверов (по всему поддереву), без самого сервера.</summary>
        public virtual IList<long> GetChildServerIds()
        {
            var result = new List<long>();
            // A null Children collection counts as empty, so a leaf returns an empty list. Order
            // is depth-first: each child's Id comes before its own subtree. For A with children B
            // and C, where B has child D, A yields [B, D, C].
            foreach (var child in Children ?? new List<ApplicationServer>())
            {
                result.Add(child.Id);
                result.AddRange(child.GetChildServerIds());
            }
            return result;
        }

        /// <summary>Id сервера и всех вышестоящих.</summary>
        public virtual IList<long> GetUpperServerIds()
        {
            var result = new List<long>();
            // Starts with the server itself and follows Parent until it is null. For D under B
            // under A, D yields [D, B, A]; unlike GetChildServerIds, the list includes the
            // server's own Id.
            for (var server = this; server != null; server = server.Parent)
                result.Add(server.Id);
            return result;
        }
    }

    /// <summary>
    /// The subclasses add no members; the type alone marks the server's level. Ou.ApplicationServer
    /// takes only a SchoolAppServer and MuoPassport.ApplicationServer only a RegionAppServer.
    /// </summary>
    public class CentralAppServer : ApplicationServer { }

    public class RegionAppServer : ApplicationServer { }

    public class SchoolAppServer : ApplicationServer
    {
    }

    /// <summary>
    /// Образовательное учреждение.
    /// </summary>
    [RussianNames("ОУ")]
    public class Ou
    {
        /// <summary>
        /// RussianNames attaches a Russian display label to the class or property it decorates.
        /// </summary>
        [RussianNames("Ид")]
        public virtual long Id { get; set; }
        [RussianNames("Код")]
        public virtual string IxmenexCode { get; set; }
        [RussianNames("Название")]
        public virtual string OuName { get; set; }
        [RussianNames("Краткое название")]
        public virtual string OuShortName { get; set; }
        [RussianNames("Действующее")]
        public virtual bool IsActive { get; set; }
        [RussianNames("Вид ОУ")]
        public virtual Contracts.DTO.Dictionaries.OuClass? OuClass { get; set; }
        public virtual OuPassport Passport { get; set; }
        public virtual SchoolAppServer ApplicationServer { get; set; }
    }

    /// <summary>
    /// Паспорт МУО.
    /// </summary>
    public class MuoPassport : StuderObject
    {
        public virtual string IxmenexCode { get; set; }
        public virtual string MuoName { get; set; }
        public virtual RegionAppServer ApplicationServer { get; set; }
        public virtual Address Address { get; set; }
    }

    [RussianNames("Учебный год")]
    public class StudyYear
    {
        public StudyYear()
        {
            // Creating Period here lets ToDto read its dates without a null check. If Period is
            // later set to null, ToDto throws NullReferenceException.
            Period = new Period();
        }

        [RussianNames("Ид")]
        public virtual long Id { get; set; }
        [RussianNames("Год")]
        public virtual int YearNumber { get; set; }
        [RussianNames("Период")]
        public virtual Period Period { get; set; }

        public virtual DtoStudyYear ToDto()
        {
            // Text reuses ToString, so the DTO shows the same "2009/2010" form.
            return new DtoStudyYear { Id = Id, YearNumber = YearNumber, Begin = Period.BeginDate, End = Period.EndDate, Text = ToString() };
        }

        /// <summary>"2009/2010".</summary>
        public override string ToString()
        {
            // YearNumber 2009 gives "2009/2010"; the second year is always YearNumber + 1.
            return string.Format("{0}/{1}", YearNumber, YearNumber + 1);
        }
    }

    [RussianNames("Сотрудник")]
    public class Worker : StuderObject
    {
        public Worker()
        {
            // Person and the collections start non-null, so ShortFio and ToDtoWorker work on a
            // fresh Worker. Documents is keyed by DocumentType, so it holds at most one document
            // of each type.
            Person = new Person();
            EducationDocuments = new List<EducationDocument>();
            Documents = new Dictionary<Contracts.DTO.Dictionaries.DocumentType, WorkerDocument>();
            Contacts = new List<WorkerContact>();
        }

        [RussianNames("Человек")]
        public virtual Person Person { get; set; }
        public virtual Ou Ou { get; set; }
        public virtual string RegistryNumber { get; set; }
        public virtual string INN { get; set; }
        public virtual Contracts.DTO.Dictionaries.EducationType? Education { get; set; }
        public virtual DictionaryItem MaritalStatus { get; set; }
        public virtual IList<EducationDocument> EducationDocuments { get; set; }
        public virtual IDictionary<Contracts.DTO.Dictionaries.DocumentType, WorkerDocument> Documents { get; set; }
        public virtual IList<WorkerContact> Contacts { get; set; }
        public virtual Address LiveAddress { get; set; }

        public virtual string ShortFio
        {
            // Delegates to Person and throws if Person has been set to null.
            get { return Person.ShortFio; }
        }

        public virtual DtoWorker ToDtoWorker()
        {
            // The DTO carries only Id and the full Fio from Person.
            return new DtoWorker { Id = Id, Fio = Person.Fio };
        }
    }

    public class Role
    {
        public virtual long Id { get; set; }
        public virtual string Name { get; set; }
        public virtual string Description { get; set; }
        public virtual bool IsDefault { get; set; }
        public virtual IList<Privilege> Privileges { get; set; }
    }

    /// <summary>
    /// Пользователь сервера; пароль хранится как хеш (RoleManagerService.GetPasswordHash).
    /// </summary>
    public class User
    {
        public virtual long Id { get; set; }
        public virtual string Name { get; set; }
        public virtual string Description { get; set; }
        /// <summary>
        /// Only the hash is stored; producing and comparing it happen outside this class.
        /// </summary>
        public virtual string PasswordHash { get; set; }
        public virtual IList<Role> Roles { get; set; }
        public virtual Worker Worker { get; set; }
        public virtual ApplicationServer ApplicationServer { get; set; }
    }

    /// <summary>
    /// Пользователь портала, связанный с учётной записью оператора через её имя (UserGuid).
    /// </summary>
    public class WebUser
    {
        public virtual long Id { get; set; }
        public virtual string Name { get; set; }
        public virtual string UserGuid { get; set; }
        public virtual bool IsBlocked { get; set; }
    }

    /// <summary>
    /// Элемент справочника: подпись значения перечисления TypeName.
    /// </summary>
    public class DictionaryItem
    {
        public virtual long Id { get; set; }
        public virtual string TypeName { get; set; }
        /// <summary>
        /// Value holds the numeric enum value widened to long, and TypeName names the enum. The
        /// pair picks the label, but nothing here enforces that pairs are unique.
        /// </summary>
        public virtual long Value { get; set; }
        public virtual string Text { get; set; }
        public virtual string ShortText { get; set; }
    }

    /// <summary>
    /// Задание на фоновое формирование отчёта.
    /// </summary>
    public class ReportJob
    {
        public virtual long Id { get; set; }
        public virtual ReportType ReportType { get; set; }
        public virtual StatusType StatusType { get; set; }
        public virtual DateTime QueryDate { get; set; }
        /// <summary>
        /// Server and study year are held as raw Ids, not as entity references.
        /// </summary>
        public virtual long AppServerId { get; set; }
        public virtual long StudyYearId { get; set; }
        public virtual Period WorkPeriod { get; set; }
        public virtual string Remark { get; set; }
        public virtual CalculatedReport CalculatedReport { get; set; }

        public virtual void SetRemark(string remark)
        {
            // Null passes through unchanged. A 4500-character remark keeps its first 4000
            // characters, and one of exactly 4000 is kept whole.
            Remark = remark != null && remark.Length > 4000 ? remark.Substring(0, 4000) : remark;
        }
    }

    /// <summary>
    /// Результат задания: отчёт, сериализованный в XML (UTF-8).
    /// </summary>
    public class CalculatedReport
    {
        public virtual long Id { get; set; }
        public virtual string DtoReportTypeName { get; set; }
        public virtual byte[] Report { get; set; }

        public virtual void SetXml(string xml)
        {
            // Readers must decode Report as UTF-8. A null xml makes Encoding.GetBytes throw
            // ArgumentNullException.
            Report = Encoding.UTF8.GetBytes(xml);
        }
    }
}
