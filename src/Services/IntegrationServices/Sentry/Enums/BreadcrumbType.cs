/*
 * Names the Sentry breadcrumb types. A serializer that reads EnumMember emits these strings rather
 * than the implicit numbers 0 to 9, so reordering members changes the numbers but not the text.
 */
using System.Runtime.Serialization;

namespace Get.Front.SoldaFen.Services.IntegrationServices.Sentry.Enums
{
    /// <summary>
    /// Тип компонента
    /// </summary>
    public enum BreadcrumbType
    {
        [EnumMember(Value = "default")]
        Default,

        [EnumMember(Value = "debug")]
        Debug,

        [EnumMember(Value = "error")]
        Error,

        [EnumMember(Value = "navigation")]
        Navigation,

        [EnumMember(Value = "http")]
        Http,

        [EnumMember(Value = "info")]
        Info,

        [EnumMember(Value = "query")]
        Query,

        [EnumMember(Value = "transaction")]
        Transaction,

        /// <summary>
        /// Ui maps to "ui" just as UI does in BreadcrumbCategory, but the two enums are separate
        /// types even where their strings overlap.
        /// </summary>
        [EnumMember(Value = "ui")]
        Ui,

        [EnumMember(Value = "user")]
        User,
    }
}
