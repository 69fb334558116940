/*
 * Contract for one kind of order. It creates empty DTOs, with or without items, performs and saves
 * edited orders, fills DTOs from stored BaseOrder records, cancels orders and builds order
 * numbers.
 */
using System.Collections.Generic;
using Contracts.DTO;
using Contracts.DTO.Orders;
using Server.Services.Orders.Validation;

namespace Server.Services.Orders {
    public interface IOrderAction {
        DtoBaseOrder CreateEmptyDtoClass ();
        DtoBaseOrder CreateEmptyOrder(IEnumerable<IHasId> orderItems);
        
        DtoBaseOrder Do(DtoBaseOrder dto);
        void SaveEditedOrder(DtoBaseOrder dto);
        IList<IValidationRule> ValidationRules { get; }
        /// <summary>
        /// Separate rule list, kept apart from ValidationRules, for orders being edited.
        /// </summary>
        IList<IValidationRule> ValidationEditRules { get; }
        DtoBaseOrder FillDtoWithInfo(DtoBaseOrder dtoOrder, DB.Objects.Orders.BaseOrder order);
        void Cancel(DtoOrderCancelOrder dtoOrderCancelOrder);
        string CreateOrderNumber(DtoBaseOrder dto);
    }
}
