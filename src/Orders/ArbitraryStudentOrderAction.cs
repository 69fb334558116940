/*
 * Handles an arbitrary order that also lists students. Creating it saves the order and then one
 * student link per listed student, and the pre-filled text is an RTF table of those students.
 * Pre-fill reads students and their class records at the current time, while reopening a saved
 * order lists students as of the order's date. Editing changes only the title and text and leaves
 * the student links alone.
 */
using System.Collections.Generic;
using System.Linq;
using Contracts.DTO;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Orders;
using DB.Objects;

namespace Server.Services.Orders
{
    public class ArbitraryStudentOrderAction : ArbitraryOrderAction
    {
        public ArbitraryStudentOrderAction() : base(OrderType.ARBITRARY_STUDENT_ORDER)
        { }

        public override DtoBaseOrder CreateEmptyDtoClass()
        {
            return new DtoArbitraryStudentOrder();
        }

        public override DtoBaseOrder Do(DtoBaseOrder dto)
        {
            DtoArbitraryStudentOrder realDto = (DtoArbitraryStudentOrder) dto;

            DB.Objects.Orders.StudentOrders.ArbitraryStudentOrder order = new DB.Objects.Orders.StudentOrders.ArbitraryStudentOrder();

            // The order is saved before the links so each StudentToOrder refers to a stored order.
            // The links are saved one at a time rather than through a batch.
            SaveOrder(FillArbitraryOrder(order, dto));

            foreach (DtoOrderStudent student in realDto.Students)
            {
                StudentToOrderDao.Save( CreateStudentToOrder(order,student.Id));
            }

            return dto;
        }

        protected override DtoBaseOrder FillDtoWithBaseInfo(DtoBaseOrder dto, OrderType ordType, IEnumerable<IHasId> orderItems)
        {
            base.FillDtoWithBaseInfo(dto, ordType, orderItems);

            // Replaces any RtfText the base pre-fill set with a table of the students' current
            // class records. Widths 20, 70 and 10 give cell edges 2080, 9360 and 10400.
            IList<object> students = new List<object>(StudentInClassDao.GetForStudents(orderItems, ContextService.Now).Select(t => ConverterService.ToDtoStudentBaseGridItem(t, false)));

            ((IDtoArbitraryOrder)dto).RtfText = GenerateRtfTable(students, new[] { @"IxmenexCode", @"Fio.LongFio", @"ClassOrYear" }, new[] { "Код по КИАСУО", "ФИО", "Класс" }, new[] { 20, 70, 10 });
            ((DtoStudentOrder) dto).Students = ConvertStudentsToDto(StudentDao.GetAll(orderItems), ContextService.Now);
            return dto; 
        }

        /// <summary>
        /// Title and text come from ArbitraryOrderAction, and students are converted with the
        /// order's date. OrderDate.Value throws if the stored order has no date.
        /// </summary>
        public override DtoBaseOrder FillDtoWithInfo(DtoBaseOrder dtoOrder, DB.Objects.Orders.BaseOrder order)
        {
            base.FillDtoWithInfo(dtoOrder, order);

            ((DtoStudentOrder) dtoOrder).Students = ConvertStudentsToDto(StudentToOrderDao.GetStudents(order.Id), order.OrderInfo.OrderDate.Value);

            return dtoOrder;
        }

        public override void SaveEditedOrder(DtoBaseOrder ordDto)
        {
            IDtoArbitraryOrder dto = (IDtoArbitraryOrder)ordDto;

            DB.Objects.Orders.StudentOrders.ArbitraryStudentOrder order = GetSavedOrder<DB.Objects.Orders.StudentOrders.ArbitraryStudentOrder>(ordDto.Id);
            order.Name = dto.Title;
            order.Text = encoding.GetBytes(dto.RtfText);

            OrderDao.Save(order);
        }
    }
}
