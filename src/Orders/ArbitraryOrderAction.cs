/*
 * Maps free-text orders between their DTO and stored form, and builds RTF tables that subclasses
 * use to pre-fill order text. A stored order keeps a name and its RTF text as bytes.
 * FillArbitraryOrder encodes the DTO text for Do, and FillDtoWithInfo decodes it back, both
 * through the one shared encoding field. CreateOrderNumber derives the next number from the prefix
 * of the number the caller typed. Subclasses pass their own order type through the protected
 * constructor and reuse FillArbitraryOrder and GenerateRtfTable.
 */
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using Contracts.DTO;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Orders;
using Server.Services.Orders.Validation;
using Spring.Expressions;
using OrderInfo = DB.Objects.Orders.OrderInfo;

namespace Server.Services.Orders
{
    public class ArbitraryOrderAction : BaseOrderAction
    {
        protected ArbitraryOrderAction(OrderType orderType) : base(orderType)
        {}

        public ArbitraryOrderAction()
            : base(OrderType.ARBITRARY_ORDER)
        {}

        public override DtoBaseOrder CreateEmptyDtoClass()
        {
            return new DtoArbitraryOrder();
        }

        public override DtoBaseOrder FillDtoWithInfo(DtoBaseOrder dtoOrder, DB.Objects.Orders.BaseOrder order)
        {
            base.FillDtoWithInfo(dtoOrder, order);

            ((IDtoArbitraryOrder) dtoOrder).Title = ((DB.Objects.Orders.IArbitraryOrder) order).Name;
            ((IDtoArbitraryOrder) dtoOrder).RtfText = encoding.GetString(((DB.Objects.Orders.IArbitraryOrder) order).Text);

            return dtoOrder;
        }

        private readonly Regex trailingDigits = new Regex(@"\d+$");

        /// <summary>
        /// The prefix is the text before the trailing digit run: "ORD-15" gives "ORD-", while "123"
        /// (all digits) and "ABC" (no digits) both give an empty prefix. A null or empty number
        /// returns an empty string without calling OrderDao.
        /// </summary>
        public override string CreateOrderNumber(DtoBaseOrder dto)
        {
            string number = dto.OrderInfo.Number;
            if (!string.IsNullOrEmpty(number))
            {
                string prefix = string.Empty;
                Match match = trailingDigits.Match(number);
                if (match.Success)
                {
                    string digits = match.Value;
                    if (digits.Length < number.Length)
                    {
                        prefix = number.Substring(0, number.Length - digits.Length);
                    }
                }
                return OrderDao.GetNextOrderNumber(prefix, dto.OrderInfo.Date, dto.OrderInfo.OuId);
            }
            return string.Empty;
        }

        public override DtoBaseOrder Do(DtoBaseOrder dto)
        {
            DB.Objects.Orders.ArbitraryOrder order = new DB.Objects.Orders.ArbitraryOrder();

            // Returns the same dto instance it received; nothing from the saved order is mapped
            // back into it.
            SaveOrder(FillArbitraryOrder(order, dto));

            return dto;
        }

        /// <summary>
        /// Shared by FillArbitraryOrder, FillDtoWithInfo and every SaveEditedOrder here, so stored
        /// bytes are decoded with the same encoding that wrote them.
        /// </summary>
        protected static readonly Encoding encoding = Encoding.UTF8;
        
        /// <summary>
        /// Accepts any BaseOrder that also implements IArbitraryOrder, which lets subclasses pass
        /// their own order objects. A null RtfText makes Encoding.GetBytes throw.
        /// </summary>
        protected DB.Objects.Orders.BaseOrder FillArbitraryOrder(DB.Objects.Orders.BaseOrder order,DtoBaseOrder dtoBaseOrder)
        {
            IDtoArbitraryOrder dto = (IDtoArbitraryOrder) dtoBaseOrder;
            order.OrderInfo = GetInfo(dtoBaseOrder);
            ((DB.Objects.Orders.IArbitraryOrder) order).Name = dto.Title;
            ((DB.Objects.Orders.IArbitraryOrder) order).Text = encoding.GetBytes(dto.RtfText);
            return order;
        }

        public override void Cancel(DtoOrderCancelOrder dtoOrderCancelOrder)
        {
            //Nothing to do here
        }

        public override IList<IValidationRule> ValidationRules
        {
            get
            {
                IList<IValidationRule> rules = base.ValidationRules;
                // CreateEmptyDtoClass is virtual, so in a subclass this rule checks for that
                // subclass's DTO type.
                rules.Add(new DtoType(CreateEmptyDtoClass().GetType()) { StopOnErrors = true });
                return rules;
            }
        }

        public override void SaveEditedOrder(DtoBaseOrder ordDto)
        {
            IDtoArbitraryOrder dto = (IDtoArbitraryOrder) ordDto;

            DB.Objects.Orders.ArbitraryOrder order = GetSavedOrder< DB.Objects.Orders.ArbitraryOrder>(ordDto.Id);
            order.Name = dto.Title;
            order.Text = encoding.GetBytes(dto.RtfText);

            OrderDao.Save(order);
        }

        /// <summary>
        /// fieldNames, columnNames and widthInPercent are parallel arrays indexed up to
        /// fieldNames.Length, so the other two must be at least as long. Each field name is a
        /// Spring expression evaluated on every object, so dotted paths such as Fio.LongFio work.
        /// </summary>
        protected static string GenerateRtfTable(IList<object> objects, string[] fieldNames, string[] columnNames, int[] widthInPercent)
        {
            int left = 0;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("{\\rtf1\\ansi\\ansicpg1251\\deff0\\deflang1049{\\fonttbl{\\f0\\froman\\fprq2\\fcharset204{\\*\\fname Times New Roman;}Times New Roman CYR;}}\\par");
            sb.AppendLine("\\trowd\\trleft500\\intbl\\row");

            sb.AppendLine("\\trowd\\trleft500");

            for (int i = 0; i < fieldNames.Length; i++)
            {
                // Cell right edges accumulate in left: widths 20, 70 and 10 give cellx 2080, 9360
                // and 10400.
                sb.AppendLine(string.Format("\\clbrdrt \\clbrdrl \\clbrdrb \\clbrdrr \\cellx{0}  {1} \\cell", left += 104*widthInPercent[i], columnNames[i]));
            }
            sb.AppendLine("\\intbl \\row");

            foreach (object o in objects)
            {
                // Reset for each row so every data row gets the same cell edges as the header.
                // With no objects, only the header row is written.
                left = 0;
                sb.AppendLine("\\trowd\\trleft500");
                for (int i = 0; i < fieldNames.Length; i++)
                {
                    sb.AppendLine(string.Format("\\clbrdrt \\clbrdrl \\clbrdrb \\clbrdrr \\cellx{0}  {1} \\cell", left += 104*widthInPercent[i], ExpressionEvaluator.GetValue(o, fieldNames[i])));
                }                
                sb.AppendLine("\\intbl \\row");
            }
            sb.AppendLine("\\pard}");

            return sb.ToString();
        }
    }
}
