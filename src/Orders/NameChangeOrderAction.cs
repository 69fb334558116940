/*
 * Records a change of a student's full name together with a new identity document.
 * CreateEmptyOrder fills in the old name, Do writes the new name and document onto the student and
 * saves the order linked to that student, FillDtoWithInfo copies a stored order back into a DTO,
 * and Cancel puts the old name back. Besides the base checks, validation requires that a student
 * is present and is in the OU.
 */
using System.Collections.Generic;
using System.Linq;
using Contracts.Converters;
using Contracts.DTO;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Orders;
using Contracts.Utils;
using DB.Objects;
using DB.Objects.Orders;
using DB.Objects.Orders.StudentOrders;
using Server.Services.Orders.Validation;

namespace Server.Services.Orders
{
    public class NameChangeOrderAction : StudentOrderAction
    {
        public NameChangeOrderAction()
            : base(OrderType.NameChange)
        {
        }

        /// <summary>
        /// Only the first item is read and the break skips the rest, so OldFio always comes from
        /// the first selected student; with no items OldFio keeps whatever the base left in it.
        /// </summary>
        public override DtoBaseOrder CreateEmptyOrder(IEnumerable<IHasId> orderItems)
        {
            var dto =  base.CreateEmptyOrder(orderItems);
            var dtoName = (DtoNameChangeOrder)dto;

            foreach (var item in orderItems)
            {
                var student = StudentDao.Get(item.Id);
                dtoName.OldFio = student.Person.Fio;
                break;
            }          

            return dto;
        }

        public override DtoBaseOrder FillDtoWithInfo(DtoBaseOrder dtoOrder, BaseOrder order)
        {
            // The base fills the shared order fields into dtoOrder itself and its return value is
            // not used, so the cast below works on that same object.
            base.FillDtoWithInfo(dtoOrder, order);

            var dtoName = (DtoNameChangeOrder)dtoOrder;
            var nameOrder = (NameChangeOrder)order;

            dtoName.NewFio = nameOrder.NewFio;
            dtoName.OldFio = nameOrder.OldFio;
            dtoName.SubmitDate = nameOrder.SubmitDate;
            dtoName.WorkerFio = nameOrder.WorkerFio;
            dtoName.WorkerPosition = nameOrder.WorkerPosition;
            dtoName.NewDocument = ConverterService.ToDtoDocument(nameOrder.Document);

            return dtoName;
        }

        public override DtoBaseOrder CreateEmptyDtoClass()
        {
            return new DtoNameChangeOrder();
        }

        public override IList<IValidationRule> ValidationRules
        {
            get
            {
                var rules = base.ValidationRules;
                rules.Add(new HasStudent());
                rules.Add(new StudentsAreInOu());
                return rules;
            }
        }

        public override DtoBaseOrder Do(DtoBaseOrder dto)
        {
            var nameOrder = (DtoNameChangeOrder)dto;
            var nameChangeOrder = new NameChangeOrder();

            // Only the first student in the DTO is changed; any others are ignored by the break.
            Student student = null;
            foreach (var item in nameOrder.Students)
            {
                student = StudentDao.Get(item.Id);
                break;
            }
           
            // When the student has no document of the new type, an empty one is added, so the
            // indexer below always finds an entry; an existing document of that type is
            // overwritten field by field.
            if (!student.Documents.ContainsKey(nameOrder.NewDocument.DocumentType))
            {
                student.Documents.Add(nameOrder.NewDocument.DocumentType, new StudentDocument
                {
                    DocType = nameOrder.NewDocument.DocumentType
                });
            }

            var studentDoc = student.Documents[nameOrder.NewDocument.DocumentType];
            studentDoc.GivenBy = nameOrder.NewDocument.GivenBy;
            studentDoc.GivenDate = nameOrder.NewDocument.GivenDate;
            studentDoc.Number = nameOrder.NewDocument.Number;
            studentDoc.Seria = nameOrder.NewDocument.Seria;
            studentDoc.OtherDocumentName = nameOrder.NewDocument.OtherDocumentName;

            // The student is saved with the new name before the order exists; the order keeps
            // OldFio as sent in the DTO, not as read from the database.
            student.Person.Fio = nameOrder.NewFio;
            StudentDao.Save(student);

            nameChangeOrder.OrderInfo = GetInfo(dto);
            nameChangeOrder.NewFio = nameOrder.NewFio;
            nameChangeOrder.OldFio = nameOrder.OldFio;
            nameChangeOrder.SubmitDate = nameOrder.SubmitDate;
            nameChangeOrder.WorkerFio = nameOrder.WorkerFio;
            nameChangeOrder.WorkerPosition = nameOrder.WorkerPosition;
            // The order points at the same document object the student holds, so both see the new
            // document values.
            nameChangeOrder.Document = studentDoc;
            SaveOrder(nameChangeOrder);

            // This student link is what Cancel later reads to find whose name to restore.
            var studentToOrder = CreateStudentToOrder(nameChangeOrder, student.Id);
            StudentToOrderDao.Save(studentToOrder);

            return dto;
        }

        public override void Cancel(DtoOrderCancelOrder dtoOrderCancelOrder)
        {
            var dtoOrderInfo = dtoOrderCancelOrder.CancelledOrderInfo;
            var order = (NameChangeOrder)OrderDao.Get(dtoOrderInfo.Id);
            var students = StudentToOrderDao.GetStudents(dtoOrderInfo.Id);
            // Cancel restores only the name, on the first linked student; the document fields
            // written by Do stay as they are.
            var dbStudent = students.First();
            dbStudent.Person.Fio = order.OldFio;
            StudentDao.Save(dbStudent);
        }
    }
}
