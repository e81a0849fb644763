/*
 * Writes an exception's message to the Resto plugin error log and recurses into each inner
 * exception, logging a separator line before every deeper level; stack traces are not logged.
 */
using System;
using Resto.Front.Api;

namespace Get.Front.SoldaFen.Services.InternalServices.Helpers
{
    public class PluginHelper
    {
        /// <summary>
        ///     логирует внутренние ошибки
        /// </summary>
        /// <param name="ex"></param>
        public static void LogInnerExceptions(Exception ex)
        {
            PluginContext.Log.Error("Произошла ошибка :" + ex.Message);
            if (ex.InnerException != null)
            {
                PluginContext.Log.Error("Раскрытие внутренней ошибки");
                LogInnerExceptions(ex.InnerException);
            }
        }
    }
}
