/*
 * Serves the server side of test editing: listing tests, creating, editing and deleting a test,
 * maintaining its participants per subject, editing marks and importing marks from a table. Every
 * write method and the single-test reads run under the instance-wide testLock. Save,
 * SaveParticipants and SaveMarks first confirm that the entity still exists and that the client's
 * Version matches the stored one, then ask TestDao whether editing is allowed at
 * ContextService.Now. Save, Delete, SaveParticipants and SaveMarks end by writing an audit event
 * built from the test text and the year of its period start. ImportMarks groups rows by school and
 * either saves marks locally on a school server or sends one migration message per school.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Contracts;
using Contracts.Attributes;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.MigrationMessages;
using Contracts.DTO.MigrationMessages.Xml;
using Contracts.DTO.Test;
using Contracts.Exceptions;
using Contracts.Services;
using Contracts.Utils;
using DB.Dao.Interfaces;
using DB.Objects;
using DB.Services.Interfaces;
using Spring.Transaction.Interceptor;

namespace Server.Services
{
    /// <summary>
    /// Сервис редактирования тестирований
    /// </summary>
    public class TestService : ITestService
    {
        /// <summary>
        /// Сервис конверции
        /// </summary>
        public IConverterService ConverterService
        {
            // The getter is private and the setter public, so the converter is assigned from
            // outside and only read inside this class; every dependency below follows the same
            // pattern.
            private get;
            set;
        }

        /// <summary>
        /// #DAO-сервис прикладного сервака
        /// </summary>
        public IApplicationServerDao ApplicationServerDao
        {
            private get;
            set;
        }

        /// <summary>
        /// #DAO-сервис тестирований
        /// </summary>
        public ITestDao TestDao
        {
            private get;
            set;
        }

        /// <summary>
        /// #DAO-сервис генеральных котегорий
        /// </summary>
        public IEgeSubjectDao EgeSubjectDao
        {
            private get;
            set;
        }

        /// <summary>
        /// #DAO-сервис участников тестирований
        /// </summary>
        public ITestParticipantDao TestParticipantDao
        {
            private get;
            set;
        }

        /// <summary>
        /// Сервис времени
        /// </summary>
        public IContextService ContextService
        {
            // Now from this service is the moment against which test, participant and mark
            // editability and the student-in-school lookups are judged.
            private get;
            set;
        }

        /// <summary>
        /// #DAO-сервис учеников в ОУ
        /// </summary>
        public IStudentInOuDao StudentInOuDao
        {
            private get;
            set;
        }

        /// <summary>
        /// Сервис миграции сообщений
        /// </summary>
        public IMigrationMessageService MigrationMessageService
        {
            private get;
            set;
        }

        /// <summary>
        /// Сервис аудита
        /// </summary>
        public IAuditService AuditService
        {
            private get;
            set;
        }

        /// <summary>
        /// Получить список
        /// </summary>
        /// <returns>Список</returns>
        [TransactionAttribute(ReadOnly = true)]
        [RequireAnyPrivilege("", Privilege.TestEdit, Privilege.TestEditParticipant, Privilege.TestEditAssessment)]
        public IList<DtoTest> GetAll(long appServId)
        {
            // The entities are converted with ConverterService.ToDto, and ToList evaluates that
            // conversion inside this read-only transaction.
            ApplicationServer appServ = ApplicationServerDao.Get(appServId);
            return TestDao.GetAll(appServ).Select(t => ConverterService.ToDto(t)).ToList();
        }

        /// <summary>
        /// Получить список для отчетов
        /// </summary>
        /// <returns>Список для отчетов</returns>
        [TransactionAttribute(ReadOnly = true)]
        [RequireAnyPrivilege("", Privilege.TestEditClassPupil)]
        public IList<DtoTest> GetAllForReport(long appServId)
        {
            // Works like GetAll but uses the DAO's report query and requires the class-pupil
            // privilege instead.
            ApplicationServer appServ = ApplicationServerDao.Get(appServId);
            return TestDao.GetAllForReport(appServ).Select(t => ConverterService.ToDto(t)).ToList();
        }

        /// <summary>
        /// One lock object per service instance serialises the check-then-write sequences below, so
        /// two edits handled by this instance cannot both pass the version check against the same
        /// stored version.
        /// </summary>
        readonly object testLock = new object();

        /// <summary>
        /// Сохранить
        /// </summary>
        /// <param name="dtoTest">Тестирование</param>
        /// <returns>Версию тестирования</returns>
        [TransactionAttribute]
        [RequireAnyPrivilege("", Privilege.TestEdit)]
        public long Save(DtoTest dtoTest)
        {
            lock (testLock)
            {
                // An Id of -1 means a new test, created with the DB owner server as organizer; any
                // other Id loads the stored entity, which is null if it has been deleted
                // meanwhile.
                Test testDb = dtoTest.Id != -1
                                  ? TestDao.Get(dtoTest.Id)
                                  : new Test { Organizer = ApplicationServerDao.GetDbOwner() };
                if (testDb == null)
                    throw new ObjectDeletedException(
                        string.Format("Тестирование '{0} - {1}' было удалено за время редактирования", dtoTest.Code,
                                      dtoTest.Text));
                // Optimistic concurrency: the client sends the Version it read, so if it read
                // version 3 but the stored test is now at version 4, the save throws instead of
                // overwriting the other change.
                if (dtoTest.Version != testDb.Version)
                    throw new ObjectVersionException(
                        string.Format("Тестирование '{0} - {1}' было изменено за время редактирования", dtoTest.Code,
                                      dtoTest.Text));
                // The DAO decides editability for the current moment from ContextService; if it
                // refuses, nothing has been changed yet.
                if (!TestDao.TestEditable(dtoTest.Id, ContextService.Now))
                    throw new TestNotEditableException();

                // Utils.UpdateObject receives the entity, the DTO and the converter's
                // UpdateFromDto as the step that copies values, and the entity is then persisted.
                Utils.UpdateObject(testDb, dtoTest, (test, dto) => ConverterService.UpdateFromDto(test, dto));
                TestDao.Save(testDb);
                // Edit and add are distinguished by the incoming Id rather than by the entity;
                // both audit texts read Period.BeginDate.Value, so the period start must be set.
                if (dtoTest.Id != -1)
                    AuditService.Save(AuditEventType.TestEdit,
                                      string.Format("{0} {1}", testDb.Text, testDb.Period.BeginDate.Value.Year));
                if (dtoTest.Id == -1)
                    AuditService.Save(AuditEventType.TestAdd,
                                      string.Format("{0} {1}", testDb.Text, testDb.Period.BeginDate.Value.Year));

                // The Version read after TestDao.Save is returned so the client can send it back
                // with its next save.
                return testDb.Version;
            }
        }

        /// <summary>
        /// Удалить тестирование
        /// </summary>
        /// <param name="testId">Id тестирования</param>
        [TransactionAttribute]
        [RequireAnyPrivilege("", Privilege.TestEdit)]
        public void Delete(long testId)
        {
            // The test is loaded before deletion so that its text and period are still available
            // for the audit message afterwards.
            Test testDb = TestDao.Get(testId);
            lock (testLock)
            {
                if (!TestDao.TestEditable(testId, ContextService.Now))
                    throw new TestNotEditableException();

                // Participant rows are removed before the test itself, so no participant refers to
                // a test that no longer exists.
                TestParticipantDao.RemoveFromTest(testId);
                TestDao.Delete(testId);
            }
            // Auditing runs after the lock is released but still inside the method's transaction.
            AuditService.Save(AuditEventType.TestDel,
                              string.Format("{0} {1}", testDb.Text, testDb.Period.BeginDate.Value.Year));
        }

        /// <summary>
        /// Получить тестирование
        /// </summary>
        /// <param name="testId">id тестирования</param>
        /// <returns>Тестирование</returns>
        [TransactionAttribute(ReadOnly = true)]
        [RequireAnyPrivilege("", Privilege.TestEdit)]
        public DtoTest Get(long testId)
        {
            lock (testLock)
            {
                // Existence is checked first, so a deleted test produces a descriptive
                // ObjectDeletedException rather than a null DTO.
                Test test = TestDao.Get(testId);
                if (test == null)
                    throw new ObjectDeletedException("Тестирование было удалено, редактирование невозможно");
                return ConverterService.ToDto(TestDao.Get(testId));
            }
        }

        /// <summary>
        /// Сохранить участников
        /// </summary>
        /// <param name="dtoTest">Участники тестирования</param>
        [TransactionAttribute]
        [RequireAnyPrivilege("", Privilege.TestEditParticipant)]
        public void SaveParticipants(DtoTestParticipants dtoTest)
        {
            lock (testLock)
            {
                Test testDb = TestDao.Get(dtoTest.Id);
                if (testDb == null)
                    throw new ObjectDeletedException(
                        string.Format("Тестирование '{0} - {1}' было удалено за время редактирования", dtoTest.Code,
                                      dtoTest.Text));
                if (dtoTest.Version != testDb.Version)
                    throw new ObjectVersionException(
                        string.Format("Тестирование '{0} - {1}' было изменено за время редактирования", dtoTest.Code,
                                      dtoTest.Text));
                // Participants have their own editability rule from the DAO, checked separately
                // from the test's own rule.
                if (!TestDao.TestParticipantsEditable(dtoTest.Id, ContextService.Now))
                    throw new TestNotEditableException();
                // Only participants of this one subject are compared; participants of the test's
                // other subjects are not touched.
                long subjectId = dtoTest.Subject.Id;
                IList<DtoTestParticipant> oldParticipants = TestParticipantDao.GetTestParticipants(
                    dtoTest.Id, subjectId);
                IList<DtoTestParticipant> newParticipants = dtoTest.Participants;
                // First pass: each stored participant whose StudentInClassId is missing from the
                // incoming list is removed from this test subject.
                foreach (DtoTestParticipant tp in oldParticipants)
                {
                    bool exist = false;
                    foreach (DtoTestParticipant ntp in newParticipants)
                        if (tp.StudentInClassId == ntp.StudentInClassId)
                        {
                            exist = true;
                            break;
                        }
                    if (!exist)
                        TestParticipantDao.RemoveFromTestSubject(dtoTest.Id, subjectId, tp.StudentInClassId);
                }
                // Second pass: each incoming participant not already stored is added, while those
                // in both lists are left as they are. For example, stored {1, 2} and incoming {2,
                // 3} removes 1 and adds 3, and resubmitting an unchanged list does nothing.
                foreach (DtoTestParticipant ntp in newParticipants)
                {
                    bool exist = false;
                    foreach (DtoTestParticipant tp in oldParticipants)
                        if (ntp.StudentInClassId == tp.StudentInClassId)
                        {
                            exist = true;
                            break;
                        }
                    if (!exist)
                        TestParticipantDao.AddToTestSubject(dtoTest.Id, subjectId, ntp.StudentInClassId);
                }
                // One audit event covers the whole participant edit, however many rows were added
                // or removed.
                AuditService.Save(AuditEventType.TestEdit,
                                  string.Format("редактирование участников тестирования {0} {1}", testDb.Text,
                                                testDb.Period.BeginDate.Value.Year));
            }
        }

        /// <summary>
        /// Получить участников тестирования по категории тестирования
        /// </summary>
        /// <param name="testId">Id тестирования</param>
        /// <param name="subjectId">Id категории тестирования</param>
        /// <returns>Участники тестирования</returns>
        [TransactionAttribute(ReadOnly = true)]
        [RequireAnyPrivilege("", Privilege.TestEditParticipant)]
        public DtoTestParticipants GetTestParticipants(long testId, long subjectId)
        {
            lock (testLock)
            {
                Test test = TestDao.Get(testId);
                if (test == null)
                    throw new ObjectDeletedException("Тестирование было удалено, редактирование участников невозможно");

                // The Version returned here is the value SaveParticipants later compares, and
                // Editable reports the same DAO check that SaveParticipants enforces.
                return new DtoTestParticipants
                           {
                               Id = test.Id,
                               Version = test.Version,
                               Code = test.Code,
                               ParticipantsType = test.ParticipantsType,
                               ShortText = test.ShortText,
                               Text = test.Text,

                               Editable = TestDao.TestParticipantsEditable(test.Id, ContextService.Now),
                               Subject = ConverterService.ToDto(EgeSubjectDao.Get(subjectId)),
                               Participants = TestParticipantDao.GetTestParticipants(testId, subjectId)
                           };
            }
        }

        /// <summary>
        /// Получить участников тестирования с оценками по категории тестирования
        /// </summary>
        /// <param name="testId">Id тестирования</param>
        /// <param name="subjectId">Id категории тестирования</param>
        /// <returns>Участники тестирования с оценками</returns>
        [TransactionAttribute(ReadOnly = true)]
        [RequireAnyPrivilege("", Privilege.TestEditAssessment)]
        public DtoTestMarks GetTestMarks(long testId, long subjectId)
        {
            lock (testLock)
            {
                Test test = TestDao.Get(testId);
                if (test == null)
                    throw new ObjectDeletedException("Тестирование было удалено, редактирование оценок невозможно");

                // Mirrors GetTestParticipants but uses the marks editability rule and returns the
                // participants' marks for this subject.
                return new DtoTestMarks
                           {
                               Id = test.Id,
                               Version = test.Version,
                               Code = test.Code,
                               ShortText = test.ShortText,
                               Text = test.Text,

                               Editable = TestDao.TestMarksEditable(test.Id, ContextService.Now),
                               Subject = ConverterService.ToDto(EgeSubjectDao.Get(subjectId)),
                               Marks = TestParticipantDao.GetTestMarks(testId, subjectId)
                           };
            }
        }

        /// <summary>
        /// Сохранить оценки
        /// </summary>
        /// <param name="dtoTest">Тестирование</param>
        [TransactionAttribute]
        [RequireAnyPrivilege("", Privilege.TestEditAssessment)]
        public void SaveMarks(DtoTestMarks dtoTest)
        {
            lock (testLock)
            {
                Test testDb = TestDao.Get(dtoTest.Id);
                if (testDb == null)
                    throw new ObjectDeletedException(
                        string.Format("Тестирование '{0} - {1}' было удалено за время редактирования", dtoTest.Code,
                                      dtoTest.Text));
                if (dtoTest.Version != testDb.Version)
                    throw new ObjectVersionException(
                        string.Format("Тестирование '{0} - {1}' было изменено за время редактирования", dtoTest.Code,
                                      dtoTest.Text));
                // Marks have their own editability rule from the DAO, separate from the rules for
                // the test and its participants.
                if (!TestDao.TestMarksEditable(dtoTest.Id, ContextService.Now))
                    throw new TestNotEditableException();

                // Each mark row carries its own participant Version, so a deleted or concurrently
                // changed participant throws partway through the loop.
                foreach (DtoTestParticipantMark etm in dtoTest.Marks)
                {
                    TestParticipant tpDb = TestParticipantDao.Get(etm.Id);
                    if (tpDb == null)
                        throw new ObjectDeletedException(
                            string.Format("Участник/оценка '{0} - {1}' был удален за время редактирования",
                                          etm.Fio.LongFio, dtoTest.Subject.Text));
                    if (etm.Version != tpDb.Version)
                        throw new ObjectVersionException(
                            string.Format("Участник/оценка '{0} - {1}' был изменен за время редактирования", etm.Fio.LongFio,
                                          dtoTest.Subject.Text));

                    // Both the five-point and the hundred-point marks are copied exactly as sent.
                    tpDb.Mark5 = etm.Mark5;
                    tpDb.Mark100 = etm.Mark100;
                    TestParticipantDao.Save(tpDb);
                }

                AuditService.Save(AuditEventType.TestEdit,
                                  string.Format("редактирование оценок тестирования {0} {1}", testDb.ShortText,
                                                testDb.Period.BeginDate.Value.Year));
            }
        }

        /// <summary>
        /// Загрузить оценки из файла
        /// </summary>
        /// <returns> возвращает список ошибок в строках при загрузки файла и их причины</returns>
        [TransactionAttribute]
        [RequireAnyPrivilege("", Privilege.TestAssesmentTransfer)]
        public IDictionary<XmlTestMark, string> ImportMarks(long testId, long subjectId, DataTable dataTable)
        {
            lock (testLock)
            {
                // Maps each rejected row to its reason text; an empty result tells the caller that
                // the import went ahead.
                var result = new Dictionary<XmlTestMark, string>();

                // Rows are grouped by the school the student belongs to, and a row appears under
                // every school in which the student is found.
                var ousMarks = new Dictionary<Ou, List<XmlTestMark>>();
                ApplicationServer appServerDb = ApplicationServerDao.GetDbOwner();
                for (int i = 0; i < dataTable.Rows.Count; i++)
                {
                    DataRow dr = dataTable.Rows[i];
                    // Cells are read by their Russian column headers and cast to string, so a
                    // missing column or a non-string cell throws.
                    string docSeria = (string)dr["Документ серия"];
                    string docNumber = (string)dr["Документ номер"];
                    // Students are matched by document series and number as of ContextService.Now;
                    // a row with no match is rejected and is not grouped.
                    IList<StudentInOu> studentsInOus = StudentInOuDao.FindStudentInOu(docSeria, docNumber,
                                                                                      ContextService.Now);
                    var testMark = new XmlTestMark(dr);
                    if (studentsInOus.Count == 0)
                    {
                        result.Add(testMark, "Ученик не принадлежит известным ОУ");
                        continue;
                    }
                    foreach (StudentInOu studentInOu in studentsInOus)
                    {
                        if (!ousMarks.ContainsKey(studentInOu.Ou))
                            ousMarks.Add(studentInOu.Ou, new List<XmlTestMark>());
                        ousMarks[studentInOu.Ou].Add(testMark);
                    }
                }
                // On a school server, marks may only touch its own school: every row of a foreign
                // school is flagged.
                if (appServerDb is SchoolAppServer)
                {
                    foreach (KeyValuePair<Ou, List<XmlTestMark>> pair in ousMarks)
                    {
                        if (pair.Key.ApplicationServer != appServerDb)
                        {
                            foreach (XmlTestMark testMark in pair.Value)
                            {
                                if (!result.ContainsKey(testMark))
                                    result.Add(testMark, "Принадлежит другому ОУ");
                                else
                                    result[testMark] = result[testMark] + "\r\nПринадлежит другому ОУ";
                            }
                        }
                    }
                }
                // Nothing is written unless every row passed the checks above.
                if (result.Count == 0)
                {
                    // The test is loaded only on this path, where its code and text feed the
                    // migration message.
                    Test testDb = TestDao.Get(testId);

                    if (appServerDb is SchoolAppServer)
                    {
                        var toSave = new Dictionary<TestParticipant, XmlTestMark>();
                        // Only the first group in ousMarks is used here, and an empty table yields
                        // an empty list, so nothing is saved.
                        foreach (XmlTestMark testMark in ousMarks.Values.FirstOrDefault() ?? new List<XmlTestMark>())
                        {
                            // Participants are looked up by test, subject and document; if the
                            // same participant is returned for two rows, the later row's mark
                            // replaces the earlier one in toSave.
                            TestParticipant testParticipant = TestParticipantDao.GetTestParticipant(
                                testId, subjectId, testMark.DocSeria, testMark.DocNumber);
                            if (testParticipant != null)
                            {
                                toSave[testParticipant] = testMark;
                            }
                            else
                            {
                                // An unmatched row is reported, and the check below then stops all
                                // marks from being applied.
                                result.Add(testMark, "Ученик не найден в тестировании");
                            }
                        }
                        // Marks are set and saved only if every row matched, which keeps the all or
                        // nothing rule (a participant changed earlier would be flushed at commit).
                        if (result.Count == 0)
                        {
                            foreach (KeyValuePair<TestParticipant, XmlTestMark> pair in toSave)
                            {
                                pair.Key.Mark5 = pair.Value.Mark5;
                                pair.Key.Mark100 = pair.Value.Mark100;
                            }
                            // Every matched participant is saved in a single SaveAll call.
                            TestParticipantDao.SaveAll(toSave.Keys);
                        }
                    }
                    else
                    {
                        // On any other server, one migration message is created per school. It is
                        // addressed to that school's application server, carries that school's
                        // rows serialised as XML, and nothing is saved locally.
                        foreach (KeyValuePair<Ou, List<XmlTestMark>> pair in ousMarks)
                        {
                            var testMarksMessage = new TestMarksMessage
                                                       {
                                                           Description =
                                                               string.Format("Результаты тестирования '{0}' - '{1}' ...",
                                                                             testDb.Code, testDb.Text),
                                                           Message = testDb.Text,

                                                           TestId = testId,
                                                           SubjectId = subjectId,
                                                           XmlMarks =
                                                               new XmlTestMarkInfo {Marks = pair.Value}.GetXmlString()
                                                       };
                            MigrationMessageService.CreateMigrationMessage(pair.Key.ApplicationServer.Id, testMarksMessage);
                        }
                    }
                }
                // The result is returned on every path, empty or not, for the caller to display.
                return result;
            }
        }

        /// <summary>
        /// Получить список участников тестирований
        /// </summary>
        /// <param name="type">Тип участников тестирования</param>
        /// <returns>Список участников ЕГЭ</returns>
        [TransactionAttribute(ReadOnly = true)]
        [RequireAnyPrivilege("", Privilege.TestEditParticipant)]
        public IList<DtoTestParticipant> GetParticipants(TestParticipantsType type)
        {
            // Returns the candidate participants of the given type as of ContextService.Now.
            return TestParticipantDao.GetParticipants(type, ContextService.Now);
        }

        /// <summary>
        /// Проверить наличие участников
        /// </summary>
        /// <returns>Признак наличия участников</returns>
        [TransactionAttribute(ReadOnly = true)]
        public bool CheckParticipants(long testId, long subjId)
        {
            // The DAO answers whether the test has any participants in the given subject.
            return TestDao.CheckParticipantInSubject(testId, subjId);
        }
    }
}
