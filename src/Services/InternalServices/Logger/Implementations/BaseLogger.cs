/*
 * Base for the plugin's file loggers: a subclass supplies a file prefix and a message format, and
 * Log writes each formatted entry to a per-day file under the user's roaming AppData Logs folder
 * and echoes it to the console. Log does not throw to its caller; its errors go to the Resto
 * plugin log.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Get.Front.SoldaFen.Services.InternalServices.Logger.Interfaces;
using Get.Front.SoldaFen.Services.InternalServices.Models.Enums;
using Resto.Front.Api;

namespace Get.Front.SoldaFen.Services.InternalServices.Logger.Implementations
{
    /// <summary>
    ///     Базовый класс для логгеров.
    /// </summary>
    public abstract class BaseLogger<T> : ILogger<T>
    {
        #region Поля и свойства

        private readonly string _filesDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PrivoRio", "Logs");

        /// <summary>
        /// Being static in a generic class, the lock is shared per closed type: all string loggers
        /// share one, while the ProductData logger has its own.
        /// </summary>
        private static readonly object _locker = new object();
        private readonly string _loggerFilePrefix;

        /// <summary>
        /// Re-evaluated on every access, so the target switches at local midnight; a prefix of
        /// plugin-api gives plugin-api-yyyy-MM-dd.log with the current date.
        /// </summary>
        protected string FileName => Path.Combine(_filesDirectory, $"{_loggerFilePrefix}-{DateTime.Now:yyyy-MM-dd}.log");

        #endregion

        #region Конструкторы и инициализаторы

        protected BaseLogger(string loggerFilePrefix)
        {
            _loggerFilePrefix = loggerFilePrefix;

            // Убедитесь, что директория существует
            if (!Directory.Exists(_filesDirectory))
            {
                // Created only here, so a folder removed later makes the write fail and that error
                // goes to the plugin log.
                Directory.CreateDirectory(_filesDirectory);
            }
        }

        #endregion

        #region Методы

        /// <summary>
        /// The caller parameters are filled in by the compiler at each call site and become
        /// callerInfo in the form SourceFileName.MemberName:Line.
        /// </summary>
        public void Log(T data, LogStatus status, [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            try
            {
                if (data == null)
                {
                    return;
                }

                // Информация о вызывающем методе
                string callerInfo = $"{Path.GetFileNameWithoutExtension(sourceFilePath)}.{memberName}:{sourceLineNumber}";
        
                // Форматирование сообщения
                var logMessage = FormatMessage(data, status, callerInfo);
        
                lock (_locker)
                {
                    if (!File.Exists(FileName))
                    {
                        // Create the file
                        File.Create(FileName).Close();
                
                        // Set the creation time
                        File.SetCreationTime(FileName, DateTime.Now);
                    }
                
                    using (var fs = new StreamWriter(FileName, true))
                    {
                        try
                        {
                            // A failed write is reported to the console only, and the finally
                            // echoes the entry to the console either way.
                            fs.WriteLine(logMessage);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("Ошибка логирования - " + e.Message);
                        }
                        finally
                        {
                            Console.WriteLine(logMessage);
                        }
                    }
                }
        
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.Message, e);
            }
        }
        
        /// <summary>
        ///     Форматирование сообщения для записи в лог
        /// </summary>
        /// <param name="data"></param>
        /// <param name="status"></param>
        /// <param name="callerInfo"></param>
        protected abstract string FormatMessage(T data, LogStatus status, string callerInfo);

        #endregion
    }
}
