/*
 * Carries test data between client and server: participant lists and per-participant marks for one
 * subject of a test, plus the import path for marks. A loaded table row becomes an XmlTestMark. A
 * list of these is wrapped in XmlTestMarkInfo and turned into XML text by GetXmlString, and that
 * text travels in a TestMarksMessage addressed by test and subject ids. TestNotEditableException
 * marks a test whose participants or marks can no longer be changed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Contracts.DTO.Components;
using Contracts.DTO.Dictionaries;

namespace Contracts.DTO.Test
{
    /// <summary>Ученик (запись в классе), участник испытания или кандидат в участники.</summary>
    [Serializable]
    public class DtoTestParticipant
    {
        public long StudentInClassId { get; set; }
        public string Fio { get; set; }
        public string SchoolClass { get; set; }
    }

    /// <summary>Испытание с участниками одной его дисциплины.</summary>
    [Serializable]
    public class DtoTestParticipants
    {
        public long Id { get; set; }
        public long Version { get; set; }
        public string Code { get; set; }
        public string Text { get; set; }
        public string ShortText { get; set; }
        /// <summary>
        /// This is the same kind of value that ITestService.GetParticipants takes to list
        /// candidates.
        /// </summary>
        public TestParticipantsType ParticipantsType { get; set; }
        public bool Editable { get; set; }
        public DtoEgeSubject Subject { get; set; }
        public IList<DtoTestParticipant> Participants { get; set; }
    }

    /// <summary>Оценки участника испытания; Id и Version - участника.</summary>
    [Serializable]
    public class DtoTestParticipantMark
    {
        public long Id { get; set; }
        public long Version { get; set; }
        public Fio Fio { get; set; }
        /// <summary>
        /// Both marks are nullable, so a participant can have a mark on one scale, on both, or on
        /// neither.
        /// </summary>
        public int? Mark5 { get; set; }
        public int? Mark100 { get; set; }
    }

    /// <summary>Испытание с оценками участников одной его дисциплины.</summary>
    [Serializable]
    public class DtoTestMarks
    {
        public long Id { get; set; }
        public long Version { get; set; }
        public string Code { get; set; }
        public string Text { get; set; }
        public string ShortText { get; set; }
        public bool Editable { get; set; }
        public DtoEgeSubject Subject { get; set; }
        public IList<DtoTestParticipantMark> Marks { get; set; }
    }
}

namespace Contracts.DTO.MigrationMessages
{
    /// <summary>Сообщение серверу школы: оценки испытания по дисциплине (XmlTestMarkInfo в XmlMarks).</summary>
    [Serializable]
    public class TestMarksMessage
    {
        public string Description { get; set; }
        /// <summary>Тема сообщения.</summary>
        public string Message { get; set; }
        public long TestId { get; set; }
        public long SubjectId { get; set; }
        public string XmlMarks { get; set; }
    }
}

namespace Contracts.DTO.MigrationMessages.Xml
{
    /// <summary>Оценка испытания из загружаемой таблицы: документ ученика и оценки.</summary>
    [Serializable]
    public class XmlTestMark
    {
        /// <summary>
        /// XmlSerializer needs this public parameterless constructor to rebuild marks when it reads
        /// XML.
        /// </summary>
        public XmlTestMark()
        {
        }

        /// <summary>Строка таблицы с колонками "Документ серия", "Документ номер", "Оценка", "Балл" (пустая ячейка - нет оценки).</summary>
        public XmlTestMark(DataRow row)
        {
            // The document columns are cast directly, so a missing column throws and a DBNull cell
            // fails the cast. Only the two mark columns may be absent or blank.
            DocSeria = (string)row["Документ серия"];
            DocNumber = (string)row["Документ номер"];
            Mark5 = ToMark(row, "Оценка");
            Mark100 = ToMark(row, "Балл");
        }

        /// <summary>
        /// Returns null when the column is absent, DBNull or only whitespace; otherwise
        /// Convert.ToInt32 converts the value. So the text " 5 " gives 5, a double 4.5 gives 4 and
        /// 5.5 gives 6 (rounding to even), and non-numeric text throws FormatException.
        /// </summary>
        private static int? ToMark(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row.IsNull(column) || Convert.ToString(row[column]).Trim() == "")
                return null;
            return Convert.ToInt32(row[column]);
        }

        public string DocSeria { get; set; }
        public string DocNumber { get; set; }
        public int? Mark5 { get; set; }
        public int? Mark100 { get; set; }
    }

    /// <summary>Оценки испытания для одной школы.</summary>
    [Serializable]
    public class XmlTestMarkInfo
    {
        public List<XmlTestMark> Marks { get; set; }

        public string GetXmlString()
        {
            using (var writer = new StringWriter())
            {
                // A new XmlSerializer is built on each call. Writing to a StringWriter makes the
                // XML declaration name UTF-16 as the encoding.
                new XmlSerializer(typeof(XmlTestMarkInfo)).Serialize(writer, this);
                return writer.ToString();
            }
        }
    }
}

namespace Contracts.Exceptions
{
    /// <summary>Испытание (его участники, оценки) уже нельзя править.</summary>
    [Serializable]
    public class TestNotEditableException : IxmenexException
    {
        public TestNotEditableException() : base("Тестирование уже нельзя редактировать") { }
        protected TestNotEditableException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
