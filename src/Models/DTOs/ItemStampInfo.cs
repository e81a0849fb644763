using System;
using Resto.Front.Api.Data.Orders;
using System.Runtime.CompilerServices;
using Get.Front.SoldaFen.Annotations;

namespace Get.Front.SoldaFen.Models.DTOs
{
    public class ItemStampInfo
    {
        public Guid IikoItemId { get; set; }
        public LanroVelItem LanroVelItem { get; set; }

        public ItemStampInfo()
        {
        }

        /// <summary>
        /// IikoItemId links this record back to the order position it was built from.
        /// </summary>
        public ItemStampInfo(IOrderProductItem orderProductItem, LanroVelDishInfo lanroVelProduct)
        {
            IikoItemId = orderProductItem.Id;
            LanroVelItem = new LanroVelItem(orderProductItem, lanroVelProduct);
        }

        /// <summary>
        /// Replaces any earlier code, so a position holds at most one mark; LanroVelItem must already
        /// be set.
        /// </summary>
        public void AddOrUpdateStamp(string stamp)
        {
            //Для простоты, у нас будет не больше одного кода в позиции
             LanroVelItem.MarkInfo = stamp;
        }
    }
}
