/*
 * Groups the marks scanned for one nomenclature id, read from "nomenclatureId" and "marks".
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.ApiClients.LanroVelApiClient.DTOs
{
	public class ReceiptItem
	{
		[JsonProperty("nomenclatureId")]
		public Guid Id { get; set; }
		
		[JsonProperty("marks")]
		public List<Mark> Marks { get; set; }
	}
}
