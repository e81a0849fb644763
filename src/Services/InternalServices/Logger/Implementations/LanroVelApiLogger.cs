/*
 * Writes string messages to daily plugin-api log files, each line shaped as [local time with
 * milliseconds] [status] (caller location): message, with the time taken when the entry is
 * formatted.
 */
using System;
using Get.Front.SoldaFen.Services.InternalServices.Models.Enums;

namespace Get.Front.SoldaFen.Services.InternalServices.Logger.Implementations
{
    /// <summary>
    ///     Логгер для взаимодействия с API LanroVel
    /// </summary>
    public class LanroVelApiLogger : BaseLogger<string>
    {
        #region Конструкторы и инициализаторы

        public LanroVelApiLogger() : base("plugin-api")
        {
        }

        #endregion

        #region Методы

        protected override string FormatMessage(string data, LogStatus status, string callerInfo)
        {
            return $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss,fff}] [{status}] ({callerInfo}): {data}";
        }

        #endregion
    }
}
