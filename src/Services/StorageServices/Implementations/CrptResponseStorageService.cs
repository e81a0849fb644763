/*
 * Wraps a CRPT response repository with add, remove-by-id, remove-by-object and remove-all
 * operations that skip empty input and catch every exception, logging it to the plugin error log
 * instead. Callers therefore get no signal that a write failed.
 */
using System;
using System.Linq;
using Get.Front.SoldaFen.ApiClients.CrptApiClient.DTOs;
using Get.Front.SoldaFen.DAL.Implementations;
using Get.Front.SoldaFen.Services.StorageServices.Interfaces;
using Resto.Front.Api;

namespace Get.Front.SoldaFen.Services.StorageServices.Implementations
{
    public class CrptResponseStorageService : IBaseStorageService<CrptCacheResponse>
    {
        /// <summary>
        /// Each service instance constructs its own repository; nothing in this class is shared
        /// between instances.
        /// </summary>
        private readonly CrptResponseRepository _crptResponseRepository = new CrptResponseRepository();
        
        public void Remove(Guid id)
        {
            try
            {
                // Guid.Empty is treated as no id and skipped without a repository lookup; an id
                // the repository does not find is likewise a no-op.
                if (!id.Equals(Guid.Empty))
                {
                    var data = _crptResponseRepository.GetById(id);
                    if (data != null)
                    {
                        _crptResponseRepository.Delete(data);
                    }
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(
                    $"Ошибка при удалении записи из {typeof(CrptResponseRepository)}: {e}");
            }
        }

        public void Remove(CrptCacheResponse data)
        {
            try
            {
                if (data != null)
                {
                    _crptResponseRepository.Delete(data);
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(
                    $"Ошибка при удалении записи из {typeof(CrptResponseRepository)}: {e}");
            }
        }

        public void Add(CrptCacheResponse data)
        {
            try
            {
                if (data != null)
                {
                    _crptResponseRepository.Add(data);
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(
                    $"Ошибка при добавлении записи в {typeof(CrptResponseRepository)}: {e}");
            }
        }

        public void RemoveAll()
        {
            try
            {
                // ToList materializes the full set before deleting, so the loop does not enumerate
                // the repository while removing from it.
                var allItems = _crptResponseRepository.GetAll().ToList();
                if (!allItems.Any())
                {
                    return;
                }

                // Deletions run one at a time; an exception stops the loop, leaving later items in
                // place, and is logged by the catch below.
                foreach (var item in allItems)
                {
                    _crptResponseRepository.Delete(item);
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(
                    $"Ошибка при удалении всех записей из {typeof(CrptResponseRepository)}: {e}");
            }
        }
    }
}
