/*
 * Returns the text of an enum value's Description attribute, falling back to the value's name.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace Get.Front.SoldaFen.ApiClients.TsPiotApiClient.Helpers
{
	public static class EnumExtensions
	{
		public static string GetDescription( this Enum value )
		{
			// A value with no field of its own, such as an undefined number, makes GetField return
			// null, so the result is ToString.
			var field = value.GetType().GetField( value.ToString() );
			return field?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
		}
	}
}
