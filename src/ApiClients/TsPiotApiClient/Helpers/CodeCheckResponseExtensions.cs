/*
 * Lets a CodeCheck be validated against an order line in extension-call syntax by forwarding its
 * arguments unchanged to Validator.Validate.
 */
using System;
using Get.Front.SoldaFen.ApiClients.TsPiotApiClient.DTOs;
using Get.Front.SoldaFen.ApiClients.TsPiotApiClient.Models;
using Resto.Front.Api.Data.Orders;

namespace Get.Front.SoldaFen.ApiClients.TsPiotApiClient.Helpers
{
	public static class CodeCheckResponseExtensions
	{
		public static TsPiotValidateResponse Validate( this CodeCheck codeCheck, IOrder order, Guid orderProductId )
		{
			return Validator.Validate( codeCheck, order, orderProductId );
		}
	}
}
