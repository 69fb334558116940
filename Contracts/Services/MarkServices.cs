/*
 * Declares mark contracts: class marks for a lesson, mark statistics, tests with their
 * participants and marks, and migration messages. Test marks move as DTOs between client and
 * server, and as a TestMarksMessage with an XML body when they go to another server.
 */
using System.Collections.Generic;
using System.Data;
using Contracts.DTO;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.MigrationMessages;
using Contracts.DTO.MigrationMessages.Xml;
using Contracts.DTO.ProverimCom;
using Contracts.DTO.Test;

namespace Contracts.Services
{
    public interface IMarkService
    {
        DtoSchoolClassMarks GetMarksForSchoolClass(long schoolClassId, long lessonId);
        void SaveMarksForSchoolClass(DtoSchoolClassMarks dto);
        IList<ProverimComStat> GetMarksStat(StandardMarkType standardMarkType);
    }

    public interface ITestService
    {
        IList<DtoTest> GetAll(long appServId);
        IList<DtoTest> GetAllForReport(long appServId);
        long Save(DtoTest dtoTest);
        void Delete(long testId);
        DtoTest Get(long testId);
        void SaveParticipants(DtoTestParticipants dtoTest);
        DtoTestParticipants GetTestParticipants(long testId, long subjectId);
        DtoTestMarks GetTestMarks(long testId, long subjectId);
        void SaveMarks(DtoTestMarks dtoTest);
        /// <summary>
        /// The keys are XmlTestMark objects, which do not override equality, so two rows with the
        /// same document remain separate entries.
        /// </summary>
        IDictionary<XmlTestMark, string> ImportMarks(long testId, long subjectId, DataTable dataTable);
        IList<DtoTestParticipant> GetParticipants(TestParticipantsType type);
        bool CheckParticipants(long testId, long subjId);
    }

    /// <summary>Сообщения миграции другим серверам.</summary>
    public interface IMigrationMessageService
    {
        /// <summary>Ставит сообщение серверу appServerId: тело - XML сообщения, тип - имя его класса.</summary>
        void CreateMigrationMessage(long appServerId, TestMarksMessage message);
    }
}
