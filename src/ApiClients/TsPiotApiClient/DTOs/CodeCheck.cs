/*
 * Holds one code-check result: a numeric code and a description, per-code details, the request id
 * and timestamp, whether the check ran offline, and instance and version strings.
 */
using Get.Front.SoldaFen.ApiClients.TsPiotApiClient.Helpers;
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.ApiClients.TsPiotApiClient.DTOs
{
	public class CodeCheck
	{
		[JsonProperty( "code" )]
		public int Code { get; set; }

		[JsonProperty( "description" )]
		public string Description { get; set; }

		[JsonProperty( "codes" )]
		public MarkingCodeInfo[] MarkingCodesInfo { get; set; }

		[JsonProperty( "reqId" )]
		public string ReqId { get; set; }

		[JsonProperty( "reqTimestamp" )]
		public long ReqTimeStamp { get; set; }

		[JsonProperty( "isCheckedOffline" )]
		public bool IsCheckedOffline { get; set; }

		[JsonProperty( "inst" )]
		public string Inst { get; set; }

		[JsonProperty( "version" )]
		public string Version { get; set; }
	}
}
