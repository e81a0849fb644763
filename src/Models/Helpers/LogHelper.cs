/*
 * Appends timestamped lines to one log file per status under the roaming AppData folder. A timer
 * every ten seconds zips .log files created before today into an archive named by their creation
 * date, then deletes them. Writing and archiving take the same static Locker, so a file is never
 * appended to while it is being archived. The timer is static, so each new LogHelper replaces the
 * stored reference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Resto.Front.Api;

namespace Get.Front.SoldaFen.Models.Helpers
{
    public class LogHelper
    {
        private static readonly object Locker = new object();
        /// <summary>
        /// The path is built with backslashes, Windows style.
        /// </summary>
        private static readonly string FileDirectory = $"{Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)}\\PrivoRio\\Logs\\Plugin";

        private static Timer _timer;

        /// <summary>
        /// Only these three statuses have a file; WriteInFile drops messages for any other status.
        /// </summary>
        private readonly Dictionary<LogStatus, string> _filesName = new Dictionary<LogStatus, string>()
        {
            {
                LogStatus.MeasureTime,
                $"{FileDirectory}\\MeasureTime.log"
            },
            {
                LogStatus.Info,
                $"{FileDirectory}\\MethodTracking.log"
            },
            {
                LogStatus.LanroVelApi,
                $"{FileDirectory}\\LanroVelApi.log"
            }
        };

        public LogHelper()
        {
            if (!Directory.Exists(FileDirectory))
            {
                Directory.CreateDirectory(FileDirectory);
            }

            // A due time of 0 runs the first check at once, then every 10000 ms on a thread-pool
            // thread.
            _timer = new Timer(CheckFilesCreationDate, null, 0, 10000);
        }

        /// <summary>
        /// Writing happens synchronously before return, so the returned task is always already
        /// complete.
        /// </summary>
        public Task LogAsync(string message, LogStatus status = LogStatus.Info)
        {
            // Null or empty messages write nothing, not even the timestamp.
            if (string.IsNullOrEmpty(message))
            {
                return Task.CompletedTask;
            }
            // The line is the timestamp in brackets, two spaces, the status name, " - " and the
            // message.
            message = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss,fff}]  {status} - {message}";
            WriteInFile(message, status);
            return Task.CompletedTask;
        }

        private void WriteInFile(string message, LogStatus status)
        {
            lock (Locker)
            {
                if (!_filesName.TryGetValue(status, out var currentFileName))
                {
                    return;
                }

                // A new file gets its creation time set explicitly because CheckFilesCreationDate
                // uses CreationTime to decide when to archive it.
                if (!File.Exists(currentFileName))
                {
                    File.Create(currentFileName).Close();
                    File.SetCreationTime(currentFileName, DateTime.Now);
                }

                // true opens in append mode, so earlier lines are kept.
                using (var sw = new StreamWriter(currentFileName, true))
                {
                    try
                    {
                        switch (status)
                        {
                            case LogStatus.MeasureTime:
                            case LogStatus.Info:
                            case LogStatus.LanroVelApi:
                                sw.WriteLine(message);
                                break;
                        }
                    }
                    finally
                    {
                        Console.WriteLine(@"Логирование завершено.");
                    }
                }
            }
        }

        private void ArchiveLogFile(Dictionary<string, DateTime> files)
        {
            try
            {
                foreach (var pathAndDate in files)
                {
                    // OpenOrCreate with Update mode adds to an existing zip for that date, so logs
                    // from the same day collect in one archive; ZipArchive allows duplicate entry
                    // names.
                    using (FileStream zipFile = new FileStream($"{FileDirectory}\\PluginLogs-{pathAndDate.Value:yyyy-MM-dd}.zip", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                    {
                        using (ZipArchive archive = new ZipArchive(zipFile, ZipArchiveMode.Update))
                        {
                            archive.CreateEntryFromFile(pathAndDate.Key, Path.GetFileName(pathAndDate.Key));
                            // The file is deleted only after its entry is added; an exception
                            // stops the remaining files and is only printed.
                            File.Delete(pathAndDate.Key ?? string.Empty);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        private void CheckFilesCreationDate(object state)
        {
            lock (Locker)
            {
                var filesForArchive = new Dictionary<string, DateTime>();

                try
                {
                    // Subdirectories are searched too, so any .log file below the folder can be
                    // archived.
                    Parallel.ForEach(Directory.GetFiles(FileDirectory, "*.log", SearchOption.AllDirectories), filePath =>
                    {
                        if (!File.Exists(filePath))
                        {
                            return;
                        }

                        var file = new FileInfo(filePath);
                        var date = file.CreationTime;
                        // Only the calendar dates are compared: a file created yesterday at 23:59
                        // is archived, while one created today at 00:01 is not.
                        if (date.Date.Ticks < DateTime.Now.Date.Ticks)
                        {
                            lock (filesForArchive)
                            {
                                filesForArchive.Add(filePath, date);
                            }
                        }
                    });
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error("Ошибка проверки даты создания файлов логирования. " + e.Message);
                }
                finally
                {
                    // Running from finally means files collected before an error are still
                    // archived. This happens inside Locker, so writers wait until zipping ends.
                    if (filesForArchive.Any())
                    {
                        ArchiveLogFile(filesForArchive);
                    }
                }
            }
        }
    }
}
