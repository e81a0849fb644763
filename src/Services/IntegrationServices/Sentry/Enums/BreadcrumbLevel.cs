/*
 * Gives the Sentry breadcrumb severities from Debug (0) to Fatal (4), each written out as its
 * lowercase EnumMember string.
 */
using System.Runtime.Serialization;

namespace Get.Front.SoldaFen.Services.IntegrationServices.Sentry.Enums
{
    /// <summary>
    /// Уровень вызовов
    /// </summary>
    public enum BreadcrumbLevel
    {
        [EnumMember(Value = "debug")]
        Debug,

        [EnumMember(Value = "info")]
        Info,

        [EnumMember(Value = "warning")]
        Warning,

        [EnumMember(Value = "error")]
        Error,

        [EnumMember(Value = "fatal")]
        Fatal,
    }
}
