/*
 * Installs ServiceApp when it is missing: it looks for a per-user uninstall registry key, stops on
 * 32-bit Windows, downloads the installer from the configured URL into a new temp folder, runs it
 * to completion and then deletes the folder. Each step is written to the plugin log, and failures
 * are caught and logged rather than thrown to the caller.
 */
using Get.Front.SoldaFen.Properties;
using Microsoft.Win32;
using Resto.Front.Api;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace Get.Front.SoldaFen.Services.InternalServices.Helpers
{
    public class ServiceAppInstallHelper
    {
        /// <summary>
        /// Проверяет установлен ли ServiceApp, и скачивает и запускает установщик ServiceApp, если он ещё не установлен.
        /// </summary>
        public static void InstallServiceAppIfNecessary()
        {
            // The call blocks until both the download and the installer process finish, as
            // WaitForExit is given no timeout.
            try
            {
                var strLogMess = "ServiceAppInstallHelper | Проверка необходимости установки ServiceApp...";

                PluginContext.Log.Info(strLogMess);

                // Проверка, установлен ли ServiceApp
                if (IsServiceAppInstalled())
                {
                    strLogMess = "ServiceAppInstallHelper | ServiceApp уже установлен. Установка не требуется.";

                    PluginContext.Log.Info(strLogMess);

                    return;
                }
                
                // Проверка, является ли операционная система 64-битной
                if (!Environment.Is64BitOperatingSystem)
                {
                    strLogMess =
                        "ServiceAppInstallHelper | Операционная система не является 64-битной. Установка ServiceApp невозможна.";

                    PluginContext.Log.Info(strLogMess);

                    return;
                }

                // Скачиваем установщик ServiceApp во временную папку.
                var installerDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                // A random subfolder name keeps this run's installer apart from any earlier
                // leftovers in the temp directory.
                Directory.CreateDirectory(installerDirectory);
                var installerPath = Path.Combine(installerDirectory, "ServiceApp-win-Setup.exe");
                var url = Settings.Default.ServiceAppInstallerUrl;

                strLogMess = $"ServiceAppInstallHelper | Загрузка установщика ServiceApp из {url} в {installerPath}";

                PluginContext.Log.Info(strLogMess);

                using (var client = new WebClient())
                {
                    // If the download throws, control jumps to the outer catch, so the installer
                    // is not run and the cleanup block is skipped.
                    client.DownloadFile(url, installerPath);
                }

                strLogMess = "ServiceAppInstallHelper | Файл установщика успешно загружен.";

                PluginContext.Log.Info(strLogMess);

                // Запускаем установщик ServiceApp.
                using var process = new Process
                {
                    StartInfo =
                    {
                        FileName = installerPath
                    }
                };

                strLogMess = "ServiceAppInstallHelper | Запуск установщика ServiceApp...";

                PluginContext.Log.Info(strLogMess);

                // Start launches the installer as its own process; WaitForExit then blocks until
                // it closes, which makes ExitCode readable on the next step.
                process.Start();

                process.WaitForExit();

                // The exit code is only logged; a non-zero value neither stops the cleanup nor
                // reports an error.
                strLogMess = $"ServiceAppInstallHelper | Установщик завершил работу с кодом {process.ExitCode}";

                PluginContext.Log.Info(strLogMess);

                // Удаляем временный файл установщика
                try
                {
                    // Cleanup has its own try, so a locked file yields a warning instead of an
                    // error; the recursive directory delete also removes anything else placed
                    // beside the installer.
                    if (File.Exists(installerPath))
                    {
                        File.Delete(installerPath);
                        PluginContext.Log.Info("ServiceAppInstallHelper | Временный файл установщика удалён: " +
                                               installerPath);
                    }

                    if (Directory.Exists(installerDirectory))
                    {
                        Directory.Delete(installerDirectory, true);
                    }
                }
                catch (Exception deleteEx)
                {
                    PluginContext.Log.Warn(
                        $"ServiceAppInstallHelper | Не удалось удалить временный файл установщика: {installerPath}: {deleteEx.Message}\n{deleteEx}");
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("ServiceAppInstallHelper | Ошибка при установке ServiceApp: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Проверяет установлен ли ServiceApp в системе, проверяя реестр.
        /// </summary>
        /// <returns>True, если ServiceApp установлен; иначе false.</returns>
        private static bool IsServiceAppInstalled()
        {
            try
            {
                // Only HKEY_CURRENT_USER is checked and the key just has to exist, so a
                // machine-wide registration counts as absent, and a registry error is also read as
                // not installed.
                using (var key = Registry.CurrentUser.OpenSubKey(
                           @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ServiceApp"))
                {
                    return key != null;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
