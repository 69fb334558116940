/*
 * Builds the NHibernate configuration for the Firebird database by convention. A fixed list of
 * entity and component types is fed to a ConventionModelMapper whose hooks derive every table,
 * column and key name through Name. A few explicit class mappings then override the convention for
 * collections, link tables and columns that other code reads by fixed name. SessionFactoryObject
 * calls Configure once, after Spring has injected DbProvider, and hands out the factory it builds.
 * The migrations call Configure as well, so the same conventions decide both the runtime mapping
 * and the generated schema.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Contracts;
using Contracts.DTO;
using Contracts.DTO.Components;
using DB.Objects.Orders;
using DB.Objects;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Dialect;
using NHibernate.Driver;
using NHibernate.Mapping.ByCode;
using Spring.Data.Common;
using Spring.Objects.Factory;

namespace DB.Mapping
{
    /// <summary>
    /// Отображение сущностей на таблицы, по соглашению: таблица и колонка - имя класса или свойства
    /// в виде UPPER_SNAKE_CASE (ApplicationServer - APPLICATION_SERVER), ссылка - ИМЯ_ID, id из
    /// генератора HIBERNATE_SEQUENCE; иерархия - одна таблица с колонкой CLASS.
    /// </summary>
    public static class NHibernateMapping
    {
        /// <summary>
        /// Only types in this list are mapped, and a type becomes a subclass mapping only when its
        /// base type is also listed; a new entity that is missing here gets no table and no
        /// mapping.
        /// </summary>
        private static readonly Type[] entities =
            {
                typeof(ApplicationServer), typeof(CentralAppServer), typeof(RegionAppServer), typeof(SchoolAppServer),
                typeof(Ou), typeof(MuoPassport), typeof(StudyYear), typeof(Worker), typeof(Role), typeof(User),
                typeof(WebUser), typeof(DictionaryItem), typeof(ReportJob), typeof(CalculatedReport),
                typeof(DtoAuditLog), typeof(UpdateQueueItem), typeof(JobLog),
                typeof(Student), typeof(Ukp), typeof(StudyPlan), typeof(SchoolClass), typeof(ClassComplect),
                typeof(StudentInClass), typeof(StudentGroup), typeof(Subject), typeof(FederalStudyPlan),
                typeof(ClassTypeInFederalPlan), typeof(AreaInFederalPlan), typeof(GroupInFederalPlan),
                typeof(StudyPlanForClass), typeof(SubjectHours), typeof(Lesson), typeof(MarkType), typeof(StudentMark),
                typeof(Job), typeof(Stavka), typeof(TeacherCouncilDecision), typeof(StudentDocument), typeof(WorkerDocument),
                typeof(MigrationMessage), typeof(EgeSubject), typeof(Test), typeof(TestParticipant), typeof(Rik83DataHelper), typeof(OrderInfo),
                typeof(DB.Objects.Orders.BaseOrder), typeof(FilialInfo), typeof(Address), typeof(MuoProperty),
                typeof(OuProperty), typeof(StudentInOu), typeof(SummaryMovement), typeof(DetailedMovement),
                typeof(PhysicalData), typeof(StudentContact), typeof(WorkerContact), typeof(Parent), typeof(EducationDocument),
                typeof(MilitaryRegistration), typeof(Stazh),
                typeof(GeneratedUpdate), typeof(ReceivedUpdate), typeof(SecurityKey), typeof(ReasonToPlaceType)
            };

        /// <summary>
        /// Types in this list are stored as columns inside the owning entity's table rather than in
        /// tables of their own.
        /// </summary>
        private static readonly Type[] components = { typeof(Period), typeof(Fio), typeof(Person), typeof(Deviation), typeof(OuDocument), typeof(OuPassport),
                                                         typeof(MedicalInsurance), typeof(EducationDocumentData), typeof(StazhRecord) };

        /// <summary>
        /// Inserts an underscore wherever a lowercase letter or digit is followed by an uppercase
        /// letter, upper-cases the result and wraps it in backticks, which NHibernate treats as a
        /// quoted identifier. For example, "SchoolClassId" becomes `SCHOOL_CLASS_ID` and
        /// "MaxHours5Days" becomes `MAX_HOURS5_DAYS`, but runs of capitals are not split.
        /// </summary>
        public static string Name(string name)
        {
            return "`" + Regex.Replace(name, "(?<=[a-z0-9])(?=[A-Z])", "_").ToUpperInvariant() + "`";
        }

        /// <summary>
        /// A new Configuration and a new mapper are built on every call, so callers that need one
        /// shared factory must cache the result.
        /// </summary>
        public static Configuration Configure(string connectionString)
        {
            var cfg = new Configuration();
            cfg.DataBaseIntegration(db =>
                                        {
                                            db.ConnectionString = connectionString;
                                            db.Dialect<FirebirdDialect>();
                                            db.Driver<FirebirdClientDriver>();
                                            // Turns off the automatic import of reserved words, so
                                            // only the backticks that Name adds cause identifiers
                                            // to be quoted.
                                            db.KeywordsAutoImport = Hbm2DDLKeyWords.None;
                                        });
            // Binds the current session to the calling thread.
            cfg.SetProperty(NHibernate.Cfg.Environment.CurrentSessionContextClass, "thread_static");
            // Only the listed entities are compiled; components are mapped through the entities
            // that hold them.
            cfg.AddMapping(CreateMapper().CompileMappingFor(entities));
            return cfg;
        }

        private static ConventionModelMapper CreateMapper()
        {
            var mapper = new ConventionModelMapper();
            // An entity is a root when its base type is not in the list; for example, Student's
            // base StuderObject is not listed, so Student is a root, while CentralAppServer sits
            // under ApplicationServer.
            mapper.IsEntity((t, declared) => entities.Contains(t));
            mapper.IsRootEntity((t, declared) => entities.Contains(t) && !entities.Contains(t.BaseType));
            mapper.IsComponent((t, declared) => components.Contains(t));
            // No property is treated as an NHibernate version, so Version is stored as an ordinary
            // column and NHibernate runs no optimistic check on it.
            mapper.IsVersion((m, declared) => false);
            // ApplicationServer and its direct subclasses share a single table, told apart by the
            // CLASS discriminator that is set below.
            mapper.IsTablePerClassHierarchy((t, declared) => t == typeof(ApplicationServer) || t.BaseType == typeof(ApplicationServer));
            // Properties without a setter, such as Person.LongFio or SchoolClass.Text, are never
            // persisted. UpdateQueueItem.Data is excluded by name even though it can be written,
            // while members mapped explicitly below are kept because declared is true.
            mapper.IsPersistentProperty((m, declared) => declared || m is PropertyInfo && ((PropertyInfo)m).CanWrite
                                                         && !(m.DeclaringType == typeof(UpdateQueueItem) && m.Name == "Data"));
            mapper.BeforeMapClass += (insp, type, map) =>
                                         {
                                             map.Table(Name(type.Name));
                                             // Every table keys on ID, which is drawn from the
                                             // single HIBERNATE_SEQUENCE, so ids never repeat
                                             // across tables; NextId in the migrations draws from
                                             // the same generator.
                                             map.Id(id =>
                                                        {
                                                            id.Column("ID");
                                                            id.Generator(Generators.Sequence, g => g.Params(new { sequence = "HIBERNATE_SEQUENCE" }));
                                                            // Matches the -1 that the StuderObject constructor
                                                            // assigns, so NHibernate treats an object with Id -1
                                                            // as new and inserts it.
                                                            if (typeof(StuderObject).IsAssignableFrom(type))
                                                                id.UnsavedValue(-1L);
                                                        });
                                             // Types from Contracts namespaces are loaded eagerly
                                             // rather than through lazy proxies.
                                             if (type.Namespace.StartsWith("Contracts"))
                                                 map.Lazy(false);
                                             if (type == typeof(ApplicationServer))
                                                 map.Discriminator(d => d.Column("CLASS"));
                                         };
            // The discriminator value is the short class name, which is why the initial migration
            // writes "CentralAppServer" into CLASS.
            mapper.BeforeMapSubclass += (insp, type, map) => map.DiscriminatorValue(type.Name);
            mapper.BeforeMapProperty += (insp, member, map) =>
                                            {
                                                // The property path's column name is run through
                                                // Name. String columns get length 255, except
                                                // properties named Message, Remark or Errors, which
                                                // get 4000.
                                                map.Column(Name(member.ToColumnName()));
                                                if (member.LocalMember.GetPropertyOrFieldType() == typeof(string))
                                                    map.Length(new[] { "Message", "Remark", "Errors" }.Contains(member.LocalMember.Name) ? 4000 : 255);
                                            };
            // A reference column is the property name plus "Id"; for example,
            // SchoolClass.ClassMaster maps to `CLASS_MASTER_ID`.
            mapper.BeforeMapManyToOne += (insp, member, map) => map.Column(Name(member.LocalMember.Name + "Id"));
            // By default, a collection's foreign key is named after the owning entity; for
            // example, Student.Contacts keys on `STUDENT_ID`.
            mapper.BeforeMapBag += (insp, member, map) =>
                                       {
                                           map.Key(k => k.Column(Name(member.GetContainerEntity(insp).Name + "Id")));
                                       };
            mapper.BeforeMapIdBag += (insp, member, map) => map.Key(k => k.Column(Name(member.GetContainerEntity(insp).Name + "Id")));
            // The inverse side does not write the key; NHibernate persists the link only from the
            // child side, through PARENT_ID.
            mapper.Class<ApplicationServer>(c => c.Bag(a => a.Children, b => { b.Inverse(true); b.Key(k => k.Column(Name("ParentId"))); }, r => r.OneToMany()));
            // The key is set to STUDY_PLAN_ID so that it matches the column that
            // SubjectHours.StudyPlan gets by convention; without that the inverse bag would read a
            // STUDY_PLAN_FOR_CLASS_ID column that nothing fills. DeleteOrphans deletes a
            // SubjectHours row once it is removed from the list.
            mapper.Class<StudyPlanForClass>(c => c.Bag(p => p.SubjectHourses, b => { b.Inverse(true); b.Cascade(Cascade.All | Cascade.DeleteOrphans); b.Key(k => k.Column(Name("StudyPlanId"))); }, r => r.OneToMany()));
            // The convention key here is SUBJECT_HOURS_ID, which is the same column
            // Lesson.SubjectHours maps to, so no override is needed.
            mapper.Class<SubjectHours>(c => c.Bag(h => h.Lessons, b => { b.Inverse(true); b.Cascade(Cascade.All | Cascade.DeleteOrphans); }, r => r.OneToMany()));
            // Таблицы связей несут ID: репликация переносит строки по ID.
            mapper.Class<ClassComplect>(c => c.IdBag(x => x.Classes, b => { b.Table(Name("ClassComplectClass")); b.Id(LinkId); }, r => r.ManyToMany(m => m.Column(Name("SchoolClassId")))));
            // Each link table holds the owner key from BeforeMapIdBag, for example
            // STUDENT_GROUP_ID, together with the element column named here.
            mapper.Class<StudentGroup>(c => c.IdBag(g => g.StudentInClasses, b => { b.Table(Name("StudentInClassGroup")); b.Id(LinkId); }, r => r.ManyToMany(m => m.Column(Name("StudentInClassId")))));
            mapper.Class<Lesson>(c => c.IdBag(l => l.Groups, b => { b.Table(Name("LessonsInGroup")); b.Id(LinkId); }, r => r.ManyToMany(m => m.Column(Name("StudentGroupId")))));
            mapper.Class<Test>(c => c.IdBag(t => t.Subjects, b => { b.Table(Name("TestSubject")); b.Id(LinkId); }, r => r.ManyToMany(m => m.Column(Name("EgeSubjectId")))));
            mapper.Class<Student>(c =>
                                      {
                                          // OrderBy takes a raw column name, so it has to match
                                          // whatever the convention produces for the inspection
                                          // date property.
                                          c.Bag(x => x.PhysicalData, b => { b.Inverse(true); b.OrderBy("INSPECTION_DATE"); }, r => r.OneToMany());
                                          c.Bag(x => x.Contacts, b => b.Inverse(true), r => r.OneToMany());
                                          // Parents are keyed by the PARENT_TYPE column of the
                                          // child rows, so a student holds at most one parent of
                                          // each type; Documents do the same with DOC_TYPE.
                                          c.Map(x => x.Parents, m => { m.Inverse(true); m.Key(k => k.Column(Name("StudentId"))); }, k => k.Element(e => e.Column(Name("ParentType"))), r => r.OneToMany());
                                          c.Map(x => x.Documents, m => { m.Inverse(true); m.Key(k => k.Column(Name("StudentId"))); }, k => k.Element(e => e.Column(Name("DocType"))), r => r.OneToMany());
                                          // Репликация читает ФИО ученика из пакета как FIO_*.
                                          c.Component(x => x.Person, p => p.Component(x => x.Fio, f =>
                                                                                                      {
                                                                                                          // These plain names are written without backticks
                                                                                                          // and replace the convention names for the nested
                                                                                                          // Person.Fio columns of Student.
                                                                                                          f.Property(x => x.Family, m => m.Column("FIO_FAMILY"));
                                                                                                          f.Property(x => x.Name, m => m.Column("FIO_NAME"));
                                                                                                          f.Property(x => x.Surname, m => m.Column("FIO_SURNAME"));
                                                                                                      }));
                                      });
            // This column is named NUMBER_ rather than the convention name.
            mapper.Class<OrderInfo>(c => c.Property(o => o.Number, m => m.Column("NUMBER_")));
            mapper.Class<Worker>(c =>
                                     {
                                         c.Bag(x => x.EducationDocuments, b => b.Inverse(true), r => r.OneToMany());
                                         c.Bag(x => x.Contacts, b => b.Inverse(true), r => r.OneToMany());
                                         c.Map(x => x.Documents, m => { m.Inverse(true); m.Key(k => k.Column(Name("WorkerId"))); }, k => k.Element(e => e.Column(Name("DocType"))), r => r.OneToMany());
                                     });
            // A bag of plain values: each privilege is a row of ROLE_PRIVILEGE with ROLE_ID from
            // the convention key, which is the shape the initial migration inserts into.
            mapper.Class<Role>(c => c.Bag(r => r.Privileges, b => b.Table(Name("RolePrivilege")), r => r.Element(e => e.Column(Name("Privilege")))));
            mapper.Class<User>(c =>
                                   {
                                       c.Table(Name("Users"));
                                       // Roles link through USER_ROLE, with USER_ID coming from
                                       // the convention key and ROLE_ID named here.
                                       c.Bag(u => u.Roles, b => b.Table(Name("UserRole")), r => r.ManyToMany(m => m.Column(Name("RoleId"))));
                                   });
            // These references use APPLICATION_SERVER_ID instead of the convention names that
            // their property names would give.
            mapper.Class<GeneratedUpdate>(c => c.ManyToOne(u => u.GeneratedFor, m => m.Column("APPLICATION_SERVER_ID")));
            mapper.Class<ReceivedUpdate>(c => c.ManyToOne(u => u.ReceivedFrom, m => m.Column("APPLICATION_SERVER_ID")));
            mapper.Class<SecurityKey>(c =>
                                          {
                                              c.ManyToOne(k => k.AppServer, m => m.Column("APPLICATION_SERVER_ID"));
                                              // Key texts can be up to 4000 characters, well past
                                              // the default string length of 255.
                                              c.Property(k => k.PublicKey, p => p.Length(4000));
                                              c.Property(k => k.PrivateKey, p => p.Length(4000));
                                          });
            return mapper;
        }

        /// <summary>
        /// Gives IdBag link rows their own ID from the same sequence as the entities.
        /// </summary>
        private static void LinkId(ICollectionIdMapper id)
        {
            id.Column("ID");
            id.Generator(Generators.Sequence, g => g.Params(new { sequence = "HIBERNATE_SEQUENCE" }));
        }
    }

    /// <summary>
    /// Фабрика сессий NHibernate над базой поставщика DbProvider.
    /// </summary>
    public class SessionFactoryObject : IFactoryObject, IInitializingObject
    {
        /// <summary>
        /// Built once in AfterPropertiesSet and returned unchanged by every GetObject call.
        /// </summary>
        private ISessionFactory sessionFactory;

        public IDbProvider DbProvider { private get; set; }

        /// <summary>
        /// Spring calls this after setting DbProvider; if the mapping or the connection setup
        /// fails, the exception surfaces here, at container start.
        /// </summary>
        public void AfterPropertiesSet()
        {
            sessionFactory = NHibernateMapping.Configure(DbProvider.ConnectionString).BuildSessionFactory();
        }

        /// <summary>
        /// Returns null if it is called before AfterPropertiesSet has run.
        /// </summary>
        public object GetObject()
        {
            return sessionFactory;
        }
    }
}
