using System.ComponentModel;

namespace Get.Front.SoldaFen.ApiClients.Helpers.Enums
{
    /// <summary>
    /// Тип разрешительного режима работы плагина
    /// </summary>
    public enum PermissiveModeType
    {
        /// <summary>
        /// Работа в разрешительном режиме с кодами маркировок
        /// </summary>
        [Description("Честный знак")]
        TOKEN = 0,

        /// <summary>
        /// Работа в разрешительном режиме пива
        /// </summary>
        [Description("ТС ПИОТ")]
        TS_PIOT = 1,
    }
}
