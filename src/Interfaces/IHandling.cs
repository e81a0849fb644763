/*
 * Declares a single processing step that takes a Resto.Front.Api order and an untyped sequence of
 * items.
 */
using System.Collections.Generic;
using Resto.Front.Api.Data.Orders;

namespace Get.Front.SoldaFen.Interfaces
{
    internal interface IHandling
    {
        void Processing(IOrder order, IEnumerable<object> unprocessedProducts);
    }
}
