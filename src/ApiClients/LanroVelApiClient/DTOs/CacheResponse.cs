/*
 * Models a JSON response that carries status, code, message, trace id and source strings, a
 * payload with url and sign, receipt items with their marks, and an unblocking flag. A null field
 * is left out when the object is written. The string constructor parses JSON into a separate
 * instance and copies only Status and a copy of Payload; every other member keeps its default.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.ApiClients.LanroVelApiClient.DTOs
{
	public class CacheResponse
	{
		[JsonProperty("code", NullValueHandling = NullValueHandling.Ignore)]
		public string Code;
		
		[JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)]
		public string Message;

		[JsonProperty("traceId", NullValueHandling = NullValueHandling.Ignore)]
		public string TraceId;

		[JsonProperty("source", NullValueHandling = NullValueHandling.Ignore)]
		public string Source;

		/// <summary>
		/// The JSON must contain "payload". The Payload copy constructor reads its argument's
		/// members, so input without a payload throws here.
		/// </summary>
		public CacheResponse(string input)
		{
			var result = JsonConvert.DeserializeObject<CacheResponse>(input);
			Status = result.Status;
			Payload = new Payload(result.Payload);
		}

		/// <summary>
		/// Newtonsoft builds the parsed instance through this constructor rather than through the
		/// string constructor.
		/// </summary>
		public CacheResponse()
		{
			
		}

		[JsonProperty("url", NullValueHandling = NullValueHandling.Ignore)]
		public string Url { get; set; }

		[JsonProperty("sign", NullValueHandling = NullValueHandling.Ignore)]
		public string Sign { get; set; }
		
		[JsonProperty("receiptItems", NullValueHandling = NullValueHandling.Ignore)]
		public List<ReceiptItem> ReceiptItems { get; set; }
		
		[JsonProperty("status", NullValueHandling = NullValueHandling.Ignore)]
		public string Status { get; set; }
		
		[JsonProperty("payload", NullValueHandling = NullValueHandling.Ignore)]
		public Payload Payload { get; set; }
		
		[JsonProperty("unblockingModeEnabled", NullValueHandling = NullValueHandling.Ignore)]
		public bool UnblockingModeEnabled { get; set; } = false;
	}

	public class Payload
	{ 
		/// <summary>
		/// Copies only Url and Sign, and the argument must not be null.
		/// </summary>
		public Payload(Payload payload)
		{
			Url = payload.Url;
			Sign = payload.Sign;
		}

		public Payload()
		{
			
		}
		
		[JsonProperty("url", NullValueHandling = NullValueHandling.Ignore)]
		public string Url { get; set; }

		[JsonProperty("sign", NullValueHandling = NullValueHandling.Ignore)]
		public string Sign { get; set; }
	}
}
