/*
 * Stores terminal records through a repository, adding get-by-id and an update-based add-or-update
 * to the usual add and remove operations. Every method catches exceptions and logs them to the
 * plugin log; GetById returns null when the lookup throws, as its CanBeNull mark warns, so callers
 * must handle a null result.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Get.Front.SoldaFen.DAL.Implementations;
using Get.Front.SoldaFen.Services.IikoServices.Models;
using Get.Front.SoldaFen.Services.StorageServices.Interfaces;
using JetBrains.Annotations;
using Resto.Front.Api;

namespace Get.Front.SoldaFen.Services.StorageServices.Implementations
{
    public class TerminalStorageService : ITerminalStorageService
    {
        private readonly TerminalRepository _terminalRepository = new TerminalRepository();
        
        public void Remove(Guid id)
        {
            try
            {
                // An empty Guid skips the lookup entirely.
                if (!id.Equals(Guid.Empty))
                {
                    var data = _terminalRepository.GetById(id);
                    if (data != null)
                    {
                        _terminalRepository.Delete(data);
                    }
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(
                    $"Ошибка при удалении записи из {typeof(TerminalRepository)}: {e}");
            }
        }

        public void Remove(TerminalData data)
        {
            try
            {
                if (data != null)
                {
                    _terminalRepository.Delete(data);
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(
                    $"Ошибка при удалении записи из {typeof(TerminalRepository)}: {e}");
            }
        }

        public void Add(TerminalData data)
        {
            try
            {
                if (data != null)
                {
                    _terminalRepository.Add(data);
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(
                    $"Ошибка при добавлении записи в {typeof(TerminalRepository)}: {e}");
            }
        }

        public void RemoveAll()
        {
            try
            {
                var allItems = _terminalRepository.GetAll().ToList();
                if (!allItems.Any())
                {
                    return;
                }

                // Parallel.ForEach runs the deletes on several thread-pool threads, so the
                // repository's Delete must tolerate concurrent calls; if any delete throws,
                // failures arrive together as an AggregateException caught below.
                Parallel.ForEach(allItems, item => { _terminalRepository.Delete(item); });
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(
                    $"Ошибка при удалении всех записей из {typeof(TerminalRepository)}: {e}");
            }
        }

        public void AddOrUpdate(TerminalData data)
        {
            try
            {
                if (data != null)
                {
                    // Unlike Add, this routes the record through the repository's Update, so
                    // whether a missing record gets inserted is decided there.
                    _terminalRepository.Update(data);
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(
                    $"Ошибка при добавлении или обновлении записи в {typeof(TerminalRepository)}: {e}");
            }
        }

        [CanBeNull]
        public TerminalData GetById(Guid id)
        {
            try
            {
                // There is no Guid.Empty guard here, unlike Remove, so an empty id is passed
                // straight to the repository.
                return _terminalRepository.GetById(id);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(
                    $"Ошибка при получении записи по id из {typeof(TerminalRepository)}: {e}");
                // Null doubles as the failure result after the error is logged.
                return null;
            }
        }
    }
}
