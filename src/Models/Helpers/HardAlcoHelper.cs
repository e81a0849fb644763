/*
 * Picks out an order's live product items whose product appears in
 * LanroVelHandler.ProductData.LanroVelDishes and turns them into HardAlcoItem records.
 * TryGetUnprocessedProducts compares these with the cached set from
 * HardAlcoHandling.GetActualAlcoProducts to decide whether the order still needs handling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Get.Front.SoldaFen.Models.DTOs;
using Get.Front.SoldaFen.Models.HardAlco;
using Resto.Front.Api.Data.Orders;
using PostSharp.Patterns.Diagnostics;
using IOrder = Resto.Front.Api.Data.Orders.IOrder;
using IOrderProductItem = Resto.Front.Api.Data.Orders.IOrderProductItem;

namespace Get.Front.SoldaFen.Models.Helpers
{
    public class HardAlcoHelper
    {
        /// <summary>
        /// Returns true with the current items when the order has matching items or a cache entry.
        /// It returns false when an open order's items equal the cached ones. Any exception gives
        /// false and null.
        /// </summary>
        public static bool TryGetUnprocessedProducts(IOrder order, out List<object> products)
        {
            try
            {
                var hardAlcoOrderItems = GetActualStampsInfo(order);
                products = hardAlcoOrderItems.Cast<object>().ToList();

                // isCached only records that the cache has an entry for this order id, whatever
                // that entry holds.
                var isCached = HardAlcoHandling.GetActualAlcoProducts(order).TryGetValue(order.Id, out var cacheProducts);
                // Containment is checked both ways, so the two sets must match regardless of
                // order; a closed order skips this check.
                if (order.Status != OrderStatus.Closed &&
                    cacheProducts != null && hardAlcoOrderItems.All(x => cacheProducts.Contains(x)) && cacheProducts.All(x => hardAlcoOrderItems.Contains(x)))
                {
                    return false;
                }

                // When every item has been removed, this still returns true with an empty list
                // while the cache holds the order.
                return hardAlcoOrderItems.Any() | isCached;
            }
            catch
            {
                products = null;
                return false;
            }
        }

        [Log(AttributeExclude = true)]
        public static List<HardAlcoItem> GetActualStampsInfo(IOrder order)
        {
            var hardAlcoItems = new List<HardAlcoItem>();

                // Items are checked in parallel, so the order of the returned list can vary
                // between calls.
                Parallel.ForEach(order.Items.OfType<IOrderProductItem>().Where(x => !x.Deleted), item =>
                {
                    if (LanroVelHandler.ProductData.LanroVelDishes.Any(x => x.Id.Equals(item.Product.Id)))
                    {
                        var hardAlco = new HardAlcoItem
                        {
                            Id = item.Id,
                            ProductId = item.Product.Id,
                            Price = item.ResultSum,
                            Quantity = item.Amount
                        };
                        // List<T> is not thread-safe, so each add from the parallel loop must hold
                        // this lock.
                        lock (hardAlcoItems)
                        {
                            hardAlcoItems.Add(hardAlco);
                        }
                    }

                });
            return hardAlcoItems;
        }
    }
}
