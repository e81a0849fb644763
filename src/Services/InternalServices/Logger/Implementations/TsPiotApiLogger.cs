/*
 * Logs string messages to daily files prefixed plugin-ts-piot-api, each line holding the local
 * timestamp to milliseconds, the status, the caller location and then the message, in the same
 * layout as the other string loggers.
 */
using System;
using Get.Front.SoldaFen.Services.InternalServices.Models.Enums;

namespace Get.Front.SoldaFen.Services.InternalServices.Logger.Implementations
{
    /// <summary>
    ///     Логгер для взаимодействия с API ЦС ПИОТ
    /// </summary>
    public class TsPiotApiLogger : BaseLogger<string>
    {
        #region Конструкторы и инициализаторы

        public TsPiotApiLogger() : base("plugin-ts-piot-api")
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
