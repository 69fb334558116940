/*
 * Migrator steps for the server database, run in order of their Migration numbers. The base class
 * lets each step bring the schema up to date from the NHibernate mapping, draw ids from the
 * sequence the mapping uses, and insert dictionary rows keyed by enum type name and numeric value.
 * Step 1 must run first: it creates the schema and the first central server, role and user, and
 * the later steps only add tables or dictionary rows on top of it. Steps that call no UpdateSchema
 * depend on tables that earlier steps created.
 */
using System;
using Contracts;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Reports;
using DB.Mapping;
using DB.Utils;
using Migrator.Framework;
using NHibernate.Tool.hbm2ddl;

namespace Migrations.db.migrations
{
    /// <summary>
    /// Миграция базы сервера.
    /// </summary>
    public abstract partial class IXMENEXMigration : Migration
    {
        /// <summary>
        /// Reads the next value of the generator that NHibernate also uses for ID, so rows inserted
        /// by hand never take an id that the mapping would later hand out; RDB$DATABASE is
        /// Firebird's one-row system table.
        /// </summary>
        protected long NextId()
        {
            return Convert.ToInt64(Database.ExecuteScalar("select gen_id(HIBERNATE_SEQUENCE, 1) from RDB$DATABASE"));
        }

        /// <summary>Создаёт недостающие таблицы, колонки и генератор по отображению сущностей.</summary>
        protected void UpdateSchema()
        {
            // Builds the mapping from the current entity classes, so the schema reached at a given
            // step depends on the code it runs with, not only on the step.
            var update = new SchemaUpdate(NHibernateMapping.Configure(Database.ConnectionString));
            // The first argument keeps the script off the console and the second applies it to the
            // database; SchemaUpdate adds tables and columns but never drops them.
            update.Execute(false, true);
            // SchemaUpdate collects its errors rather than throwing them; rethrowing the first one
            // makes the migration fail instead of carrying on over a half-updated schema.
            if (update.Exceptions.Count > 0)
                throw update.Exceptions[0];
        }

        /// <summary>
        /// Uses the full text as the short text as well.
        /// </summary>
        protected void AddDictionaryItem<TEnum>(TEnum value, string text)
        {
            AddDictionaryItem(value, text, text);
        }

        /// <summary>
        /// Writes one DICTIONARY_ITEM row with TYPE_NAME set to the enum's short type name and
        /// VALUE set to its numeric value; for example, Sex.Женский with "Ж" gives TYPE_NAME "Sex"
        /// and SHORT_TEXT "Ж". VALUE is quoted in the column list.
        /// </summary>
        protected void AddDictionaryItem<TEnum>(TEnum value, string text, string shortText)
        {
            Database.Insert("DICTIONARY_ITEM", new[] { "ID", "TYPE_NAME", "\"VALUE\"", "TEXT", "SHORT_TEXT" },
                            new object[] { NextId(), typeof(TEnum).Name, Convert.ToInt64(value), text, shortText });
        }
    }

    /// <summary>
    /// Новая база: схема, сервер-владелец (центр), первый администратор (admin / admin) и справочники.
    /// </summary>
    [Migration(1)]
    public class InitialMigration : IXMENEXMigration
    {
        /// <summary>
        /// The steps run in this order because each later insert refers to an id obtained earlier.
        /// </summary>
        public override void Up()
        {
            // The tables have to exist before any insert, and HIBERNATE_SEQUENCE has to exist
            // before NextId is called.
            UpdateSchema();

            long serverId = NextId();
            // CLASS holds the discriminator that the mapping expects for a CentralAppServer row,
            // and IS_DB_OWNER marks this server as the owner of the database.
            Database.Insert("APPLICATION_SERVER", new[] { "ID", "CLASS", "CODE", "NAME", "IS_DB_OWNER" },
                            new object[] { serverId, "CentralAppServer", "CENTER", "Центр", 1 });
            long roleId = NextId();
            Database.Insert("\"ROLE\"", new[] { "ID", "NAME", "DESCRIPTION", "IS_DEFAULT" },
                            new object[] { roleId, "Администратор", "Все привилегии сервера", 0 });
            // Privileges are stored as the int value of the Privilege enum.
            Database.Insert("ROLE_PRIVILEGE", new[] { "ROLE_ID", "PRIVILEGE" }, new object[] { roleId, (int)Privilege.SuperUser });
            long userId = NextId();
            // The password is stored only as the hash that RoleManagerService.GetPasswordHash
            // produces, and the user belongs to the server created above.
            Database.Insert("USERS", new[] { "ID", "NAME", "DESCRIPTION", "PASSWORD_HASH", "APPLICATION_SERVER_ID" },
                            new object[] { userId, "admin", "Администратор", RoleManagerService.GetPasswordHash("admin"), serverId });
            // Links the user to the role with one row in the USER_ROLE link table.
            Database.Insert("USER_ROLE", new[] { "USER_ID", "ROLE_ID" }, new object[] { userId, roleId });

            // These rows give the display texts for the enum values that are stored above and
            // elsewhere.
            AddDictionaryItem(Privilege.SuperUser, "Суперпользователь");
            AddDictionaryItem(Privilege.AdminSettings, "Администрирование");
            AddDictionaryItem(Privilege.EventsLogExportAll, "Просмотр и выгрузка журнала событий");
            AddDictionaryItem(Privilege.EventsLogClear, "Очистка журнала событий");

            AddDictionaryItem(StatusType.CREATED, "Создано");
            AddDictionaryItem(StatusType.ON_CALC, "Формируется");
            AddDictionaryItem(StatusType.CALCULATED, "Сформировано");
            AddDictionaryItem(StatusType.TERMINATED, "Прервано");

            AddDictionaryItem(ReportType.Movemet, "Движение учащихся");
            AddDictionaryItem(ReportType.SubjectTeacher, "Учителя-предметники");
            AddDictionaryItem(ReportType.ClassRuk, "Классные руководители");
            AddDictionaryItem(ReportType.StudentInClass, "Учащиеся в классах");
            AddDictionaryItem(ReportType.ClassMaster, "Классы и классные руководители");
            AddDictionaryItem(ReportType.StudyPeriodResult, "Итоги учебного периода");
            AddDictionaryItem(ReportType.Ege, "ЕГЭ");
            AddDictionaryItem(ReportType.OtherTest, "Другие испытания");
            AddDictionaryItem(ReportType.Rik83, "РИК-83");
        }
    }

