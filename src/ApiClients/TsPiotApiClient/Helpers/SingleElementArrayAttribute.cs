/*
 * A validation attribute that passes only for a non-null sequence holding exactly one element.
 */
using System;
using System.Collections;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Get.Front.SoldaFen.ApiClients.TsPiotApiClient.Helpers
{
	[AttributeUsage( AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false )]
	public class SingleElementArrayAttribute : ValidationAttribute
	{
		public override bool IsValid( object value )
		{
			if ( value == null )
				return false;

			// Take(2) stops after two items, so [a] passes while [] counts 0 and [a, b, c] counts
			// 2 and fails. A string counts as a sequence of its characters.
			return value is IEnumerable enumerable && enumerable.Cast< object >().Take(2).Count() == 1;
		}

		public override string FormatErrorMessage( string name )
		{
			return name + " должен содержать ровно один элемент.";
		}
	}
}
