/*
 * Turns an enum value into the text used when it is serialized. If the matching member has an
 * EnumMemberAttribute, its Value is returned; otherwise the member name is lowercased.
 */
namespace Get.Front.SoldaFen.Services.IntegrationServices.Sentry.Helpers
{
    #region

    using System;
    using System.Linq;
    using System.Runtime.Serialization;

    #endregion

    public static class EnumMemberHelper
    {
        /// <summary> Хоть в SharpRaven.MVC 5 сэмпла есть как сериализовать enum, оно не работало </summary>
        public static string GetEnumMemberValue(this Enum enumValue)
        {
            // For an undefined value or a combination of flags, ToString returns no single member
            // name, so no member is found. For example, an undefined value 7 falls through and
            // returns "7".
            var member = enumValue.GetType().GetMember(enumValue.ToString()).FirstOrDefault();
            if (member != null)
            {
                var attr = member.GetCustomAttributes(typeof(EnumMemberAttribute), false).OfType<EnumMemberAttribute>().FirstOrDefault();

                if (attr != null) { return attr.Value; }
            }

            return enumValue.ToString().ToLowerInvariant();
        }
    }
}
