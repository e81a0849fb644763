/*
 * Lists the category strings for Sentry breadcrumbs. Each EnumMember value is the lowercase text
 * that a serializer reading EnumMember writes instead of the member name, and the implicit numbers
 * run from 0 to 11.
 */
using System.Runtime.Serialization;

namespace Get.Front.SoldaFen.Services.IntegrationServices.Sentry.Enums
{
    /// <summary>
    /// Категории вызовов
    /// </summary>
    public enum BreadcrumbCategory
    {
        [EnumMember(Value = "default")]
        Default,

        [EnumMember(Value = "http")]
        Http,

        [EnumMember(Value = "navigation")]
        Navigation,

        [EnumMember(Value = "user")]
        User,

        [EnumMember(Value = "auth")]
        Auth,

        [EnumMember(Value = "system")]
        System,

        [EnumMember(Value = "error")]
        Error,

        [EnumMember(Value = "query")]
        Query,

        /// <summary>
        /// UI is written as "ui", so the C# casing of a member never reaches the payload.
        /// </summary>
        [EnumMember(Value = "ui")]
        UI,

        [EnumMember(Value = "log")]
        Log,

        [EnumMember(Value = "task")]
        Task,

        [EnumMember(Value = "background")]
        Background,
    }
}
