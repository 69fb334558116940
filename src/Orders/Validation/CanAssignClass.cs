namespace Server.Services.Orders.Validation
{
    using System.Linq;

    using Contracts.DTO;
    using Contracts.DTO.Components;
    using Contracts.DTO.Dictionaries;
    using Contracts.DTO.Orders;
    using Contracts.Validation;

    using DB.Dao.Interfaces;
    using DB.Objects;

    /// <summary>
    /// Can assign class.
    /// </summary>
    public class CanAssignClass : BaseValidationRule
    {
        /// <summary>
        /// The validate.
        /// </summary>
        /// <param name="context">
        /// The context.
        /// </param>
        /// <returns>
        /// The <see cref="ErrorList"/>.
        /// </returns>
        public override ErrorList Validate(ValidationContext context)
        {
            var result = new ErrorList();
            if (context.DtoBaseOrder is IHasDtoSchoolClass)
            {
                var dtoOrder = (IHasDtoSchoolClass)context.DtoBaseOrder;
                // With no class chosen, nothing is checked and the order passes.
                if (dtoOrder.SchoolClass == null)
                {
                    return result;
                }

                var schoolClass = context.DaoContainer.SchoolClassDao.Get(dtoOrder.SchoolClass.SchoolClassId);
                var studyYear = context.DaoContainer.ContextService.StudyYear;
                // Window from 7 days before the year starts to 92 days before it ends; for a year
                // from 1 Sep to 31 Aug that end is 31 May, as the message says.
                var availableDaysForGraduates = new Period(studyYear.BeginDate.AddDays(-7d), studyYear.EndDate.AddDays(-92d)); // 31 мая (если начало с 1 сент.)
                // The same start, but ending 72 days before the year ends; with a 31 Aug end that
                // is 20 June, as the message says.
                var availableDaysForNoneGraduates = new Period(studyYear.BeginDate.AddDays(-7d), studyYear.EndDate.AddDays(-72d)); // 20 июня (если начало с 1 сент.)
                if (schoolClass.GraduateType == GraduateType.Graduate)
                {
                    if (!availableDaysForGraduates.Contains(context.DaoContainer.ContextService.Now.Date))
                    {
                        return result.AddError("Для данного класса приказ может быть издан только до 31 мая текущего учебного года");
                    }
                }
                else
                {
                    if (!availableDaysForNoneGraduates.Contains(context.DaoContainer.ContextService.Now.Date))
                    {
                        return result.AddError("Для данного класса приказ может быть издан только до 20 июня текущего учебного года");
                    }
                }
            }

            return result;
        }
    }
}
