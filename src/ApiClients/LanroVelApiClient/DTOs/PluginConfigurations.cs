/*
 * Defines marking-code verification rules, each made of a regex, a name, a message and two flags,
 * along with a default set of four rules built in code. PluginConfigurations also pairs a JSON
 * file name with the property that holds those rules.
 */
using System.Collections.Generic;

namespace Get.Front.SoldaFen.ApiClients.LanroVelApiClient.DTOs
{
	public class MarkingCodeVerificationRule
	{
		/// <summary>
		/// Points Newtonsoft at the parameterless constructor, so rules read from JSON are filled
		/// through setters rather than through the six-argument constructor.
		/// </summary>
		[Newtonsoft.Json.JsonConstructor]
		public MarkingCodeVerificationRule()
		{
		}

		public MarkingCodeVerificationRule(int id, string name, string message, string regex, 
			bool isMistakeCase, bool isPermissiveModeAvailable)
		{
			Id = id;
			Name = name;
			Message = message;
			Regex = regex;
			IsMistakeCase = isMistakeCase;
			IsPermissiveModeAvailable = isPermissiveModeAvailable;
		}

		[Newtonsoft.Json.JsonProperty("id")]
		public int Id { get; set; }

		[Newtonsoft.Json.JsonProperty("name")]
		public string Name { get; set; }

		[Newtonsoft.Json.JsonProperty("message")]
		public string Message { get; set; }

		[Newtonsoft.Json.JsonProperty("regex")]
		public string Regex { get; set; }

		[Newtonsoft.Json.JsonProperty("isMistakeCase")]
		public bool IsMistakeCase { get; set; }

		[Newtonsoft.Json.JsonProperty("isPermissiveModeAvailable")]
		public bool IsPermissiveModeAvailable { get; set; }
	}

	public class PluginConfigurations
	{
		/// <summary>
		/// Rule 1 takes exactly 14 digits and then 15 characters, with no GS anywhere. Rule 2 takes
		/// a fixed group layout with two GS separators. Rule 3 takes 21 or more characters that
		/// start with 01 and contain a GS. Rule 4 has the same start and length but no GS, and it
		/// is the only rule flagged as a mistake case. A code that matches rule 2 also matches rule
		/// 3, while "01" followed by 19 characters without GS matches rule 4.
		/// </summary>
		public List<MarkingCodeVerificationRule> MarkingCodeVerificationRules { get; set; } = new List<MarkingCodeVerificationRule>
		{
			new MarkingCodeVerificationRule( 
				1, "Табачная и никотиносодержащая продукция (индивидуальная упаковка)", 
				"Код соответствует табачной/никотиносодержащей продукции (индивидуальная упаковка)",
				@"^(?!.*\x1D)\d{14}.{15}$", 
				false, false ),

			new MarkingCodeVerificationRule( 
				2, "Табачная и никотиносодержащая продукция (групповая упаковка)", 
				"Код соответствует табачной/никотиносодержащей продукции (групповая упаковка)",
				@"^01\d{14}21.{7}\x1D8005\d{6}\x1D93.{4}$", 
				false, false ),

			new MarkingCodeVerificationRule( 
			3, "Стандартная штучная маркировка (01 + GS)", 
			"Код начинается с 01, имеет корректную минимальную длину для стандартной штучной маркировки и содержит GS-разделитель.",
			@"^(?=.{21,})(?=^01).*?\x1D", false, false ),

			new MarkingCodeVerificationRule( 4, "Не содержит GS", 
			"В отсканированном коде маркировки не распознан GS символ.", 
				@"^(?=.{21,})(?=01)[^\x1D]*$", true, false )
		};

		/// <summary>
		/// The property name comes from nameof, so renaming MarkingCodeVerificationRules keeps this
		/// pair in step.
		/// </summary>
		public List<ConfigMapping> ConfigMappings { get; set; } = new List<ConfigMapping> { new ConfigMapping( "markingCodeVerification.json", nameof( MarkingCodeVerificationRules )
		)};
	}

	public class ConfigMapping
	{
		public ConfigMapping(string fileName, string propertyName)
		{
			FileName = fileName;
			PropertyName = propertyName;
		}
		public string FileName { get; set; }
		public string PropertyName { get; set; }
	}
}
