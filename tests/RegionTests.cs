/*
 * Drives the district-level services: the district passport and properties, filials, the address
 * classifier, the portal and statistics. Login uses the user name as the password and then calls
 * ResetNow on the context service. OnDistrictServer makes MUO1 the owner, logs in as muoadmin and
 * runs the given work. It restores CENTER in a finally block, so a failed assertion still leaves
 * the shared server as it found it. Several tests first seed rows through server.Session, using
 * raw SQL for the address tables and NHibernate saves for students, and then check what the
 * services return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Contracts.DTO;
using Contracts.DTO.Components;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.FilialHierarchy;
using Contracts.DTO.Muo;
using Contracts.DTO.Statistics;
using Contracts.Exceptions;
using Contracts.Services;
using DB.Objects;
using NHibernate;
using Xunit;

namespace Server.Tests
{
    /// <summary>
    /// District jobs (MUO passport, properties, filials), KLADR, portal and statistics through the wired
    /// services; district-only jobs run with MUO1 made the owner of the database.
    /// </summary>
    [Collection("server")]
    public class RegionTests
    {
        private readonly ServerFixture server;
        private readonly SchoolData data;
        private readonly IMuoService muo;

        public RegionTests(ServerFixture server)
        {
            this.server = server;
            data = server.Data;
            muo = server.Get<IMuoService>("MuoService");
        }

        private void Login(string user)
        {
            server.Get<ILogonService>("LogonService").Login(user, user);
            // One test moves ContextService.Now a year ahead, and this call after every login
            // means later tests start from a reset clock.
            server.Get<IContextService>("ContextService").ResetNow();
        }

        /// <summary>Runs the work on the district server MUO1, logged in as its administrator.</summary>
        private void OnDistrictServer(Action work)
        {
            var factory = server.Get<ISessionFactory>("SessionFactory");
            SchoolData.SetOwner(factory, "MUO1");
            try
            {
                Login("muoadmin");
                work();
            }
            finally
            {
                // Runs even when the work throws, so a failing district test cannot leave MUO1 as
                // owner for the rest of the collection.
                SchoolData.SetOwner(factory, "CENTER");
            }
        }

        private DtoMuoPropertyFolder Folder(MuoPropertyFolder folder)
        {
            // Single throws unless exactly one child of the root carries the requested folder
            // value.
            return muo.GetRootPropertyFolder().Children.Single(f => f.Folder == folder);
        }

        [Fact]
        public void MuoPassportAndPropertiesAreSavedAndAnInvalidValueIsRefused()
        {
            Login("admin");
            DtoMuoPassport passport = muo.GetPassport(data.Muo.Id);
            passport.Main.Name = "Управление образования района";
            passport.Main.Address = new DtoAddress { Settlement = "Емельяново", Street = "Ленина" };
            // SavePassport returns the new version. The local passport still holds the old one, so
            // saving it a second time throws ObjectVersionException.
            long version = muo.SavePassport(passport);
            DtoMuoPassport saved = muo.GetPassport(data.Muo.Id);
            Assert.Equal(version, saved.Version);
            Assert.Equal("Ленина", saved.Main.Address.Street);
            Assert.Throws<ObjectVersionException>(() => muo.SavePassport(passport));

            DtoMuoPropertyFolder root = muo.GetRootPropertyFolder();
            Assert.Equal(MuoPropertyFolder.Root, root.Folder);
            // The root's children are checked in order: the schools folder comes first, then the
            // staff folder.
            Assert.Equal(new[] { "Образовательные учреждения", "Кадры" }, root.Children.Select(c => c.Text).ToArray());
            Assert.Equal(new[] { MuoPropertyType.OuCount, MuoPropertyType.StudentCount },
                         muo.GetPropertyTypesForFolder(MuoPropertyFolder.Ous).Select(t => t.Key).ToArray());

            IList<DtoMuoProperty> properties = muo.GetPropertiesForFolder(data.Muo.Id, Folder(MuoPropertyFolder.Staff), data.Year.Id);
            // A non-integer value must be refused as a whole save. The message names the property
            // by its caption and states the expected kind of value.
            properties.Single(p => p.MuoPropertyType == MuoPropertyType.TeacherCount).Data = "много";
            var error = Assert.Throws<ServerValidationException>(() => muo.SaveProperties(properties));
            Assert.Contains("«Число учителей»: ожидается целое число", error.Message);

            properties.Single(p => p.MuoPropertyType == MuoPropertyType.TeacherCount).Data = "120";
            muo.SaveProperties(properties);
            DtoMuoProperty teachers = muo.GetPropertiesForFolder(data.Muo.Id, Folder(MuoPropertyFolder.Staff), data.Year.Id)
                .Single(p => p.MuoPropertyType == MuoPropertyType.TeacherCount);
            Assert.Equal("120", teachers.Data);
            // After saving, the id is no longer -1, so the value was read from a stored row.
            Assert.NotEqual(-1, teachers.MuoPropertyId);
        }

        [Fact]
        public void ADistrictServerCopiesItsPropertiesIntoANewStudyYear()
        {
            OnDistrictServer(() =>
                                 {
                                     Assert.Equal("Район", muo.GetOwner().Name);
                                     Assert.Equal("MUO1", muo.GetCurrent().IxmenexCode);
                                     IList<DtoMuoProperty> properties = muo.GetPropertiesForFolder(data.Muo.Id, Folder(MuoPropertyFolder.Ous), data.Year.Id);
                                     properties[0].Data = "7";
                                     muo.SaveProperties(properties);

                                     // A clock one year ahead makes CopyProperties copy into the
                                     // next study year, data.NextYear, where the saved "7" is then
                                     // found.
                                     server.Get<IContextService>("ContextService").Now = DateTime.Now.AddYears(1);
                                     muo.CopyProperties();
                                     Assert.Equal("7", muo.GetPropertiesForFolder(data.Muo.Id, Folder(MuoPropertyFolder.Ous), data.NextYear.Id)[0].Data);
                                     // On a district server this method throws IxmenexException.
                                     Assert.Throws<IxmenexException>(() => muo.TempMethod_CopyProperties());
                                 });
        }

        [Fact]
        public void FilialsAreMadeDocumentedMovedAndUndone()
        {
            OnDistrictServer(() =>
                                 {
                                     DtoFilialsHierarchy tree = muo.GetFilialsHierarchy();
                                     Assert.Equal(OuFilialHierarchyType.MuoNode, tree.Type);
                                     // At first both schools sit directly under the district node;
                                     // the ids are sorted because the tree's order is not relied
                                     // on.
                                     Assert.Equal(new[] { data.Ou.Id, data.Ou2.Id }, tree.Ous.Select(o => o.Id).OrderBy(i => i).ToArray());

                                     // Turns OU2 into a filial of OU1 with a document. Afterwards
                                     // the tree shows only OU1 at the top, with one filial node
                                     // beneath it.
                                     muo.MakeFilialFromOu(data.Ou2.Id, data.Ou.Id, new DtoOuDocument { Number = "1", Seria = "ЛО" });
                                     DtoFilialsHierarchy school = muo.GetFilialsHierarchy().Ous.Single();
                                     Assert.Equal(data.Ou.Id, school.Id);
                                     Assert.Equal(OuFilialHierarchyType.FilialNode, school.Ous.Single().Type);

                                     DtoOuDocument document = muo.GetFilialDocument(data.Ou2.Id);
                                     Assert.Equal("1", document.Number);
                                     document.Number = "2";
                                     muo.SaveFilialDocument(document);
                                     Assert.Equal("2", muo.GetFilialDocument(data.Ou2.Id).Number);
                                     // OU2 is now OU1's filial, so moving OU1 under OU2 must fail
                                     // with some exception.
                                     Assert.ThrowsAny<Exception>(() => muo.MoveFilialToOtherOu(data.Ou.Id, data.Ou2.Id));

                                     // Undoing the filial brings back two top-level schools and
                                     // removes its document, which then reads as null.
                                     muo.MakeOuFromFilial(data.Ou2.Id);
                                     Assert.Equal(2, muo.GetFilialsHierarchy().Ous.Count);
                                     Assert.Null(muo.GetFilialDocument(data.Ou2.Id));
                                 });
            // These calls run after the owner has been restored to CENTER and still see the
            // district and both of its schools.
            Assert.Contains(muo.GetAll(), m => m.IxmenexCode == "MUO1");
            Assert.Equal(new[] { "OU1", "OU2" }, muo.GetOuList(data.Muo.Id).Select(o => o.IxmenexCode).OrderBy(c => c).ToArray());
        }

        [Fact]
        public void KladrGivesRegionsDistrictsSettlementsAndStreets()
        {
            server.Session(s =>
                        {
                            // Each row gives a name, its abbreviation and its code. The service
                            // must place every row at its own level from these alone.
                            foreach (var row in new[] { new[] { "Красноярский", "край", "2400000000000" }, new[] { "Емельяновский", "р-н", "2401000000000" },
                                                        new[] { "Емельяново", "пгт", "2401000000100" }, new[] { "Красноярск", "г", "2400000100000" } })
                                s.CreateSQLQuery("insert into KLADR (NAME, SOCR, CODE) values (?, ?, ?)").SetParameter(0, row[0]).SetParameter(1, row[1]).SetParameter(2, row[2]).ExecuteUpdate();
                            // The lambda returns the update count only because Session expects a
                            // value; the test ignores it.
                            return s.CreateSQLQuery("insert into STREET (NAME, SOCR, CODE) values (?, ?, ?)").SetParameter(0, "Ленина").SetParameter(1, "ул").SetParameter(2, "24010000001000100").ExecuteUpdate();
                        });
            var kladr = server.Get<IKladrService>("KladrService");

            Assert.Equal("Красноярский", kladr.GetRegions().Single().Name);
            Assert.Equal("Емельяновский", kladr.GetDistricts("Красноярский").Single().Name);
            Assert.Equal("Емельяново", kladr.GetSettlements("Красноярский", "Емельяновский").Single().Name);
            // A null district returns the settlements that sit directly under the region rather
            // than under any district.
            Assert.Equal("Красноярск", kladr.GetSettlements("Красноярский", null).Single().Name);
            Assert.Equal("ул", kladr.GetStreets("Красноярский", "Емельяновский", "Емельяново").Single().Socr);
            // An unknown region gives an empty list, not an exception.
            Assert.Empty(kladr.GetDistricts("Нет такого"));
        }

        /// <summary>
        /// Saves a pupil with a birth-certificate series and number and a membership in OU1 that
        /// began two years ago. A null left date means the pupil is still enrolled. The code "P-"
        /// plus the number later names the card file.
        /// </summary>
        private Student Pupil(ISession s, string family, string number, DateTime? left)
        {
            var student = new Student { IxmenexCode = "P-" + number };
            student.Person.Fio.Family = family;
            student.Person.Fio.Name = "Анна";
            s.Save(student);
            s.Save(new StudentDocument { Student = student, Seria = "II-БА", Number = number, DocType = DocumentType.Свидетельство });
            s.Save(new StudentInOu { Student = student, Ou = s.Get<Ou>(data.Ou.Id), Period = new Period(DateTime.Now.AddYears(-2), left) });
            return student;
        }

        [Fact]
        public void ThePortalFindsStudentsAndGivesTheCardOfOneWhoLeft()
        {
            Login("admin");
            // The first pupil is still in school; the second left yesterday.
            long[] ids = server.Session(s => new[] { Pupil(s, "Иванова", "111", null).Id, Pupil(s, "Петрова", "222", DateTime.Now.AddDays(-1)).Id });
            var portal = server.Get<IPortalService>("PortalService");

            var found = portal.FindStudents("Иванова", "Анна", null, "II-БА", "111").Students.Single();
            Assert.Equal(ids[0], found.Id);
            Assert.False(found.IsLeftOu);
            // The card is refused for a pupil still in school. It is also refused when the id does
            // not belong to the pupil matched by the search data.
            Assert.Throws<IxmenexException>(() => portal.GetStudent("Иванова", "Анна", null, "II-БА", "111", ids[0]));
            Assert.Throws<IxmenexException>(() => portal.GetStudent("Петрова", "Анна", null, "II-БА", "222", ids[0]));

            // For the pupil who left, the card comes back as a pair: the file name (code plus
            // ".xml") and UTF-8 bytes that contain the family name.
            KeyValuePair<string, byte[]> card = portal.GetStudent("Петрова", "Анна", null, "II-БА", "222", ids[1]);
            Assert.Equal("P-222.xml", card.Key);
            Assert.Contains("Петрова", Encoding.UTF8.GetString(card.Value));
        }

        [Fact]
        public void StatisticsCountStudentsOfDistrictsSchoolsAndClassesAndShowMovement()
        {
            Login("admin");
            // Seeds a pupil in OU1, a new class of OU1's plan opened ten days ago with exactly one
            // student, and one summary and one detailed movement row.
            long classId = server.Session(s =>
                                       {
                                           Pupil(s, "Сидорова", "333", null);
                                           var schoolClass = new SchoolClass { ClassType = ClassType.IVкласс, Letter = "Ю", StudyPlan = s.Get<StudyPlan>(data.Plan.Id), Period = new Period(DateTime.Now.AddDays(-10), null) };
                                           s.Save(schoolClass);
                                           var pupil = new Student();
                                           s.Save(pupil);
                                           s.Save(new StudentInClass { Student = pupil, SchoolClass = schoolClass, Period = new Period(DateTime.Now.AddDays(-10), null) });
                                           s.Save(new SummaryMovement { Region = "Район", InCount = 3, OutCount = 1 });
                                           s.Save(new DetailedMovement { Region = "Район", Ou = "Школа №1", InCount = 3, OutCount = 1 });
                                           return schoolClass.Id;
                                       });
            var statistics = server.Get<IStatisticsService>("StatisticsService");
            DateTime now = DateTime.Now;

            DtoRegionWithCount region = statistics.GetRegionAppServersStats(now).Single(r => r.RegionAppServerId == data.Region.Id);
            int inOu1 = statistics.GetOuList(data.Region.Id, now).Single(o => o.OuId == data.Ou.Id).StudentsCount;
            // Other tests on the shared server may add pupils, so OU1's count is only required to
            // be at least one. The region's total must still equal OU1's count.
            Assert.True(inOu1 >= 1);
            Assert.Equal(inOu1, region.StudentsCount);
            // The class is new to this test, so it holds exactly the one student saved into it.
            Assert.Equal(1, statistics.GetSchoolClassListInfo(data.Ou.Id, now).Single(c => c.SchoolClassId == classId).StudentsCount);
            Assert.Equal("Школа №1", statistics.GetOuInfo(data.Ou.Id).Name);
            // The movement rows saved above are read back by their region name.
            Assert.Contains(statistics.GetRegionAppServersMovement(), m => m.Region == "Район" && m.InCount == 3);
            Assert.Equal("Школа №1", statistics.GetRegionMovementInfo("Район").Ous.Single().Ou);
        }
    }
}
