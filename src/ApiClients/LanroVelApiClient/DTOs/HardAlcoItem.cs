/*
 * Carries one order line for JSON as identity, nomenclature id, price and quantity. Code is kept
 * out of serialization.
 */
using System;
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.ApiClients.LanroVelApiClient.DTOs
{
	public class HardAlcoItem
	{
		[JsonProperty("identity")]
		public Guid Id { get; set; }

		[JsonProperty("nomenclatureId")]
		public Guid ProductId { get; set; }

		[JsonIgnore]
		public string Code { get; set; }

		[JsonProperty("price")]
		public decimal Price { get; set; }

		[JsonProperty("quantity")]
		public decimal Quantity { get; set; }

		/// <summary>
		/// Items are equal when Id, ProductId and Quantity all match, and Price and Code play no
		/// part. Decimal == compares by value, so quantities 2.5 and 2.50 match.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj is HardAlcoItem item)
			{
				if (item.Id.Equals(Id))
				{
					if (item.ProductId.Equals(ProductId))
					{
						if (item.Quantity == Quantity)
						{
							return true;
						}
					}
				}
			}

			return false;
		}
	}
}