    /// <summary>
    /// Справочники параллелей и дисциплин.
    /// </summary>
    [Migration(2)]
    public class ClassTypesMigration : IXMENEXMigration
    {
        /// <summary>
        /// Creates no tables; it only fills DICTIONARY_ITEM, which the first step created.
        /// </summary>
        public override void Up()
        {
            // Indexed by the numeric ClassType value: value 0 gives "1 (спец.) класс" and value 5
            // gives "5 класс". A value above 12 would throw IndexOutOfRangeException and stop the
            // migration.
            string[] numbers = { "1 (спец.)", "1", "2", "3", "4", "5", "6", "7", "8", "9", "10", "11", "12" };
            foreach (ClassType type in Enum.GetValues(typeof(ClassType)))
                AddDictionaryItem(type, numbers[(int)type] + " класс");

            AddDictionaryItem(GroupSubject.РусскийЯзык, "Русский язык");
            AddDictionaryItem(GroupSubject.Литература, "Литература");
            AddDictionaryItem(GroupSubject.Математика, "Математика");
            AddDictionaryItem(GroupSubject.ИностранныйЯзык, "Иностранный язык");
            AddDictionaryItem(GroupSubject.Физика, "Физика");
            AddDictionaryItem(GroupSubject.Химия, "Химия");
            AddDictionaryItem(GroupSubject.Биология, "Биология");
            AddDictionaryItem(GroupSubject.История, "История");
            AddDictionaryItem(GroupSubject.Другое, "Другое");
        }
    }

    /// <summary>
    /// Характеристики МУО и адресный классификатор КЛАДР (его данные загружаются из файлов КЛАДР).
    /// </summary>
    [Migration(3)]
    public class RegionMigration : IXMENEXMigration
    {
        /// <summary>
        /// UpdateSchema picks up the mapped tables for this step, while the two address tables
        /// below are not entities and are created by hand.
        /// </summary>
        public override void Up()
        {
            UpdateSchema();
            // Both tables have the same columns and differ only in code width, 13 against 17;
            // INDEX is quoted.
            Database.ExecuteNonQuery("create table KLADR (NAME varchar(40) not null, SOCR varchar(10) not null, CODE varchar(13) not null, \"INDEX\" varchar(6))");
            Database.ExecuteNonQuery("create table STREET (NAME varchar(40) not null, SOCR varchar(10) not null, CODE varchar(17) not null, \"INDEX\" varchar(6))");

            AddDictionaryItem(MuoPropertyFolder.Root, "Характеристики МУО");
            AddDictionaryItem(MuoPropertyFolder.Ous, "Образовательные учреждения");
            AddDictionaryItem(MuoPropertyFolder.Staff, "Кадры");
            AddDictionaryItem(MuoPropertyType.OuCount, "Число ОУ");
            AddDictionaryItem(MuoPropertyType.StudentCount, "Число учащихся");
            AddDictionaryItem(MuoPropertyType.TeacherCount, "Число учителей");
            AddDictionaryItem(MuoPropertyType.HeadName, "Руководитель");
            AddDictionaryItem(MuoPropertyType.FoundationDate, "Дата образования");
        }
    }
}

