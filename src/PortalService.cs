/*
 * Lets portal clients search students by five values and fetch a student card. FindStudents
 * returns all matches from StudentRequestDao as a list, while GetStudent repeats the same search
 * and returns a card only for a matched id whose student has left the Ou. Both run in read-only
 * transactions and require the Portal_Client privilege.
 */
using System.Collections.Generic;
using System.Linq;
using Contracts;
using Contracts.Attributes;
using Contracts.Exceptions;
using Contracts.Services;
using DB.Dao.Interfaces;
using Contracts.DTO.Portal;
using Spring.Transaction.Interceptor;

namespace Server.Services
{
    public class PortalService:IPortalService
    {
        #region Источники
        /// <summary>
        /// Данные об абитуриентах для портала
        /// </summary>
        public IStudentRequestDao StudentRequestDao { private get; set; }

        /// <summary>
        /// Данные об учениках
        /// </summary>
        public IStudentService StudentService { private get; set; }
        #endregion


        #region Реализация IPortalService
        /// <summary>
        /// Ищет ученика, выбывшего из указанного ОУ по указанным данным
        /// </summary>
        /// <param name="family"></param>
        /// <param name="name"></param>
        /// <param name="surname"></param>
        /// <param name="seria"></param>
        /// <param name="number"></param>
        [Transaction(ReadOnly = true)]
		[RequireAnyPrivilege("", Privilege.Portal_Client)]
        public DtoRequestedStudents FindStudents(string family, string name, string surname, string seria, string number)
        {
            var students =  StudentRequestDao.Find(family, name, surname, seria, number);

            // ToList copies the matches into the result while the transaction is still open.
            return new DtoRequestedStudents
            {
                Students = students.ToList(),
            };
        }

        /// <summary>
        /// Возвращает карточку ученика
        /// </summary>
        [RequireAnyPrivilege("", Privilege.Portal_Client)]
        [Transaction(ReadOnly = true)]
        public KeyValuePair<string, byte[]> GetStudent(string family, string name, string surname, string seria, string number, long studentId)
        {
            var students = StudentRequestDao.Find(family, name, surname, seria, number);
            // Repeating the search ties the requested id to the same search values, so an id
            // outside the matches reaches the final exception even if that student exists.
            var dtoRequestedStudent = students.FirstOrDefault(t => t.Id == studentId);
            if (dtoRequestedStudent != null)
            {
                // A matching student who has not left the Ou gets the earlier exception rather
                // than a card.
                if (dtoRequestedStudent.IsLeftOu)
                    return StudentService.SaveXmlStudentCard(studentId);
                throw new IxmenexException("Запрошенный ученик еще не выбыл из ОУ");
            }
            throw new IxmenexException("Запрошенный ученик не соответствует параметрам запроса");
        }
        #endregion
    }
}
