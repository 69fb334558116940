/*
 * Declares the exchange with the Proverim system and worker queries. Marks are imported across two
 * overloads: one lists a checked student's marks as ConflictingStudentMark items, and the other
 * imports a single such mark and returns a bool.
 */
using System;
using System.Collections.Generic;
using Contracts.DTO.ProverimCom;
using Contracts.DTO.WorkerCard;

namespace Contracts.Services
{
    /// <summary>Обмен с системой Проверим (выгрузка данных, загрузка оценок) и выгрузка Chrono.</summary>
    public interface IIntegrationService
    {
        /// <summary>
        /// The export is returned as raw bytes for the given date; the student and worker exports
        /// return string arrays.
        /// </summary>
        byte[] ExportForProverim(DateTime date);
        ConflictingStudent CheckImportProverimComStudent(ConflictingStudent student, IList<long> excludeStudents);
        IList<ConflictingStudent> CheckImportProverimComLesson(IList<ConflictingStudent> students);
        IList<ConflictingStudentMark> ImportMarksFromProverimCom(ConflictingStudent student);
        bool ImportMarksFromProverimCom(ConflictingStudentMark studentMark);
        string[] ExportStudents();
        string[] ExportWorkers();
    }

    public interface IWorkerService
    {
        /// <summary>Ставки сотрудника, последняя по началу - первой.</summary>
        IList<DtoStavka> GetStavka(long workerId);
    }
}
