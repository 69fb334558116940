/*
 * Seeds a migrated test database with study years, a district server and its passport, two
 * schools, study plans and three users, then keeps the saved entities in properties for the tests.
 * The constructor saves everything on its own session in one transaction, so a failure before the
 * commit stores none of it. SetOwner then marks which server the database belongs to.
 */
using System;
using System.Collections.Generic;
using Contracts;
using Contracts.DTO.Components;
using Contracts.Utils;
using DB.Objects;
using DB.Utils;
using NHibernate;

namespace Server.Tests
{
    /// <summary>
    /// A district (MUO1) with two schools (OU1, OU2) under the Central server, study years around today,
    /// a study plan of OU1 for this year and the last, the administrators of OU1 and MUO1, and a teacher
    /// of OU1 who may only see the classes he leads.
    /// </summary>
    public class SchoolData
    {
        public SchoolData(ISessionFactory factory)
        {
            using (ISession s = factory.OpenSession())
            using (ITransaction tx = s.BeginTransaction())
            {
                int year = Utils.CalcYearNumber(DateTime.Now);
                // Three study years, each running from 1 September of its number to 31 August of
                // the next. For a current year number N the loop makes N-1, N and N+1 and keeps
                // them as PreviousYear, Year and NextYear.
                for (int y = year - 1; y <= year + 1; y++)
                {
                    var studyYear = new StudyYear { YearNumber = y, Period = new Period(new DateTime(y, 9, 1), new DateTime(y + 1, 8, 31)) };
                    s.Save(studyYear);
                    if (y == year - 1) PreviousYear = studyYear;
                    if (y == year) Year = studyYear;
                    if (y == year + 1) NextYear = studyYear;
                }
                // The migrated database is expected to hold the CENTER server already; if none
                // matches, SingleOrDefault gives null and the district is saved without a parent.
                var center = s.QueryOver<ApplicationServer>().Where(a => a.Code == "CENTER").SingleOrDefault();
                var region = new RegionAppServer { Code = "MUO1", Name = "Район", Parent = center };
                s.Save(region);
                Muo = new MuoPassport { IxmenexCode = "MUO1", MuoName = "Управление образования", ApplicationServer = region };
                s.Save(Muo);
                Region = region;
                Ou = School(s, region, "OU1", "Школа №1");
                Ou2 = School(s, region, "OU2", "Школа №2");
                // Both plans refer to years the loop has already saved; only the plan for the
                // current year is kept in Plan.
                Plan = new StudyPlan { Ou = Ou, StudyYear = Year };
                s.Save(Plan);
                s.Save(new StudyPlan { Ou = Ou, StudyYear = PreviousYear });

                Teacher = new Worker();
                Teacher.Person.Fio.Family = "Учителев";
                Teacher.Person.Fio.Name = "Иван";
                s.Save(Teacher);
                // The teacher's own role holds just this privilege. As for every user here, the
                // password is the user name, so logging in is Login(name, name).
                NewUser(s, "teacher", "Классный руководитель", Teacher, Ou.ApplicationServer, Privilege.ViewClassByClassMaster);
                // Both administrators share the existing administrator role instead of getting a
                // role of their own; one is bound to the OU1 server and one to the district.
                var adminRole = s.QueryOver<Role>().Where(r => r.Name == "Администратор").SingleOrDefault();
                s.Save(new User { Name = "ouadmin", PasswordHash = RoleManagerService.GetPasswordHash("ouadmin"), ApplicationServer = Ou.ApplicationServer, Roles = new List<Role> { adminRole } });
                s.Save(new User { Name = "muoadmin", PasswordHash = RoleManagerService.GetPasswordHash("muoadmin"), ApplicationServer = region, Roles = new List<Role> { adminRole } });
                tx.Commit();
            }
        }

        /// <summary>Makes the server with this code the owner of the database, as if it had been extracted for it.</summary>
        public static void SetOwner(ISessionFactory factory, string code)
        {
            using (ISession s = factory.OpenSession())
            using (ITransaction tx = s.BeginTransaction())
            {
                // Every server is compared, so the matching one becomes owner and all others are
                // cleared; a code that matches none leaves no owner. The session tracks the loaded
                // servers, so the commit writes the changes.
                foreach (ApplicationServer server in s.QueryOver<ApplicationServer>().List())
                    server.IsDbOwner = server.Code == code;
                tx.Commit();
            }
        }

        /// <summary>A user of the server, with a role of his own that holds these privileges.</summary>
        public static User NewUser(ISession s, string name, string role, Worker worker, ApplicationServer server, params Privilege[] privileges)
        {
            // A new role is saved on every call, even when one with the same name exists. Nothing
            // is committed here; the caller's transaction decides.
            var userRole = new Role { Name = role, Privileges = new List<Privilege>(privileges) };
            s.Save(userRole);
            var user = new User { Name = name, PasswordHash = RoleManagerService.GetPasswordHash(name), Worker = worker, ApplicationServer = server, Roles = new List<Role> { userRole } };
            s.Save(user);
            return user;
        }

        private static Ou School(ISession s, RegionAppServer region, string code, string name)
        {
            var server = new SchoolAppServer { Code = code, Name = name, Parent = region };
            s.Save(server);
            // The short name equals the full name, and the school server reports the short name as
            // its owner's name.
            var ou = new Ou { IxmenexCode = code, OuName = name, OuShortName = name, IsActive = true, ApplicationServer = server };
            s.Save(ou);
            return ou;
        }

        public StudyYear PreviousYear { get; private set; }
        public StudyYear Year { get; private set; }
        public StudyYear NextYear { get; private set; }
        public RegionAppServer Region { get; private set; }
        public MuoPassport Muo { get; private set; }
        public Ou Ou { get; private set; }
        public Ou Ou2 { get; private set; }
        public StudyPlan Plan { get; private set; }
        public Worker Teacher { get; private set; }
    }
}
