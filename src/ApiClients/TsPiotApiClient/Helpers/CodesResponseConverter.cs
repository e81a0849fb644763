/*
 * Reads a code-check list from JSON shaped as a bare array, as an object that wraps the list, or
 * as a single object. The list is written back as a plain array, and a JSON null reads as null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Get.Front.SoldaFen.ApiClients.TsPiotApiClient.DTOs;

namespace Get.Front.SoldaFen.ApiClients.TsPiotApiClient.Helpers
{
	public class CodesResponseConverter : JsonConverter<List<CodeCheck>>
	{
		public override List<CodeCheck> ReadJson(JsonReader reader, Type objectType, List<CodeCheck> existingValue,
			bool hasExistingValue, JsonSerializer serializer)
		{
			if (reader.TokenType == JsonToken.Null)
				return null;

			if (reader.TokenType == JsonToken.StartArray)
				return serializer.Deserialize<List<CodeCheck>>( reader );

			// An object with "codesResponse" yields that token's list. Any other object becomes a
			// one-item list, so {"code":0} gives one CodeCheck with Code 0.
			if (reader.TokenType == JsonToken.StartObject)
			{
				var obj = JObject.Load( reader );

				var token = obj[ "codesResponse" ];
				if (token != null)
					return token.ToObject<List<CodeCheck>>( serializer );

				return new List<CodeCheck> { obj.ToObject<CodeCheck>( serializer ) };
			}

			// Strings, numbers and any other token type are rejected here.
			throw new JsonSerializationException( $"Unexpected token {reader.TokenType} for codesResponse." );
		}

		public override void WriteJson(JsonWriter writer, List<CodeCheck> value, JsonSerializer serializer)
		{
			serializer.Serialize( writer, value );
		}

		public override bool CanWrite => true;
	}
}