namespace Migrations.db.migrations
{
    /// <summary>
    /// Участники испытаний, адресат сообщений миграции и справочник участников испытаний.
    /// </summary>
    [Migration(9)]
    public class TestParticipantMigration : IXMENEXMigration
    {
        /// <summary>
        /// UpdateSchema creates the tables for any entity the schema is still missing before the
        /// participant dictionary rows are added.
        /// </summary>
        public override void Up()
        {
            UpdateSchema();
            AddDictionaryItem(TestParticipantsType.IXкласс, "9 класс");
            AddDictionaryItem(TestParticipantsType.XIкласс, "11 класс");
        }
    }

    /// <summary>
    /// Справочники, которые читает выгрузка Chrono: пол, виды контактов, образование, вид работы.
    /// </summary>
    [Migration(10)]
    public class ChronoExportMigration : IXMENEXMigration
    {
        public override void Up()
        {
            UpdateSchema();
            // The two sex values are the only items in these steps that get a short text different
            // from the full text.
            AddDictionaryItem(Sex.Мужской, "Мужской", "М");
            AddDictionaryItem(Sex.Женский, "Женский", "Ж");
            AddDictionaryItem(ContactType.Home, "Домашний");
            AddDictionaryItem(ContactType.Mobile, "Мобильный");
            AddDictionaryItem(ContactType.Work, "Рабочий");
            AddDictionaryItem(ContactType.Email, "Электронная почта");
            AddDictionaryItem(EducationType.Среднее, "Среднее");
            AddDictionaryItem(EducationType.СреднееПрофессиональное, "Среднее профессиональное");
            AddDictionaryItem(EducationType.НеполноеВысшее, "Неполное высшее");
            AddDictionaryItem(EducationType.Высшее, "Высшее");
            AddDictionaryItem(JobType.Основная, "Основная");
            AddDictionaryItem(JobType.Совместительство, "Совместительство");
        }
    }

    /// <summary>
    /// Справочники перечислений, которые предлагает конструктор запросов: форма и вид обучения, тип занятия,
    /// вид ОУ, смена, тип оценки.
    /// </summary>
    [Migration(18)]
    public class QueryDesignerEnumsMigration : IXMENEXMigration
    {
        /// <summary>
        /// Adds dictionary rows only and does not touch the schema.
        /// </summary>
        public override void Up()
        {
            AddDictionaryItem(EducationFormType.Дневная, "Дневная");
            AddDictionaryItem(EducationFormType.Вечерняя, "Вечерняя");
            AddDictionaryItem(EducationFormType.СемейноеОбразование, "Семейное образование");
            AddDictionaryItem(EducationFormType.Экстернат, "Экстернат");
            AddDictionaryItem(LessonType.Учебное, "Учебное");
            AddDictionaryItem(LessonType.Консультация, "Консультация");
            AddDictionaryItem(LessonType.ПодготовкаКЭкзамену, "Подготовка к экзамену");
            AddDictionaryItem(LessonType.Факультатив, "Факультатив");
            AddDictionaryItem(LessonType.Индивидуальное, "Индивидуальное");
            AddDictionaryItem(LessonType.Кружок, "Кружок");
            AddDictionaryItem(OuClass.School, "Школа");
            AddDictionaryItem(OuClass.Gymnasium, "Гимназия");
            AddDictionaryItem(OuClass.Lyceum, "Лицей");
            AddDictionaryItem(SmenaType.Первая, "Первая");
            AddDictionaryItem(SmenaType.Вторая, "Вторая");
            AddDictionaryItem(SmenaType.Третья, "Третья");
            AddDictionaryItem(StudyType.Очная, "Очная");
            AddDictionaryItem(StudyType.Заочная, "Заочная");
            AddDictionaryItem(StudyType.Семейная, "Семейная");
            AddDictionaryItem(StudyType.Экстернат, "Экстернат");
            AddDictionaryItem(StudyType.Индивидуальная, "Индивидуальная");
            AddDictionaryItem(StandardMarkType.None, "Заведённая учителем");
            AddDictionaryItem(StandardMarkType.Quarter1, "1 четверть");
            AddDictionaryItem(StandardMarkType.Quarter2, "2 четверть");
            AddDictionaryItem(StandardMarkType.Quarter3, "3 четверть");
            AddDictionaryItem(StandardMarkType.Quarter4, "4 четверть");
            AddDictionaryItem(StandardMarkType.Half1, "1 полугодие");
            AddDictionaryItem(StandardMarkType.Half2, "2 полугодие");
            AddDictionaryItem(StandardMarkType.Trimester1, "1 триместр");
            AddDictionaryItem(StandardMarkType.Trimester2, "2 триместр");
            AddDictionaryItem(StandardMarkType.Trimester3, "3 триместр");
            AddDictionaryItem(StandardMarkType.YearMark, "Годовая");
            AddDictionaryItem(StandardMarkType.Exam, "Экзаменационная");
            AddDictionaryItem(StandardMarkType.Itog, "Итоговая");
        }
    }
}
