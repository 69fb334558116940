/*
 * Declares two service contracts used by the DB layer. IConverterService turns persistent entities
 * into transfer objects and, for Test, copies a DTO back into the entity. ICryptoService encrypts
 * and decrypts exchange packets with keys kept as SecurityKey objects.
 */
using System;
using System.Collections.Generic;
using Contracts.DTO;
using Contracts.DTO.Orders;
using Contracts.DTO.Reports;
using Contracts.DTO.Reports2009.Rik83;
using Contracts.DTO.StudersPad;
using Contracts.DTO.StudyPlan;
using Contracts.DTO.Test;
using Contracts.DTO.WorkerCard;
using DB.Objects;

namespace DB.Services.Interfaces
{
    /// <summary>
    /// Преобразование сущностей в DTO.
    /// </summary>
    public interface IConverterService
    {
        DtoOrderStudent ToDtoOrderStudent(Student student, DateTime orderDate);
        DtoOu ToDto(Ou ou);
        /// <summary>
        /// Rik83ReportGenerator calls this for every teacher row with the report date, including
        /// helpers never saved.
        /// </summary>
        DtoRik83DataHelper ToDto(Rik83DataHelper dataHelper, DateTime date);
        DtoStavka ToDto(Stavka stavka);
        DtoJob ToDto(Job job);
        DtoCouncilDecision ToDto(TeacherCouncilDecision decision);
        DtoStudentGroupWithStudents ToDtoStudentGroupWithStudents(StudentGroup group);
        /// <summary>
        /// The current moment is passed in, so the result depends on the caller's notion of now.
        /// </summary>
        IList<DtoStudentInLesson> ToDtoStudentInLesson(StudentGroup group, DateTime now);
        DtoDocument ToDtoDocument(StudentDocument studentDocument);
        DtoDocument ToDtoDocument(WorkerDocument workerDocument);
        DtoStudyPlan ToDtoStudyPlan(StudyPlan plan);
        DtoStudentBaseGridItem ToDtoStudentBaseGridItem(StudentInClass sic, bool isGraduate);
        DtoMigrationMessage ToDtoMigrationMessage(MigrationMessage message);
        DtoMigrationMessageLight ToDtoMigrationMessageLight(MigrationMessage message);
        DtoEgeSubject ToDto(EgeSubject egeSubject);
        DtoTest ToDto(Test test);
        /// <summary>
        /// The only member here that writes into an entity rather than reading one.
        /// </summary>
        void UpdateFromDto(Test test, DtoTest dtoTest);
        DtoOrderInfo ToDtoOrderInfo(OrderInfo orderInfo);
        DtoSigner ToDtoSigner(Stavka stavka);
        DtoLesson ToDtoLesson(Lesson lesson);
        DtoStudyPlanForClassPad ToDtoStudyPlanForClassPad(StudyPlanForClass studyPlanForClass);
        DtoOuDocument ToDto(FilialInfo filialInfo);
        DtoReport ToDtoReport(CalculatedReport calculatedReport);
        DtoMuo ToDto(MuoPassport muoPassport);
        DtoNewSchoolClass ToDtoNewSchoolClass(SchoolClass schoolClass);
    }
}

namespace DB.Services.Interfaces
{
    /// <summary>Шифрование пакетов обмена ключами из SECURITY_KEY.</summary>
    public interface ICryptoService
    {
        /// <summary>
        /// CryptoService answers this from the data's header alone, without loading any key.
        /// </summary>
        bool IsCrypted(byte[] data);
        byte[] Decrypt(byte[] data);
        /// <summary>
        /// In CryptoService the key is the one ISecurityKeyDao.GetForAppServer returns for this
        /// server id.
        /// </summary>
        byte[] Encrypt(byte[] data, long forServerId);
        /// <summary>
        /// In CryptoService generating and storing a key are separate calls: GenerateKey passes the
        /// key to CryptedDataWriter, and Save passes it to the DAO.
        /// </summary>
        void GenerateKey(DB.Objects.SecurityKey key);
        void Save(DB.Objects.SecurityKey key);
    }
}
