/*
 * Records an order that cancels another order. The DTO is filled from the chosen order's info. Do
 * saves the new cancel order pointing at its target and then sets the target's CancelledBy to it,
 * and FillDtoWithInfo reads the canceller name and the target's info back. A cancel order itself
 * cannot be cancelled.
 */
using System;
using System.Text.RegularExpressions;
using Contracts.Converters;
using Contracts.DTO;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Orders;
using Contracts.Utils;
using DB.Objects;
using DB.Objects.Orders;
using System.Collections.Generic;

namespace Server.Services.Orders
{
    public class OrderCancelOrderAction : BaseOrderAction
    {
        private readonly Regex trailingDigits = new Regex(@"\d+$");

        public OrderCancelOrderAction()
            : base(OrderType.OrderCancel)
        {
        }

        public override DtoBaseOrder CreateEmptyDtoClass()
        {
            return new DtoOrderCancelOrder();
        }

        protected override DtoBaseOrder FillDtoWithBaseInfo(DtoBaseOrder dtoOrder, OrderType ordType, IEnumerable<IHasId> orderItems)
        {
            var dtoCanc = (DtoOrderCancelOrder)dtoOrder;

            // Each item overwrites CancelledOrderInfo, so the last item wins; the new order takes
            // the target's prefix, and this is set before the base call receives the same
            // dtoOrder.
            foreach (var item in orderItems)
            {
                var info = (DtoOrderInfo)item;
                dtoCanc.CancelledOrderInfo = info;
                if (dtoCanc.OrderInfo == null)
                    dtoCanc.OrderInfo = new DtoOrderInfo();
                dtoCanc.OrderInfo.Prefix = info.Prefix;
            }

            dtoCanc = (DtoOrderCancelOrder)base.FillDtoWithBaseInfo(dtoOrder, ordType, orderItems);
            return dtoCanc;
        }

        public override DtoBaseOrder FillDtoWithInfo(DtoBaseOrder dtoOrder, BaseOrder order)
        {
            base.FillDtoWithInfo(dtoOrder, order);

            var dtoCanc = (DtoOrderCancelOrder) dtoOrder;
            var cancelOrder = (OrderCancelOrder) order;

            dtoCanc.CancellorFio = cancelOrder.CancellerFio;
            dtoCanc.CancelledOrderInfo = ConverterService.ToDtoOrderInfo(cancelOrder.OrderToCancel.OrderInfo);
            
            return dtoCanc;
        }

        /// <summary>
        /// Lets the same cancel behaviour run under another OrderType.
        /// </summary>
        public OrderCancelOrderAction(OrderType orderType)
            : base(orderType)
        {
        }

        public override DtoBaseOrder Do(DtoBaseOrder orderDto)
        {
            var dtoOrder = (DtoOrderCancelOrder)orderDto;

            var order = new OrderCancelOrder();
            order.OrderInfo = GetInfo(dtoOrder);

            var orderToCancel = OrderDao.Get(dtoOrder.CancelledOrderInfo.Id);
            order.OrderToCancel = orderToCancel;

            KAssert.IsNotNull(order.OrderToCancel);

            // The cancel order is saved before the target, so CancelledBy refers to an order that
            // has already been saved; Flush then writes both changes before returning.
            OrderDao.Save(order);

            orderToCancel.OrderInfo.CancelledBy = order;

            OrderDao.Save(orderToCancel);

            OrderDao.Flush();
            return orderDto;
        }

        public override void Cancel(DtoOrderCancelOrder dtoOrderCancelOrder)
        {
            throw new NotSupportedException("Приказ нельзя отменить");
        }
    }
}
